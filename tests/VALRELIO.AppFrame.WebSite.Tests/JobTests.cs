/*
 * Checks the Development handler's session and lookup functions on the shared site. These are
 * Login with what it writes to Development.xml and Biz, the Index page with and without a session,
 * Logout, RuntimeReady, ChangeModule, the user lookups, ExecSQL and GetWorkflowParticipator. Each
 * test makes its own clients, so cookies and sessions never carry over between tests.
 * Development.xml, the Biz files and the org database are shared by every test of the Site
 * collection.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml;
using Xunit;

namespace VALRELIO.AppFrame.WebSite.Tests
{
    [Collection("Site")]
    public class JobTests
    {
        private readonly SiteHost site;

        public JobTests(SiteHost site)
        {
            this.site = site;
        }

        private XmlDocument DevelopmentXml()
        {
            // Read from disk again on each call, so it shows what the last request wrote.
            XmlDocument xDocConfig = new XmlDocument();
            xDocConfig.Load(Path.Combine(site.SiteDir, "Development", "Development.xml"));
            return xDocConfig;
        }

        private static HttpResponseMessage GetIndex(HttpClient client)
        {
            // Blocks on the request. The client does not follow redirects, so a missing session
            // shows here as 302.
            return client.GetAsync("Index.aspx").Result;
        }

        [Fact]
        public void LoginSelectsLanguageDevConfigAndUserAndCopiesTheBizConfigWhenTheDevConfigChanges()
        {
            HttpClient client = site.NewClient();
            // Selects dev first, so the next login changes the devConfig whatever an earlier test
            // left selected.
            site.Call(client, "Function=Login", "userCode=admin", "language=2052", "devConfig=dev");
            // Switching the devConfig answers IISRESET and copies biz.test.config over biz.config.
            // SiteHost copies the site without biz.config, so the file compared is the one a login
            // wrote.
            Assert.Equal("IISRESET", site.Call(client, "Function=Login", "userCode=zhangsan", "language=9", "devConfig=test"));
            Assert.Equal(File.ReadAllText(Path.Combine(site.SourceDir, "Biz", "biz.test.config")), File.ReadAllText(Path.Combine(site.SourceDir, "Biz", "biz.config")));
            XmlDocument xDocConfig = DevelopmentXml();
            // Development.xml marks the chosen language and devConfig with selected='1', and also
            // the user under that devConfig.
            Assert.Equal("9", xDocConfig.SelectSingleNode("/config/languages/language[@selected='1']/@value").Value);
            Assert.Equal("test", xDocConfig.SelectSingleNode("/config/devConfigs/devConfig[@selected='1']/@value").Value);
            Assert.Equal("zhangsan", xDocConfig.SelectSingleNode("/config/devConfigs/devConfig[@value='test']/user[@selected='1']/@value").Value);
            // The page shows the logged-in user's name from the org data, not the code.
            Assert.Contains("张三", GetIndex(client).Content.ReadAsStringAsync().Result);

            // The devConfig did not change this time, so no reset is needed and the answer is
            // empty.
            Assert.Equal("", site.Call(client, "Function=Login", "userCode=zhangsan", "language=9", "devConfig=test"));
            // A fresh client, so this failed login cannot touch the session used above.
            Assert.Equal("UserNotFound", site.Call(site.NewClient(), "Function=Login", "userCode=nobody", "language=9", "devConfig=test"));
        }

        [Fact]
        public void IndexShowsItsTitlesInTheSessionsLanguageAndRedirectsWhenNotLoggedIn()
        {
            HttpClient client = site.NewClient();
            HttpResponseMessage response = GetIndex(client);
            // No login yet, so the page redirects to the Development page.
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.EndsWith("Development/Development.aspx", response.Headers.Location.ToString());

            // Each row holds a language value to log in with, then texts the page must show in it,
            // ending with the admin's name.
            string[][] aryTitles =
            {
                new[] { "9", "Braletor T6.0 developer platform frame", "Sign out", "Standard Module", "Custom Module", "User Info: 管理员" },
                new[] { "1028", "obbelor T6.0 平臺應用開發框架", "註銷", "標準功能模組", "定制功能模組", "登錄用戶: 管理员" },
                new[] { "2052", "zennolin T6.0 平台应用开发框架", "注销", "标准功能模块", "定制功能模块", "登录用户: 管理员" },
            };
            foreach (string[] titles in aryTitles)
            {
                // Logging in again on the same session switches the language the page is shown in.
                site.Call(client, "Function=Login", "userCode=admin", "language=" + titles[0], "devConfig=dev");
                string sPage = GetIndex(client).Content.ReadAsStringAsync().Result;
                foreach (string sTitle in titles.Skip(1))
                {
                    Assert.Contains(sTitle, sPage);
                }
            }
        }

        [Fact]
        public void LogoutEndsTheSession()
        {
            HttpClient client = site.NewClient();
            site.Call(client, "Function=Login", "userCode=admin", "language=9", "devConfig=dev");
            Assert.Equal(HttpStatusCode.OK, GetIndex(client).StatusCode);
            site.Call(client, "Function=Logout");
            // Logout ended the session, so the same cookies now get the redirect.
            Assert.Equal(HttpStatusCode.Found, GetIndex(client).StatusCode);
        }

        [Fact]
        public void RuntimeReadyAnswersTrueOnceTheSiteHasStarted()
        {
            // SiteHost waited for this answer before any test ran, so this test pins its exact
            // text.
            Assert.Equal("true", site.Call(site.NewClient(), "Function=RuntimeReady"));
        }

        [Fact]
        public void ChangeModuleSetsTheModuleOnTheSelectedDevConfig()
        {
            HttpClient client = site.NewClient();
            site.Call(client, "Function=Login", "userCode=admin", "language=9", "devConfig=dev");
            // ChangeModule writes to the devConfig selected at login, here dev.
            site.Call(client, "Function=ChangeModule", "moduleCode=M01");
            Assert.Equal("M01", DevelopmentXml().SelectSingleNode("/config/devConfigs/devConfig[@value='dev']/@moduleCode").Value);
        }

        [Fact]
        public void GetUserLinkIDAnswersTheFullLinkOfTheUsersDeptWhateverTheCaseOfTheCode()
        {
            // The stub's query compares UPPER(F_CODE) with the code as passed, so the mixed-case
            // LiSi can match only if the site upper-cases it first.
            Assert.Contains("<Result userFullLinkID=\"1.DPT/2.DPT/3.PS\" />", site.Call(site.NewClient(), "Function=GetUserLinkID", "userCode=LiSi"));
        }

        [Fact]
        public void GetUserNameAnswersTheUsersName()
        {
            Assert.Contains("<Result userName=\"张三\" />", site.Call(site.NewClient(), "Function=GetUserName", "userCode=zhangsan"));
        }

        [Fact]
        public void ExecSQLRunsTheStatementOnlyOnceLoggedIn()
        {
            HttpClient client = site.NewClient();
            string sInsert = "sql=INSERT INTO T_ORG_USER VALUES (9, 'zhaoliu', '赵六', 2, NULL, 1)";
            // The same insert is sent before and after login. Without a session the answer is
            // empty rather than a Result.
            Assert.Equal("", site.Call(client, "Function=ExecSQL", "conName=valrelio_org", sInsert));
            site.Call(client, "Function=Login", "userCode=admin", "language=9", "devConfig=dev");
            Assert.Contains("<Result />", site.Call(client, "Function=ExecSQL", "conName=valrelio_org", sInsert));
            // The new user is found, so the logged-in call did run the insert.
            Assert.Contains("<Result userName=\"赵六\" />", site.Call(client, "Function=GetUserName", "userCode=zhaoliu"));
        }

        [Fact]
        public void GetWorkflowParticipatorKeepsFixedUsersAndGivesTheOthersDistinctActiveUsers()
        {
            // fix='1' keeps a participator's own code, while fix='0' or no fix gets an active user
            // instead. The dept='1' entry d is left out of the result.
            File.WriteAllText(Path.Combine(site.SiteDir, "Development", "participators.xml"),
                "<testCase><userInfo userCode='fixed' fix='1'/><userInfo userCode='a'/><userInfo userCode='b' fix='0'/>"
                + "<userInfo userCode='c'/><userInfo userCode='d' dept='1'/></testCase>");
            XmlDocument xDocResult = new XmlDocument();
            // Trims a leading byte order mark, which LoadXml would reject.
            xDocResult.LoadXml(site.Call(site.NewClient(), "Function=GetWorkflowParticipator", "testCaseFileName=participators.xml").Trim('\uFEFF'));
            XmlNodeList xNodes = xDocResult.SelectNodes("/Result/participator");
            // Participators come back in file order, and d has none.
            Assert.Equal(new[] { "fixed", "a", "b", "c" }, xNodes.Cast<XmlElement>().Select(x => x.GetAttribute("origUserCode")));
            Assert.Equal("fixed", ((XmlElement)xNodes[0]).GetAttribute("destUserCode"));
            // the three active users, each once
            Assert.Equal(new[] { "admin", "lisi", "zhangsan" }, xNodes.Cast<XmlElement>().Skip(1).Select(x => x.GetAttribute("destUserCode")).OrderBy(s => s));

            File.WriteAllText(Path.Combine(site.SiteDir, "Development", "participators.xml"),
                "<testCase><userInfo userCode='a'/><userInfo userCode='b'/><userInfo userCode='c'/><userInfo userCode='d'/></testCase>");
            Assert.Contains("Not enough active users for the participators.", site.Call(site.NewClient(), "Function=GetWorkflowParticipator", "testCaseFileName=participators.xml"));
        }
    }
}
