/*
 * Web Forms page that, when loaded, stores a fixed string in the user's session state.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using VALRELIO.Services.Identification;

namespace VALRELIO.AppFrame.WebSite.Development
{
    public partial class Development : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Each load overwrites the same key, so the session keeps one entry.
            this.Session["temp"] = "temp";
        }
    }
}
