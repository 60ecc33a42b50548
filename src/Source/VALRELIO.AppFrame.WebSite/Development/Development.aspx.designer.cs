namespace VALRELIO.AppFrame.WebSite.Development
{
    public partial class Development
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
