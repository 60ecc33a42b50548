/*
 * Drives the site's AssertData function end to end. Each test creates its own table in the org
 * database through ExecSQL and writes a test case XML into the site's Development folder. It calls
 * AssertData once before changing rows with SQL and again after, expecting an empty answer when
 * every assert holds and the fault text otherwise. The table name serves as both the case file
 * name and the $case$ field. Each test uses a new name, because all classes of the Site collection
 * share one site and one database.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Xml;
using Xunit;

namespace VALRELIO.AppFrame.WebSite.Tests
{
    /// <summary>
    /// Function=AssertData on test cases whose assertTable, labelled ORDERS, reads the table named by the request field $case$,
    /// made with the records 1 (first) and 2 (second); the first call takes its snapshot.
    /// </summary>
    [Collection("Site")]
    public class AssertDataTests
    {
        private readonly SiteHost site;
        private readonly HttpClient client;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own client and cookie
        /// session, logged in as admin before any ExecSQL. ExecSQL only runs once logged in, as
        /// JobTests checks. The login's answer is not checked.
        /// </summary>
        public AssertDataTests(SiteHost site)
        {
            this.site = site;
            client = site.NewClient();
            site.Call(client, "Function=Login", "userCode=admin", "language=9", "devConfig=dev");
        }

        /// <summary>
        /// Statements run on valrelio_org, the same connection the case's dbName names, so
        /// AssertData reads the rows changed here. Several statements may be joined by semicolons,
        /// as CreateTable and the userCheck test do.
        /// </summary>
        private void Exec(string sSQL)
        {
            site.Call(client, "Function=ExecSQL", "conName=valrelio_org", "sql=" + sSQL);
        }

        private void CreateTable(string sTable)
        {
            // F_ID is the key that the case's assertKeyValueList and assertTable use. The F_USER_
            // columns start as NULL and are filled only by the tests that check them. Rows 1 and 2
            // exist before the first AssertData call, so the tests change them or add rows 3 and 4
            // afterwards.
            Exec(string.Format("CREATE TABLE {0} (F_ID INTEGER PRIMARY KEY, F_NAME TEXT, F_REMARK TEXT, F_USER_FID TEXT, F_USER_FNAME TEXT, F_USER_DPTNAME TEXT, F_USER_NAME TEXT);"
                + "INSERT INTO {0} (F_ID, F_NAME, F_REMARK) VALUES (1, 'first', 'r'), (2, 'second', 'r')", sTable));
        }

        /// <summary>
        /// Overwrites Development/&lt;table&gt;.xml on each call, so a test can swap its asserts
        /// between two checks. fileNameExt='$case$' and the $case$ in the sql let one layout serve
        /// every test through the field Check sends. The tests rely on $ID&gt;first$ standing for
        /// record 1, and on $ID&gt;third$ and $ID&gt;fourth$ standing for the records 3 and 4 they
        /// insert. An empty sTablesAttributes drops defaultTable, which is how the last fault test
        /// gets an assert with no table.
        /// </summary>
        private void WriteCase(string sTable, string sAsserts, string sTablesAttributes = "defaultTable='ORDERS'", string sAssertDefault = "")
        {
            File.WriteAllText(Path.Combine(site.SiteDir, "Development", sTable + ".xml"),
                "<testCase><assertTables fileNameExt='$case$' dbName='valrelio_org' " + sTablesAttributes + ">"
                + "<assertKeyValueList table='ORDERS' key='F_ID'><item value='first'/><item value='second'/><item value='third'/><item value='fourth'/></assertKeyValueList>"
                + "<assertTable table='ORDERS' key='F_ID' sql='SELECT * FROM $case$ ORDER BY F_ID'>" + sAssertDefault + "</assertTable>"
                + "</assertTables><assertData><asserts>" + sAsserts + "</asserts></assertData></testCase>");
        }

        /// <summary>
        /// Extra fields such as "$name$=renamed" fill the matching placeholders in the assert
        /// values. An empty answer means every assert held.
        /// </summary>
        private string Check(string sTable, params string[] fields)
        {
            return site.Call(client, new[] { "Function=AssertData", "testCaseFileName=" + sTable + ".xml", "$case$=" + sTable }.Concat(fields).ToArray());
        }

        [Fact]
        public void AssertDataChecksTheChangesSinceTheSnapshotAgainstTheAsserts()
        {
            CreateTable("job");
            // The expected name is the $name$ placeholder, so the same case checks a different
            // value on each call.
            WriteCase("job", "<assert value='$ID>first$'><equal field='F_NAME' value='$name$'/></assert>");
            Check("job");
            Exec("UPDATE job SET F_NAME='renamed' WHERE F_ID=1");
            Assert.Equal("", Check("job", "$name$=renamed"));
            Exec("UPDATE job SET F_NAME='again' WHERE F_ID=1");
            // With $name$=wrong, the fault names record 1 and field F_NAME, then quotes the
            // expected value and the value found.
            Assert.Equal("\r\n记录 1 的字段 F_NAME 的内容应该为 \"wrong\"，但结果却是 \"again\"。", Check("job", "$name$=wrong"));
        }

        [Fact]
        public void EqualIncludeNotNullMaybeAndNullHoldOrAnswerTheirFaults()
        {
            CreateTable("fields");
            // include='1' turns equal into a containment check, so 'renamed' passes for 'named'.
            // maybe='1' lets notNull pass on F_USER_FID, which stays NULL and so never changes.
            WriteCase("fields", "<assert value='$ID>first$'><equal field='F_NAME' value='named' include='1'/><null field='F_REMARK'/>"
                + "<notNull field='F_USER_NAME'/><notNull field='F_USER_FID' maybe='1'/></assert>");
            Check("fields");
            Exec("UPDATE fields SET F_NAME='renamed', F_REMARK=NULL, F_USER_NAME='x' WHERE F_ID=1");
            Assert.Equal("", Check("fields"));

            WriteCase("fields", "<assert value='$ID>first$'><equal field='F_NAME' value='other' include='1'/><null field='F_USER_NAME'/><notNull field='F_USER_FID'/></assert>");
            Exec("UPDATE fields SET F_NAME='renamed again', F_USER_NAME='y' WHERE F_ID=1");
            // Without maybe, notNull on the unchanged F_USER_FID now fails. The faults come back
            // in the order of the checks in the assert. The include fault says "contain" rather
            // than "be", and the null fault leaves the found value unquoted.
            Assert.Equal("\r\n记录 1 的字段 F_NAME 的内容应该包含 \"other\"，但结果却是 \"renamed again\"。"
                + "\r\n记录 1 的字段 F_USER_NAME 的内容应该为空，但结果却是 y。"
                + "\r\n记录 1 中没有包含字段 F_USER_FID 的内容，检测其不为空时出错，该值没有变化。", Check("fields"));
        }

        [Fact]
        public void UserCheckComparesTheFieldsWithTheUserOrTheDeptOfTheOrg()
        {
            CreateTable("users");
            // F_USER_* makes one userCheck cover every F_USER_ column. With dept='1', the value
            // 'rd' is checked as a department, and row 2 passes holding a department's link and
            // names.
            WriteCase("users", "<assert value='$ID>first$'><userCheck field='F_USER_*' value='lisi'/></assert>"
                + "<assert value='$ID>second$'><userCheck field='F_USER_*' value='rd' dept='1'/></assert>");
            Check("users");
            Exec("UPDATE users SET F_USER_FID='1.DPT/2.DPT/3.POS/3.PS', F_USER_FNAME='总部/研发部/项目经理/李四', F_USER_DPTNAME='研发部', F_USER_NAME='李四' WHERE F_ID=1;"
                + "UPDATE users SET F_USER_FID='1.DPT/2.DPT', F_USER_FNAME='总部/研发部', F_USER_DPTNAME='研发部', F_USER_NAME='研发部' WHERE F_ID=2");
            Assert.Equal("", Check("users"));

            WriteCase("users", "<assert value='$ID>first$'><userCheck field='F_USER_*' value='zhangsan'/></assert>");
            Exec("UPDATE users SET F_USER_FID='1.DPT/2.DPT/9.PS' WHERE F_ID=1");
            // The expected link comes from the org data for zhangsan, not from the row. StartsWith
            // is used because the other F_USER_ columns still hold the first user's values and may
            // add faults after this one.
            Assert.StartsWith("\r\n记录 1 的字段 F_USER_FID 的内容应该为 \"1.DPT/2.DPT/2.PS\"，但结果却是 \"1.DPT/2.DPT/9.PS\"。", Check("users"));
        }

        [Fact]
        public void AssertDefaultHoldsForTheFieldsOfANewRecordThatNoAssertChecks()
        {
            CreateTable("defaults");
            string sAssertDefault = "<assertDefault><equal field='F_REMARK' value='default'/><notNull field='F_USER_FID'/></assertDefault>";
            // The assert checks only F_ID and F_NAME of the new record, so the assertDefault rules
            // on F_REMARK and F_USER_FID apply to it.
            WriteCase("defaults", "<assert value='$ID>third$'><equal field='F_ID' value='$ID>third$'/><equal field='F_NAME' value='new'/></assert>", sAssertDefault: sAssertDefault);
            Check("defaults");
            Exec("INSERT INTO defaults (F_ID, F_NAME, F_REMARK, F_USER_FID) VALUES (3, 'new', 'default', 'x')");
            Assert.Equal("", Check("defaults"));

            WriteCase("defaults", "<assert value='$ID>fourth$'><equal field='F_ID' value='$ID>fourth$'/><equal field='F_NAME' value='new'/></assert>", sAssertDefault: sAssertDefault);
            Exec("INSERT INTO defaults (F_ID, F_NAME, F_REMARK, F_USER_FID) VALUES (4, 'new', 'other', 'x')");
            // Record 4 breaks the F_REMARK default. Unlike the assert faults in the other tests,
            // this fault has no leading line break.
            Assert.StartsWith("记录 4 的字段 F_REMARK 的内容应该为 \"default\"，但结果却是 \"other\"。", Check("defaults"));
        }

        [Fact]
        public void CreateAsserDataRecordsTheChangesAsAsserts()
        {
            CreateTable("recorded");
            // createAsserData='1' makes the check record the changes it sees as asserts in
            // AssertData_<case>.xml. canNotNull lists fields to record as notNull with maybe='1'
            // instead of by value. userCheck with userCheckKey='FID' folds the F_USER_ columns
            // into one userCheck for the user whose link is in F_USER_FID.
            WriteCase("recorded", "", "defaultTable='ORDERS' createAsserData='1' canNotNull='F_USER_NAME' userCheck='F_USER_' userCheckKey='FID'");
            Check("recorded");
            Exec("UPDATE recorded SET F_NAME='renamed', F_REMARK=NULL, F_USER_FID='1.DPT/2.DPT/3.POS/3.PS', F_USER_NAME='李四' WHERE F_ID=1");
            // No asserts are set, so the answer is empty even though record 1 changed.
            Assert.Equal("", Check("recorded"));

            XmlDocument xDocAsserts = new XmlDocument();
            xDocAsserts.Load(Path.Combine(site.SiteDir, "Development", "AssertData_recorded.xml"));
            XmlElement xAssert = (XmlElement)xDocAsserts.SelectSingleNode("/config/asserts[last()]/assert");
            Assert.Equal("$ID>first$", xAssert.GetAttribute("value"));
            // Sorted in ordinal order so the test does not depend on the order the children are
            // written. F_NAME is kept by value and F_USER_NAME as a maybe-notNull because
            // canNotNull names it. The NULLed F_REMARK becomes a null check, and the F_USER_
            // columns become one userCheck.
            Assert.Equal(new[] { "<equal field=\"F_NAME\" value=\"renamed\" />", "<notNull field=\"F_USER_NAME\" maybe=\"1\" />",
                    "<null field=\"F_REMARK\" />", "<userCheck field=\"F_USER_*\" value=\"lisi\" />" },
                xAssert.ChildNodes.Cast<XmlNode>().Select(x => x.OuterXml).OrderBy(s => s, System.StringComparer.Ordinal));
        }

        [Fact]
        public void AssertsWithoutTableOrValueOrOnARecordThatDidNotChangeAnswerTheirFaults()
        {
            CreateTable("faults");
            WriteCase("faults", "<assert value='$ID>first$'><equal field='F_NAME' value='first'/></assert>");
            Check("faults");
            // Nothing changed between the two calls, so the assert on record 1 reports that the
            // record did not change.
            Assert.Equal("\r\n记录 1 没有变化。", Check("faults"));
            Exec("UPDATE faults SET F_NAME='changed' WHERE F_ID=2");
            // Only record 2 changed. Record 1's fault still comes first, and StartsWith leaves
            // room for whatever the change to record 2 adds.
            Assert.StartsWith("\r\n记录 1 没有变化。", Check("faults"));

            WriteCase("faults", "<assert><equal field='F_NAME' value='first'/></assert>");
            // An assert with no value attribute names no record. The fault quotes the assert as
            // XML, written back with double quotes and a space before />.
            Assert.Equal("\r\n检测设置信息没有设置检测哪条数据记录：\r\n<assert><equal field=\"F_NAME\" value=\"first\" /></assert>", Check("faults"));

            // The empty attributes drop defaultTable, so an assert without a table attribute has
            // no table to check.
            WriteCase("faults", "<assert value='1'/>", "");
            Assert.Equal("\r\n检测设置信息没有设置检测哪个数据表：\r\n<assert value=\"1\" />", Check("faults"));
        }
    }
}
