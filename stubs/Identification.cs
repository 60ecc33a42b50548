// Stand-in for the VALRELIO platform's identification service: the login is kept in the HTTP session.
using System.Collections.Generic;
using System.Web;
using System.Web.Security;

namespace VALRELIO.Services.Identification
{
    public interface IContextUserToken
    {
        string DataSourceType { get; set; }
        int LangID { get; set; }
        string MasterTokenID { get; set; }
        string OldUserCode { get; set; }
        string ServerType { get; set; }
        string Service { get; set; }
        string TokenID { get; set; }
        string UserCode { get; set; }
        Dictionary<string, string> UserDetails { get; set; }
        string UserID { get; set; }
        string UserName { get; set; }
    }

    public class SessionContext
    {
        private const string SessionKey = "VALRELIO.SessionContext";
        private readonly IContextUserToken userToken;

        private SessionContext(IContextUserToken userToken)
        {
            this.userToken = userToken;
        }

        public static void Initial(IContextUserToken userToken)
        {
            HttpContext.Current.Session[SessionKey] = new SessionContext(userToken);
        }

        public static SessionContext Current
        {
            get { return HttpContext.Current.Session[SessionKey] as SessionContext; }
        }

        public int LangID
        {
            get { return userToken.LangID; }
        }

        public string UserName
        {
            get { return userToken.UserName; }
        }

        public void SignOut()
        {
            HttpContext.Current.Session.Remove(SessionKey);
            FormsAuthentication.SignOut();
        }
    }
}
