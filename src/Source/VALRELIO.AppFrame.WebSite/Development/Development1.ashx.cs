/*
 * Serves development-only AJAX calls for a developer start page, chosen by the "Function" request
 * value. The calls cover signing in by user code, reporting whether the runtime has started,
 * switching module, looking up user names and department link paths, running SQL, picking random
 * active users to stand in for test-case participators, and checking test-case assertions. Login
 * and ChangeModule share Development.xml beside the handler, which records the selected language,
 * dev configuration, user and module. Each of them saves it only when a selection changed. Results
 * go out as plain text or as a small XML document with a Result root.
 */
using System;
using System.Web;
using System.Web.SessionState;
using VALRELIO.Services.Identification;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using VALRELIO.Runtime.GSql;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using VALRELIO.Services.GSqlWraper;
using VALRELIO.Runtime.Core;
using System.Web.Security;
using VALRELIO.Org.Action;
using VALRELIO.Runtime.DataService;

namespace VALRELIO.AppFrame.WebSite.Development
{
    /// <summary>
    /// Development 的摘要说明
    /// </summary>
    public class Development1 : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// Holds the last paging SQL built by GetWorkflowParticipator. Since IsReusable is false,
        /// each request gets a new instance, so the value lasts only for one request.
        /// </summary>
        public string sGlobalSQL;

        /// <summary>
        /// Minimal IContextUserToken, filled from one T_ORG_USER row during Login and passed to
        /// SessionContext.Initial. Every member is a plain auto-property with no checks.
        /// </summary>
        private class MyUserToken : IContextUserToken
        {
            #region IContextUserToken 成员

            public string DataSourceType { get; set;}
            
            public int LangID { get; set; }

            public string MasterTokenID { get; set; }

            public string OldUserCode { get; set; }

            public string ServerType { get; set; }

            public string Service { get; set; }

            public string TokenID { get; set; }

            public string UserCode { get; set; }

            public Dictionary<string, string> UserDetails { get; set; }

            public string UserID { get; set; }

            public string UserName { get; set; }

            #endregion
        }

        /// <summary>
        /// Marks the requested language, dev configuration and user as selected in Development.xml
        /// and returns whether biz.config was overwritten. Any entry whose selected state differs
        /// before and after sets bIISReset, which only decides whether the XML is saved. Example:
        /// if 2052 was selected and 9 is requested, both language entries set the flag and the file
        /// is saved, but biz.config is copied only when the dev configuration also differs.
        /// </summary>
        private bool saveLoginInfo(HttpContext context, string devConfig, int iLanguage,string sUserCode,string sUserName)
        {
            string sPathSource = context.Server.MapPath(".");
            // Two cuts at the last separator walk up two folders from the handler folder, for
            // example from ...\WebSite\Development to the parent of WebSite, where the Biz folder
            // is looked for.
            sPathSource = sPathSource.Substring(0, sPathSource.LastIndexOf(Path.DirectorySeparatorChar));
            sPathSource = sPathSource.Substring(0, sPathSource.LastIndexOf(Path.DirectorySeparatorChar));
            // Only the file-name part of the trimmed devConfig is used, so "x\y" maps to
            // biz.y.config.
            string sConfigFile = Path.Combine(sPathSource, "Biz", string.Format("biz.{0}.config", Path.GetFileName(devConfig.Trim())));
            string sToPath = Path.Combine(sPathSource, "Biz", "biz.config");
            bool bIISReset = false;
            string sFile = Path.Combine(context.Server.MapPath("."), "Development.xml");
            XmlDocument xDocConfig = new XmlDocument();
            xDocConfig.Load(sFile);
            XmlNodeList xNodes;
            XmlElement xResult;
            int i;
            // Clears the flag on every language and sets it only where the value equals iLanguage;
            // if none match, no language stays selected.
            xNodes = xDocConfig.DocumentElement.SelectNodes("/config/languages/language");
            for (i = 0; i < xNodes.Count; i++)
            {
                xResult = (XmlElement)xNodes[i];
                if (xResult.GetAttribute("selected") == "1" && xResult.GetAttribute("value") != iLanguage.ToString())
                {
                    bIISReset = true;
                }
                else if (xResult.GetAttribute("selected") != "1" && xResult.GetAttribute("value") == iLanguage.ToString())
                {
                    bIISReset = true;
                }
                xResult.RemoveAttribute("selected");
                if (xResult.GetAttribute("value") == iLanguage.ToString())
                {
                    xResult.SetAttribute("selected", "1");
                }
            }
            xNodes = xDocConfig.DocumentElement.SelectNodes("/config/devConfigs/devConfig");
            // Becomes false only when the requested devConfig was already selected. If no entry
            // matches at all, it stays true and the copy still runs.
            bool assignDevConfig = true;
            for (i = 0; i < xNodes.Count; i++)
            {
                XmlElement xdev = (XmlElement)xNodes[i];
                if (xdev.GetAttribute("selected") == "1" && xdev.GetAttribute("value") == devConfig)
                {
                    assignDevConfig = false;
                }
                if (xdev.GetAttribute("selected") == "1" && xdev.GetAttribute("value") != devConfig)
                {
                    bIISReset = true;
                }
                else if (xdev.GetAttribute("selected") != "1" && xdev.GetAttribute("value") == devConfig)
                {
                    bIISReset = true;
                }
                xdev.RemoveAttribute("selected");
                if (xdev.GetAttribute("value") == devConfig)
                {
                    xdev.SetAttribute("selected", "1");
                    // User codes are compared case-insensitively through ToUpper. A code not yet
                    // listed under the chosen devConfig is appended as a new selected user
                    // element, which also forces a save.
                    bool bNotExist = true;
                    XmlNodeList xuserInfos = xdev.SelectNodes("user");
                    for (int j = 0; j < xuserInfos.Count; j++)
                    {
                        XmlElement userInfo = (XmlElement)xuserInfos[j];
                        if (userInfo.GetAttribute("selected") == "1" && userInfo.GetAttribute("value").ToUpper() != sUserCode.ToUpper())
                        {
                            bIISReset = true;
                        }
                        else if (userInfo.GetAttribute("selected") != "1" && userInfo.GetAttribute("value").ToUpper() == sUserCode.ToUpper())
                        {
                            bIISReset = true;
                        }
                        userInfo.RemoveAttribute("selected");
                        if (userInfo.GetAttribute("value").ToUpper() == sUserCode.ToUpper())
                        {
                            bNotExist = false;
                            userInfo.SetAttribute("selected", "1");
                        }
                    }
                    if (bNotExist)
                    {
                        bIISReset = true;
                        XmlElement xuserInfo = xDocConfig.CreateElement("user");
                        xuserInfo.SetAttribute("name", sUserName);
                        xuserInfo.SetAttribute("value", sUserCode);
                        xuserInfo.SetAttribute("selected", "1");
                        xdev.AppendChild(xuserInfo);
                    }
                }
            }
            if (assignDevConfig)
            {
                // Overwrites biz.config with biz.{name}.config. If the source is missing,
                // File.Copy throws, and Login then reports the exception text.
                File.Copy(sConfigFile, sToPath, true);
            }
            if (bIISReset)
            {
                xDocConfig.Save(sFile);
            }
            // Returns whether the copy happened, not bIISReset; Login turns this into the
            // "IISRESET" reply.
            return assignDevConfig;
        }

        /// <summary>
        /// A missing or unknown Function value gives an empty text/plain response.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            switch (context.Request["Function"])
            {
                case "ChangeDevConfig":
                    ChangeDevConfig(context);
                    break;
                case "RuntimeReady":
                    RuntimeReady(context);
                    break;                
                case "Login":
                    Login(context);
                    break;
                case "Logout":
                    Logout(context);
                    break;
                case "ChangeModule":
                    ChangeModule(context);
                    break;
                case "GetUserLinkID":
                    GetUserLinkID(context);
                    break;
                case "ExecSQL":
                    ExecSQL(context);
                    break;
                case "GetUserName":
                    GetUserName(context);
                    break;
                case "GetWorkflowParticipator":
                    GetWorkflowParticipator(context);
                    break;
                case "StartProcess":
                    StartProcess(context);
                    break;
                case "AssertData":
                    AssertData(context);
                    break;
                default:
                    break;
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        #region execute
        /// <summary>
        /// Does no work and always answers with an empty body.
        /// </summary>
        private void ChangeDevConfig(HttpContext context)
        {
            context.Response.Write("");
        }

        private void RuntimeReady(HttpContext context)
        {
            context.Response.Write(RuntimeManager.IsStarted ? "true" : "false");
        }

        private void Login(HttpContext context)
        {
            try
            {
                string sUserCode = context.Request["userCode"];
                // int.Parse throws on a missing or non-numeric language; the catch below writes
                // that error back.
                int iLanguage = int.Parse(context.Request["language"]);                
                string devConfig = context.Request["devConfig"];
                string sSQL = "SELECT F_USER_ID,F_NAME from T_ORG_USER WHERE F_CODE=:F_CODE";
                // Builds the token from the row whose F_CODE matches, with a fresh GUID as token
                // ID on each login. A null result is treated as an unknown user.
                MyUserToken userToken = LiteDB.ExecuteAndGetInstance<MyUserToken>(
                    sSQL,
                    (dr, info) =>
                    {
                        info.UserCode = sUserCode;
                        info.UserID = dr["F_USER_ID"].ToString();
                        info.UserName = dr["F_NAME"].ToString();
                        info.LangID = iLanguage;
                        info.TokenID = System.Guid.NewGuid().ToString();
                        info.DataSourceType = "VALRELIO";
                    },
                    p =>
                    {
                        p.AddWithValue("F_CODE", sUserCode, DbType.String);
                    }
                );
                if (userToken != null)
                {
                    // The forms cookie and session are set before the XML is updated. If
                    // saveLoginInfo fails, the user stays signed in, but the response shows the
                    // exception text.
                    FormsAuthentication.SetAuthCookie(userToken.UserCode, false);
                    SessionContext.Initial(userToken);

                    bool bIISReset = saveLoginInfo(context, devConfig, iLanguage, sUserCode, userToken.UserName);
                    context.Response.Write(bIISReset ? "IISRESET" : "");
                }
                else
                {
                    context.Response.Write("UserNotFound");
                }
            }
            catch (Exception e)
            {
                // Errors come back as message and stack trace in the body, not as an HTTP error
                // status.
                context.Response.Write(e.Message + "\r\n" + e.StackTrace);
            }
        }

        private void Logout(HttpContext context)
        {
            SessionContext.Current.SignOut();                        
        }

        /// <summary>
        /// Writes moduleCode onto the first devConfig marked selected, then stops. With none
        /// selected, nothing changes and nothing is saved; the body is always empty.
        /// </summary>
        private void ChangeModule(HttpContext context)
        {
            string moduleCode = context.Request["moduleCode"];            
            string sFile = Path.Combine(context.Server.MapPath("."), "Development.xml");
            XmlDocument xDocConfig = new XmlDocument();
            xDocConfig.Load(sFile);

            bool bIISReset = false;
            XmlNodeList xNodes = xDocConfig.DocumentElement.SelectNodes("/config/devConfigs/devConfig");
            for (int i = 0; i < xNodes.Count; i++)
            {
                XmlElement xResult = (XmlElement)xNodes[i];
                if (xResult.GetAttribute("selected") == "1")
                {
                    bIISReset = (xResult.GetAttribute("moduleCode") != moduleCode);
                    xResult.SetAttribute("moduleCode", moduleCode);
                    break;
                }                
            }
           
            if (bIISReset)
            {
                xDocConfig.Save(sFile);
            }
        }

        /// <summary>
        /// Builds a participator element for each userInfo in the test case that has no dept
        /// attribute, mapping its original user code to a destination code. With fix="1" the same
        /// code is kept; otherwise a distinct random active user is chosen.
        /// </summary>
        private void GetWorkflowParticipator(HttpContext context)
        {
            string sSQL = "SELECT Count(*) AS F_COUNT FROM T_ORG_USER WHERE F_STATE=0";            
            DataSet ds = GSqlDataAccess.SelectDataSet("valrelio_org", sSQL);
            
            // iCount is the active-user count plus one, so ran.Next(iCount) gives 0 to that count,
            // and 0 is rejected. Example: 5 active users give iCount 6 and keys 1 to 5, and the
            // guard at Count >= 5 allows at most five non-fixed participators.
            int iCount = int.Parse(ds.Tables[0].Rows[0]["F_COUNT"].ToString())+1;

            // The test-case file name is taken relative to the handler folder.
            string testCaseFileName = context.Server.MapPath(".") + Path.DirectorySeparatorChar + context.Request["testCaseFileName"];         
            XmlDocument xDocTestCase = new XmlDocument();
            xDocTestCase.Load(testCaseFileName);
            
            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration xDeclaration = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(xDeclaration);
            xmlDoc.AppendChild(xmlDoc.CreateElement("Result"));
            XmlElement root = xmlDoc.DocumentElement;
            
            XmlNodeList xNodesUserInfo = xDocTestCase.DocumentElement.SelectNodes("//userInfo");
            
            List<int> aryNumber = new List<int>();
            if (xNodesUserInfo.Count > 0)
            {
                for (int i = 0; i < xNodesUserInfo.Count; i++)
                {
                    if (xNodesUserInfo[i].Attributes["dept"] == null)
                    {
                        XmlElement participator = xmlDoc.CreateElement("participator");

                        participator.SetAttribute("origUserCode", xNodesUserInfo[i].Attributes["userCode"].Value);

                        if (xNodesUserInfo[i].Attributes["fix"] == null || xNodesUserInfo[i].Attributes["fix"].Value != "1")
                        {
                            if (aryNumber.Count >= iCount - 1)
                            {
                                throw new InvalidOperationException("Not enough active users for the participators.");
                            }
                            // Draws again until the key is nonzero and unused, so no two
                            // participators in one request get the same offset.
                            Random ran = new Random();
                            int RandKey = ran.Next(iCount);

                            while (aryNumber.Contains(RandKey) || RandKey == 0)
                            {
                                ran = new Random();
                                RandKey = ran.Next(iCount);
                            }

                            aryNumber.Add(RandKey);

                            // Selects the single active user at offset RandKey in F_USER_ID order
                            // and uses its code as destUserCode.
                            sSQL = string.Format("SELECT TOP 1 OFFSET {0} F_CODE FROM T_ORG_USER WHERE F_STATE=0 ORDER BY F_USER_ID", RandKey);
                            sGlobalSQL = sSQL;
                            ds = GSqlDataAccess.SelectDataSet("valrelio_org", sSQL);
                            participator.SetAttribute("destUserCode", ds.Tables[0].Rows[0]["F_CODE"].ToString());
                        }
                        else
                        {
                            participator.SetAttribute("destUserCode", xNodesUserInfo[i].Attributes["userCode"].Value);
                        }
                        root.AppendChild(participator);
                    }
                }

            }

            // An XML reply is sent even when nothing matched; it then holds only an empty Result.
            context.Response.ContentType = "text/xml;charset=utf-8";
            xmlDoc.Save(context.Response.OutputStream);
            context.Response.OutputStream.Flush();
        }

        private void StartProcess(HttpContext context) 
        {
        }

        /// <summary>
        /// Passes the test case's assertTables and assertData elements, its folder, and every
        /// request parameter whose name starts with "$" to AssertData.AssertDataContent, and writes
        /// back the string it returns.
        /// </summary>
        private void AssertData(HttpContext context) 
        {
            string testCaseFileName = context.Server.MapPath(".") + Path.DirectorySeparatorChar + context.Request["testCaseFileName"];
            XmlDocument xDocTestCase = new XmlDocument();
            xDocTestCase.Load(testCaseFileName);

            Hashtable parameters = new Hashtable();
            foreach (string sKey in context.Request.Params.AllKeys)
            {
                // AllKeys can hold null for unnamed values, so the null check must come before
                // StartsWith.
                if (sKey != null && sKey.StartsWith("$"))
                {
                    parameters[sKey] = context.Request[sKey];
                }
            }
            context.Response.Write(global::VALRELIO.AppFrame.WebSite.Development.AssertData.AssertDataContent(
                (XmlElement)xDocTestCase.DocumentElement.SelectSingleNode("//assertTables"),
                (XmlElement)xDocTestCase.DocumentElement.SelectSingleNode("//assertData"),
                Path.GetDirectoryName(testCaseFileName), parameters));
        }

        /// <summary>
        /// Converts the department path into a link path by adding ".DPT" to each department ID and
        /// ".PS" to the user ID. Example: FullDeptId "1/5" and user 42 give "1.DPT/5.DPT/42.PS".
        /// </summary>
        private void GetUserLinkID(HttpContext context) 
        {
            string sUserCode = context.Request["userCode"].Trim().ToUpper();
            UserService svc = new UserService();
            Org.Entities.User user = svc.GetUserByCode(sUserCode);
            string sUserFullLinkID = user.Dept.FullDeptId.Replace("/", ".DPT/") + ".DPT/" + user.UserId.ToString() + ".PS";//转换为全部门编号
            XmlDocument xDocConfig = new XmlDocument();
            XmlDeclaration xDeclaration = xDocConfig.CreateXmlDeclaration("1.0", "utf-8", null);
            xDocConfig.AppendChild(xDeclaration);
            xDocConfig.AppendChild(xDocConfig.CreateElement("Result"));
            XmlElement root = xDocConfig.DocumentElement;
            root.SetAttribute("userFullLinkID", sUserFullLinkID);
            context.Response.ContentType = "text/xml;charset=utf-8";
            xDocConfig.Save(context.Response.OutputStream);
            context.Response.OutputStream.Flush();
        }

        /// <summary>
        /// Runs the sql request value as a non-query on the connection named by conName, but only
        /// while a session exists. Without a session it answers 403 with no body; on success it
        /// returns an empty Result.
        /// </summary>
        private void ExecSQL(HttpContext context)
        {
            if (SessionContext.Current == null)
            {
                context.Response.StatusCode = 403;
                return;
            }
            string sSQL = context.Request["sql"];
            GSqlDataAccess.ExecuteNonQuery(context.Request["conName"], sSQL);
            XmlDocument xDocConfig = new XmlDocument();
            XmlDeclaration xDeclaration = xDocConfig.CreateXmlDeclaration("1.0", "utf-8", null);
            xDocConfig.AppendChild(xDeclaration);
            xDocConfig.AppendChild(xDocConfig.CreateElement("Result"));
            context.Response.ContentType = "text/xml;charset=utf-8";
            xDocConfig.Save(context.Response.OutputStream);
            context.Response.OutputStream.Flush(); 
        }

        private void GetUserName(HttpContext context)
        {
            // Single quotes are doubled inside the literal, and a missing userCode becomes an
            // empty string.
            string sSQL = string.Format("SELECT F_NAME FROM T_ORG_USER WHERE F_CODE='{0}'", (context.Request["userCode"] ?? "").Replace("'", "''"));            
            DataSet ds = GSqlDataAccess.SelectDataSet("valrelio_org", sSQL);
            XmlDocument xDocConfig = new XmlDocument();
            XmlDeclaration xDeclaration = xDocConfig.CreateXmlDeclaration("1.0", "utf-8", null);
            xDocConfig.AppendChild(xDeclaration);
            xDocConfig.AppendChild(xDocConfig.CreateElement("Result"));
            XmlElement root = xDocConfig.DocumentElement;
            root.SetAttribute("userName", ds.Tables[0].Rows[0]["F_NAME"].ToString());
            context.Response.ContentType = "text/xml;charset=utf-8";
            xDocConfig.Save(context.Response.OutputStream);
            context.Response.OutputStream.Flush();
        }
        #endregion
    }
}
