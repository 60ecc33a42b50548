// Stand-in for the VALRELIO platform runtime: the site's Global.asax starts it at Application_Start.
namespace VALRELIO.Runtime.Core
{
    public static class RuntimeManager
    {
        public static bool IsStarted { get; private set; }

        public static void Start()
        {
            IsStarted = true;
        }
    }
}
