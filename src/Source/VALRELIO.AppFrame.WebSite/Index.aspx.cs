/*
 * Chooses the texts the Index page shows, namely the title, sign-out hint, module headings and
 * user line, from the session's language ID. Visitors without a session are first sent to the
 * Development login page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using VALRELIO.Services.Identification;

namespace VALRELIO.AppFrame.WebSite
{
    public partial class Index : System.Web.UI.Page
    {
        public string sDocumentTitle;
        public string sSignOutHint;
        public string sStandardModuleTitle;
        public string sCustomModuleTitle;
        public string sLoginUserInfo;

        protected void Page_Load(object sender, EventArgs e)
        {            
            int iLang = 0;
            SessionContext contextUserToken = SessionContext.Current;
            if (contextUserToken == null)
            {
                // Without a session there is no language or user name to show, so the page hands
                // over to the login page.
                Response.Redirect("Development/Development.aspx");
                return;
            }
            iLang = contextUserToken.LangID;
            
            string sLoginID = "";
            // Case 9 sets English texts, 1028 sets Traditional Chinese texts and 2052 sets
            // Simplified Chinese texts; any other ID leaves every text field null.
            switch (iLang)
            {
                case 9:
                    sDocumentTitle = "Braletor T6.0 developer platform frame";
                    sSignOutHint = "Sign out";
                    sStandardModuleTitle = "Standard Module";
                    sCustomModuleTitle = "Custom Module";
                    sLoginUserInfo = string.Format("　User Info: {0} ({1})", SessionContext.Current.UserName, sLoginID);
                    break;
                case 1028:
                    sDocumentTitle = "obbelor T6.0 平臺應用開發框架";
                    sSignOutHint = "註銷";
                    sStandardModuleTitle = "標準功能模組";
                    sCustomModuleTitle = "定制功能模組";
                    sLoginUserInfo = string.Format("　登錄用戶: {0} ({1})", SessionContext.Current.UserName, sLoginID);
                    break;
                case 2052:
                    sDocumentTitle = "zennolin T6.0 平台应用开发框架";
                    sSignOutHint = "注销";
                    sStandardModuleTitle = "标准功能模块";
                    sCustomModuleTitle = "定制功能模块";
                    sLoginUserInfo = string.Format("　登录用户: {0} ({1})", SessionContext.Current.UserName, sLoginID);
                    break;
            }
        }
    }
}
