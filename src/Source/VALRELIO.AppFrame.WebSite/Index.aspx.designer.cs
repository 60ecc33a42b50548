namespace VALRELIO.AppFrame.WebSite
{
    public partial class Index
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
