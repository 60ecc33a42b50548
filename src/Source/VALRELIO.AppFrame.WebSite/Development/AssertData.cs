/*
 * Diffs database query results against a saved XML snapshot, then either writes assertion XML from
 * the differences or checks supplied assertions against them. AssertDataContent runs each
 * configured table query and compares the result with the DataFile snapshot from the previous
 * call. It stores the diff per table and record, then overwrites the snapshot, so each call sees
 * only the changes since the call before it. With createAsserData set, the diff is turned into an
 * asserts element appended to an AssertData file. Otherwise each supplied assert removes the
 * fields it verifies from the diff, and any fields left over are reported as unverified.
 * EqualValue expands $ID>label$ tokens and parameter keys in expected values on both paths.
 */
using System;
using System.Data;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using System.Xml;
using System.Collections.Generic;
using System.IO;

using VALRELIO.Services.Identification;
using VALRELIO.Runtime.DataService;

namespace VALRELIO.AppFrame.WebSite.Development
{
    /// <summary>
    /// AssertData 用于测试的断言数据。
    /// * 支持的断言项：
    /// equal notNull null userCheck
    /// 
    /// * 支持用值中带参数 eg. $customer$
    /// </summary>
    public class AssertData
    {
        /// <summary>
        /// Expands a template in repeated passes. Each pass swaps every $ID&gt;key$ token for the
        /// matching key from htIDList, then every parameter key for its value. Passes repeat while
        /// a '$' remains and stop as soon as a pass changes nothing, so unknown tokens are left in
        /// place. Example: "$ID&gt;order$/$customer$" with htIDList {order: 42} and htParameter
        /// {$customer$: C001} becomes "42/C001" in one pass; no '$' remains, so the loop ends.
        /// </summary>
        public static string EqualValue(string sTemplate, Hashtable htIDList, Hashtable htParameter)
        {
            string strResult = sTemplate;
            // The '$' test only decides whether another pass is worth running; a substituted value
            // may itself contain tokens, which the next pass expands.
            while (strResult.IndexOf("$") > -1)
            {
                string strTemp = strResult;
                foreach (DictionaryEntry item in htIDList)
                {
                    // ID tokens have the form $ID>label$, where the labels are the
                    // assertKeyValueList item values that AssertDataContent collects.
                    strResult = strResult.Replace(string.Format("$ID>{0}$", item.Key.ToString()), item.Value.ToString());
                } 
                foreach (DictionaryEntry item in htParameter)
                {
                    // Parameter keys are replaced verbatim, so they carry their own delimiters; a
                    // key is whatever string the caller stored, for example $customer$.
                    strResult = strResult.Replace(item.Key.ToString(), item.Value.ToString());
                } 
                // Comparing with the text from the start of the pass ends the loop when a '$' is
                // literal text or belongs to a token found in neither table.
                if (strResult == strTemp)
                {
                    break;
                }
            }
            return strResult;             
        }
        /// <summary>
        /// Runs one data assertion. elAssertTables names the tables to query and how to query them,
        /// and elAssertData holds the expected asserts. sDataFileDir holds the per-table snapshot
        /// files and the generated AssertData files. parameters maps placeholder keys to values for
        /// SQL, file names and expected values. Returns an empty string when every check passes or
        /// when assertions are generated; otherwise it returns messages about failures, missing
        /// configuration or unverified changes.
        /// </summary>
        public static string AssertDataContent(XmlElement elAssertTables, 
            XmlElement elAssertData, string sDataFileDir, Hashtable parameters) 
        {
            string strRlt = "";
            // A single assert marked result="Exception" returns success at once, with no table
            // queried and no snapshot rewritten.
            if (elAssertData.SelectNodes("assert").Count == 1 
                && elAssertData.SelectNodes("assert")[0].Attributes["result"] != null
                    && elAssertData.SelectNodes("assert")[0].Attributes["result"].Value == "Exception")
            {
                return strRlt;
            }
            // fileNameExt becomes part of every snapshot file name, which keeps the snapshots of
            // different test cases apart.
            string fileNameExt = elAssertTables.Attributes["fileNameExt"].Value;
            // If the attribute holds a '$', the whole attribute is used as a parameter key. For
            // example, "$case$" with parameters {$case$: A1} gives A1; a key missing from the
            // Hashtable yields null.
            if (fileNameExt.IndexOf("$") > -1)
            {
                fileNameExt = (string)parameters[fileNameExt];
            }
            // Asserts without a table attribute fall back to defaultTable, and generated asserts
            // omit the attribute for this table. It stays null when unset, so asserts without a
            // table attribute are then rejected in the check.
            string defaultTable 
                = elAssertTables.Attributes["defaultTable"] == null
                    ? null : elAssertTables.Attributes["defaultTable"].Value;
            // Database used by each assertTable that has no dbName of its own.
            string dbName
                = elAssertTables.Attributes["dbName"] == null 
                    ? "" : elAssertTables.Attributes["dbName"].Value;
            // When set, the call writes assertions from the observed changes and returns without
            // checking anything.
            bool createAsserData
                = elAssertTables.Attributes["createAsserData"] != null
                    && elAssertTables.Attributes["createAsserData"].Value == "1";
            XmlNodeList nodeTables = elAssertTables.SelectNodes("assertTable");
            if (nodeTables.Count > 0)
            {
                // assertKeyValueList names the table whose rows supply record keys, and its items
                // label those keys by position, so expected values can refer to generated keys as
                // $ID>label$.
                XmlNode nodeKeyValueList = elAssertTables.SelectSingleNode("assertKeyValueList");
                if (nodeKeyValueList != null)
                {
                    // htValueIDList maps label to key value. htAssert maps table to a record map
                    // keyed "+id" for a row absent from the snapshot, "id" for a row whose columns
                    // changed, and "-1" for the column defaults. Each record maps column to an
                    // [old, current] list of strings.
                    Hashtable htValueIDList = new Hashtable();
                    Hashtable htAssert = new Hashtable();
                    for(int i = 0; i < nodeTables.Count; i++) 
                    {
                        // A table-level dbName overrides the assertTables default.
                        string strDbName 
                            = nodeTables[i].Attributes["dbName"] == null 
                                ? dbName 
                                : nodeTables[i].Attributes["dbName"].Value; 

                        string strTable = nodeTables[i].Attributes["table"].Value; 
                        string strSql = nodeTables[i].Attributes["sql"].Value;
                        // Parameter keys in the SQL are replaced literally with their values, one
                        // key at a time in Hashtable order; no quoting or escaping is added.
                        foreach (DictionaryEntry item in parameters)
                        {
                            strSql = strSql.Replace(item.Key.ToString(), item.Value.ToString());                       
                        } 
                        // Only the first table of the returned DataSet is used below.
                        DataSet ds = GSqlDataAccess.SelectDataSet(
                            strDbName, strSql);

                        // The ID list is filled from the query of the table named by the key-value
                        // list, and only while it is still empty, so a later query of the same
                        // table does not add the labels again; Hashtable.Add would reject them as
                        // duplicates.
                        if ((htValueIDList.Count == 0) &&
                            (nodeKeyValueList.Attributes["table"].Value == strTable))
                        {
                            string strIDKeyName = nodeKeyValueList.Attributes["key"].Value;
                            XmlNodeList itemKeyValues = nodeKeyValueList.SelectNodes("item");
                            // Row j is paired with item j: the item's value attribute becomes the
                            // label and the row's key column becomes the ID. Example: items order
                            // and line with rows keyed 501 and 502 give {order: 501, line: 502}.
                            // The SQL's row order therefore decides which label gets which key,
                            // and the row count must not exceed the item count.
                            for (int j = 0; j < ds.Tables[0].Rows.Count; j++)
                            {
                                htValueIDList.Add(
                                    itemKeyValues[j].Attributes["value"].Value ,
                                    ds.Tables[0].Rows[j][strIDKeyName].ToString());
                            }                            
                        }
                        // Snapshot of this table's previous result, e.g. DataFile_T_ORDER_A1.xml
                        // for table T_ORDER and fileNameExt A1.
                        string strFile = Path.Combine(sDataFileDir 
                            , string.Format("DataFile_{0}_{1}.xml", strTable, fileNameExt));
                        // The key column identifies rows across the snapshot and the new result.
                        // Its values must be unique per table, because they become record map keys
                        // added with Add.
                        string strKeyName = nodeTables[i].Attributes["key"].Value;
                        Hashtable htDrAdds = new Hashtable();
                        // Without a snapshot every row counts as new, so the first run reports the
                        // whole result set.
                        if (!File.Exists(strFile))
                        {
                            // Only non-null columns are recorded, each with old value null. A
                            // column missing from a new record therefore means the row holds null
                            // there, and the checks below rely on this.
                            foreach (DataRow dr in ds.Tables[0].Rows)
                            {
                                Hashtable htDrAdd= new Hashtable();
                                for (int j = 0; j < ds.Tables[0].Columns.Count; j++)
                                {
                                    string strColumn = ds.Tables[0].Columns[j].ColumnName;
                                    if (!dr.IsNull(strColumn))
                                    {
                                        List<string> Org_Current = new List<string>();
                                        Org_Current.Add(null);
                                        Org_Current.Add(dr[strColumn].ToString());
                                        htDrAdd.Add(strColumn, Org_Current);
                                    }
                                }
                                // The '+' prefix marks the record as new; the check uses it to
                                // tell "actually null" from "unchanged" when a field is absent.
                                htDrAdds.Add("+" + dr[strKeyName].ToString(), htDrAdd);  
                            }
                        }
                        else
                        {
                            DataSet dsOrg = new DataSet();
                            // ReadXml restores the columns from the schema that WriteXml saved
                            // below; only the first table is compared.
                            dsOrg.ReadXml(strFile);
                            // Snapshot rows that no longer appear in the new result produce no
                            // entry at all.
                            foreach (DataRow dr in ds.Tables[0].Rows)
                            {
                                Hashtable htCollEntrys = new Hashtable();
                                bool bCollEntryExist = false;
                                // Linear search of the snapshot for the row whose key value
                                // matches, compared as strings.
                                foreach (DataRow drOrg in dsOrg.Tables[0].Rows)
                                {
                                    if (drOrg[strKeyName].ToString() == dr[strKeyName].ToString())
                                    {
                                        bool breakFlag = false;
                                        for (int j = 0; j < ds.Tables[0].Columns.Count; j++)
                                        {
                                            string strColumn = ds.Tables[0].Columns[j].ColumnName;
                                            // A column counts as changed when exactly one side is
                                            // null, or when both are non-null and their string
                                            // forms differ. Example: old "1" and new "2" gives
                                            // ["1","2"]; null on both sides gives nothing.
                                            if ((!dr.IsNull(strColumn) && drOrg.IsNull(strColumn))
                                                || (dr.IsNull(strColumn) && !drOrg.IsNull(strColumn))
                                                    || (!dr.IsNull(strColumn) && !drOrg.IsNull(strColumn) && dr[strColumn].ToString() != drOrg[strColumn].ToString()))
                                            {
                                                List<string> Org_Current = new List<string>();
                                                Org_Current.Add(drOrg.IsNull(strColumn) ? null : drOrg[strColumn].ToString());
                                                Org_Current.Add(dr.IsNull(strColumn) ? null : dr[strColumn].ToString());
                                                htCollEntrys.Add(strColumn, Org_Current);
                                                breakFlag = true;
                                            }
                                        }
                                        // An existing row is recorded under its plain key only if
                                        // some column changed, so unchanged rows leave nothing to
                                        // assert.
                                        if (breakFlag)
                                        {
                                            htDrAdds.Add(dr[strKeyName].ToString(), htCollEntrys);  
                                        }
                                        // The matching row has been found, so the search stops and
                                        // the row is not treated as new.
                                        bCollEntryExist = true;
                                        break;
                                    }
                                }
                                // Rows whose key is missing from the snapshot are recorded as in
                                // the first-run case, with '+' and only their non-null columns.
                                if (!bCollEntryExist)
                                {
                                    for (int j = 0; j < ds.Tables[0].Columns.Count; j++)
                                    {
                                        string strColumn = ds.Tables[0].Columns[j].ColumnName;
                                        if (!dr.IsNull(strColumn))
                                        {
                                            List<string> Org_Current = new List<string>();
                                            Org_Current.Add(null);
                                            Org_Current.Add(dr[strColumn].ToString());
                                            htCollEntrys.Add(strColumn, Org_Current);
                                        }
                                    }
                                    htDrAdds.Add("+" + dr[strKeyName].ToString(), htCollEntrys);  
                                }
                            }                            
                        }
                        // assertDefault describes column defaults: an equal child gives the
                        // expected value and a notNull child requires a value. Generated and
                        // checked asserts use these to avoid repeating columns that just hold
                        // their default.
                        XmlNode nodeAssertDefaults = nodeTables[i].SelectSingleNode("assertDefault");
                        if (nodeAssertDefaults != null)
                        {
                            // Every result column starts as [notNull flag, default] = [null,
                            // null]. A field named in assertDefault must be one of these columns,
                            // since its list is fetched from this map.
                            Hashtable htDefaults = new Hashtable();
                            for (int j = 0; j < ds.Tables[0].Columns.Count; j++)
                            {
                                string strColumn = ds.Tables[0].Columns[j].ColumnName;
                                List<string> Notnull_Default = new List<string>();
                                Notnull_Default.Add(null);
                                Notnull_Default.Add(null);
                                htDefaults.Add(strColumn, Notnull_Default); 
                            }
                            XmlNodeList nodeAssertDefaultChilds = nodeAssertDefaults.ChildNodes;
                            for (int j = 0; j < nodeAssertDefaultChilds.Count; j++)
                            {
                                List<string> Notnull_Default =
                                    (List<string>)htDefaults[nodeAssertDefaultChilds[j].Attributes["field"].Value];
                                // equal values go through EqualValue, so they may use parameter
                                // keys and $ID>label$ tokens. The tokens resolve only if the ID
                                // table was queried in an earlier or the same iteration.
                                if (nodeAssertDefaultChilds[j].Name == "equal")
                                {
                                    string strDefault = 
                                        EqualValue(nodeAssertDefaultChilds[j].Attributes["value"].Value,
                                            htValueIDList, parameters);
                                    Notnull_Default[1] = strDefault;
                                }
                                else if (nodeAssertDefaultChilds[j].Name == "notNull")
                                {
                                    // "NOT NULL" in slot 0 is the marker that the later passes
                                    // test for; children with other names are ignored.
                                    Notnull_Default[0] = "NOT NULL";
                                }                        
                            }
                            // Defaults travel in the same record map under the reserved key "-1",
                            // which the record loops skip or remove.
                            htDrAdds.Add("-1", htDefaults);
                        }
                        // A table with neither changes nor defaults is left out of htAssert, so
                        // asserts naming it find no changed record.
                        if (htDrAdds.Count > 0)
                        {
                            htAssert.Add(strTable, htDrAdds);  
                        }
                        // The current result replaces the snapshot only after it has been diffed,
                        // so the next call compares against this run; this happens for each table
                        // before either branch below runs.
                        ds.WriteXml(strFile, XmlWriteMode.WriteSchema);
                    }
                    if (createAsserData)
                    {
                        // canNotNull and userCheck are '|'-separated field lists; a name repeated
                        // in either list makes Hashtable.Add throw.
                        Hashtable htCanNotNull = new Hashtable();
                        if (elAssertTables.Attributes["canNotNull"] != null)
                        {
                            string[] aryCanNotNull = elAssertTables.Attributes["canNotNull"].Value.Split('|');
                            for (int i = 0; i < aryCanNotNull.Length; i++)
                            {
                                htCanNotNull.Add(aryCanNotNull[i], null);
                            }
                        }
                        // userCheck entries are column-name prefixes; all columns under one prefix
                        // are asserted together by a single userCheck element.
                        Hashtable htUserCheck = new Hashtable();
                        if (elAssertTables.Attributes["userCheck"] != null)
                        {
                            string[] aryUserCheck = elAssertTables.Attributes["userCheck"].Value.Split('|');
                            for (int i = 0; i < aryUserCheck.Length; i++)
                            {
                                htUserCheck.Add(aryUserCheck[i], null);
                            }
                        }
                        // The output name appends every parameter value in Hashtable order, e.g.
                        // AssertData_C001.xml for a single parameter C001, so runs with the same
                        // values write to the same file.
                        string strAssertFile = Path.Combine(sDataFileDir, "AssertData");
                        foreach (DictionaryEntry item in parameters)
                        {
                            strAssertFile = strAssertFile + "_" + item.Value.ToString();
                        }                    
                        strAssertFile = strAssertFile + ".xml";
                        XmlDocument docEle = new XmlDocument();
                        // An existing file is kept, and each generating call appends one more
                        // asserts element to its root.
                        if (File.Exists(strAssertFile))
                        {
                            docEle.Load(strAssertFile);
                        }
                        else
                        {
                            docEle.LoadXml(@"<?xml version='1.0'?><config/>");
                        }  
                        XmlElement nodeAsserts = docEle.CreateElement("asserts");
                        // Tables and records are emitted in Hashtable order, so the element order
                        // in the generated file may differ between runs.
                        foreach (DictionaryEntry iTable in htAssert)
                        {
                            Hashtable htContent = (Hashtable)htAssert[iTable.Key];
                            // Defaults are fetched once per table; they decide which fields of
                            // each record need no assert.
                            Hashtable htNotNull_default = null;
                            if (htContent.ContainsKey("-1"))
                            {
                                htNotNull_default = (Hashtable)htContent["-1"];
                            }
                            foreach (DictionaryEntry iRecord in htContent)
                            {
                                // The "-1" entry holds defaults, not a record, so it produces no
                                // assert element.
                                if (iRecord.Key.ToString() != "-1")
                                {
                                    // Stripping the '+' marker leaves the row's key column value.
                                    string strRecord = 
                                        (iRecord.Key.ToString().IndexOf("+") == -1 ? iRecord.Key.ToString() : iRecord.Key.ToString().Substring(1));
                                    XmlElement nodeAssert = docEle.CreateElement("assert");
                                    // Records of the default table omit the table attribute,
                                    // matching the fallback used when checking.
                                    if (iTable.Key.ToString() != defaultTable)
                                    {
                                        nodeAssert.SetAttribute("table", iTable.Key.ToString());
                                    }
                                    // If the row's key is one of the generated IDs, the assert
                                    // refers to it as $ID>label$ instead of a fixed number;
                                    // otherwise no value attribute is written.
                                    foreach (DictionaryEntry item in htValueIDList)
                                    {   
                                        if (item.Value.ToString() == strRecord)
                                        {
                                            nodeAssert.SetAttribute("value", "$ID>" + item.Key.ToString() + "$");
                                            break;
                                        }
                                    }
                                    Hashtable htField_Orgs = (Hashtable)htContent[iRecord.Key];
                                    // For new rows, a column absent from the map is null in the
                                    // database. When that column has a NOT NULL marker or a
                                    // non-empty default, a value would be expected, so its null is
                                    // asserted explicitly.
                                    if (iRecord.Key.ToString().IndexOf("+") > -1 && htNotNull_default != null)
                                    {
                                        foreach (DictionaryEntry itDefaultNotNull in htNotNull_default)
                                        {
                                            if (((List<string>)htNotNull_default[itDefaultNotNull.Key])[0] == "NOT NULL" ||
                                                !string.IsNullOrEmpty(((List<string>)htNotNull_default[itDefaultNotNull.Key])[1]))
                                            {
                                                if (!htField_Orgs.ContainsKey(itDefaultNotNull.Key.ToString()))
                                                {
                                                    XmlElement nodeNull = docEle.CreateElement("null");
                                                    nodeNull.SetAttribute("field", itDefaultNotNull.Key.ToString());
                                                    nodeAssert.AppendChild(nodeNull);
                                                }
                                            }
                                        } 
                                    }
                                    // Each changed or new column yields at most one element: null,
                                    // notNull, userCheck or equal, tested in that order.
                                    foreach (DictionaryEntry itField in htField_Orgs)
                                    {
                                        List<string> Org_Current = (List<string>)itField.Value;
                                        // Columns that agree with their defaults are skipped; for
                                        // new rows, the default pass in the check verifies them
                                        // when no assert names them.
                                        if (htNotNull_default != null && htNotNull_default.ContainsKey(itField.Key))
                                        {
                                            List<string> Notnull_Default = (List<string>)htNotNull_default[itField.Key];
                                            // && binds tighter than ||, so the column is skipped
                                            // when it is NOT NULL and now has a value, or when its
                                            // current value equals the default. Example: default
                                            // "0" with current "0" is skipped; default "0" with
                                            // current "5" gets an equal element.
                                            if (Notnull_Default[0] == "NOT NULL" && !string.IsNullOrEmpty(Org_Current[1]) ||
                                                Notnull_Default[1] == Org_Current[1])
                                            {
                                                //如果默认为非空，则无需检测不为空时的情况
                                                //如果默认值相同，也无需检测默认值的情况
                                                continue;
                                            }
                                        }
                                        // A null current value can only come from an existing row
                                        // whose column became null, since new rows store only
                                        // non-null columns.
                                        if (Org_Current[1] == null)
                                        {
                                            XmlElement nodeNull = docEle.CreateElement("null");
                                            nodeNull.SetAttribute("field", itField.Key.ToString());
                                            nodeAssert.AppendChild(nodeNull);
                                        }
                                        else if (htCanNotNull.ContainsKey(itField.Key))
                                        {
                                            // maybe="1" lets the check accept the column being
                                            // absent from the diff while still rejecting an empty
                                            // value.
                                            XmlElement nodenotNull = docEle.CreateElement("notNull");
                                            nodenotNull.SetAttribute("field", itField.Key.ToString());
                                            nodenotNull.SetAttribute("maybe", "1");
                                            nodeAssert.AppendChild(nodenotNull);
                                        }
                                        else
                                        {
                                            // bHasUser becomes true when the column starts with
                                            // any userCheck prefix; such columns never get an
                                            // equal element of their own.
                                            bool bHasUser = false;
                                            foreach (DictionaryEntry UserCheck in htUserCheck)
                                            {
                                                // IndexOf == 0 means the column name starts with the
                                                // listed prefix.
                                                if (itField.Key.ToString().IndexOf(UserCheck.Key.ToString()) == 0)
                                                {
                                                    // Only the column named prefix + userCheckKey
                                                    // produces the userCheck element; the other columns
                                                    // under the prefix are covered by its '*' wildcard
                                                    // and emit nothing.
                                                    if (itField.Key.ToString() == UserCheck.Key.ToString() + elAssertTables.Attributes["userCheckKey"].Value)
                                                    {
                                                        // The value is split on '/' and only the last
                                                        // segment is used. A segment containing ".PS" is
                                                        // looked up as a user, anything else as a
                                                        // department.
                                                        string[] aryItem_Current = (((List<string>)itField.Value)[1]).Split('/');
                                                        if (aryItem_Current[aryItem_Current.Length - 1].IndexOf(".PS") > -1)
                                                        {
                                                            // The text before the first '.' must parse as a
                                                            // long, otherwise long.Parse throws, and the lookup
                                                            // must return a row. Example: "a/b/1024.PS" gives
                                                            // user ID 1024.
                                                            string strUserID = aryItem_Current[aryItem_Current.Length - 1].Split('.')[0];
                                                            string strSqlUserCode = string.Format("SELECT F_CODE FROM T_ORG_USER WHERE F_USER_ID={0}", long.Parse(strUserID));
                                                            DataSet dsUserCode = GSqlDataAccess.SelectDataSet("valrelio_org", strSqlUserCode);
                                                            // The lowercased F_CODE becomes the userCheck value,
                                                            // from which the check builds a UserInfo.
                                                            string userCode = dsUserCode.Tables[0].Rows[0]["F_CODE"].ToString().ToLower();
                                                            XmlElement nodeUserCheck = docEle.CreateElement("userCheck");
                                                            nodeUserCheck.SetAttribute("field", UserCheck.Key.ToString() + "*");
                                                            nodeUserCheck.SetAttribute("value", userCode);
                                                            nodeAssert.AppendChild(nodeUserCheck);
                                                        }
                                                        else
                                                        {
                                                            // Department branch: the same parsing, with the code
                                                            // taken from T_ORG_DEPT and dept="1" added so the
                                                            // check builds a DeptInfo instead.
                                                            string strDeptID = aryItem_Current[aryItem_Current.Length - 1].Split('.')[0];
                                                            string strSqlDeptCode = string.Format("SELECT F_CODE FROM T_ORG_DEPT WHERE F_DEPT_ID={0}", long.Parse(strDeptID));
                                                            DataSet dsDeptCode = GSqlDataAccess.SelectDataSet("valrelio_org", strSqlDeptCode);
                                                            string deptCode = dsDeptCode.Tables[0].Rows[0]["F_CODE"].ToString().ToLower();
                                                            XmlElement nodeUserCheck = docEle.CreateElement("userCheck");
                                                            nodeUserCheck.SetAttribute("field", UserCheck.Key.ToString() + "*");
                                                            nodeUserCheck.SetAttribute("value", deptCode);
                                                            nodeUserCheck.SetAttribute("dept", "1");
                                                            nodeAssert.AppendChild(nodeUserCheck);
                                                        }                                                        
                                                    }
                                                    // The prefix match alone suppresses the equal
                                                    // element, even for columns other than prefix +
                                                    // userCheckKey.
                                                    bHasUser = true;
                                                    break;
                                                }
                                            }
                                            if (!bHasUser)
                                            {
                                                string strValue = "";
                                                // A value equal to a generated ID is written as
                                                // $ID>label$ rather than as the raw key.
                                                foreach (DictionaryEntry item in htValueIDList)
                                                {
                                                    if (item.Value.ToString() == Org_Current[1])
                                                    {
                                                        strValue = "$ID>" + item.Key.ToString() + "$";
                                                        break;
                                                    }
                                                }
                                                // Otherwise each parameter value found in the text
                                                // is swapped back for its key, so the assert also
                                                // fits runs with other parameter values. Example:
                                                // {$customer$: C001} turns "C001-01" into
                                                // "$customer$-01".
                                                if (strValue == "")
                                                {
                                                    foreach (DictionaryEntry item in parameters)
                                                    {   
                                                        if (Org_Current[1].IndexOf(item.Value.ToString()) > -1
                                                            && strValue == "")
                                                        {
                                                            strValue = Org_Current[1];
                                                        }
                                                        // Each parameter value is replaced wherever it
                                                        // occurs in the text built so far, including text
                                                        // seeded by an earlier parameter.
                                                        while (strValue.IndexOf(item.Value.ToString()) > -1)
                                                        {
                                                            strValue = strValue.Replace(item.Value.ToString(), item.Key.ToString());
                                                        }
                                                    }
                                                }
                                                XmlElement nodeEqual = docEle.CreateElement("equal");
                                                nodeEqual.SetAttribute("field", itField.Key.ToString());
                                                // Falls back to the raw current value when no ID or
                                                // parameter substitution applied.
                                                nodeEqual.SetAttribute("value", strValue == "" ? Org_Current[1] : strValue);
                                                nodeAssert.AppendChild(nodeEqual);
                                            }
                                        }
                                    }
                                    // Every record gets an assert element, even one left with no
                                    // children after the skips above.
                                    nodeAsserts.AppendChild(nodeAssert);
                                }
                            }
                        }
                        // The asserts element is appended even when htAssert is empty, and the
                        // returned string is still empty.
                        docEle.DocumentElement.AppendChild(nodeAsserts);
                        docEle.Save(strAssertFile);
                        return strRlt;
                    }

                    // Check mode: each asserts/assert element names a table and a record and lists
                    // the field checks for that record.
                    XmlNodeList nodeAssertDatas = elAssertData.SelectNodes("asserts/assert");

                    if (nodeAssertDatas.Count > 0)
                    {
                        for (int i = 0; i < nodeAssertDatas.Count; i++)
                        {
                            string strTable
                                = nodeAssertDatas[i].Attributes["table"] == null
                                    ? defaultTable
                                    : nodeAssertDatas[i].Attributes["table"].Value;
                            // A missing table or record value stops the loop over asserts; the
                            // leftover report below still runs.
                            if (string.IsNullOrWhiteSpace(strTable)) 
                            {
                                strRlt += string.Format("\r\n检测设置信息没有设置检测哪个数据表：\r\n{0}"
                                    , nodeAssertDatas[i].OuterXml);
                                break;
                            }
                            if (nodeAssertDatas[i].Attributes["value"] == null)
                            {
                                strRlt += string.Format("\r\n检测设置信息没有设置检测哪条数据记录：\r\n{0}",
                                    nodeAssertDatas[i].OuterXml);
                                break; 
                            }
                            // The record value is expanded, so $ID>label$ resolves to the key
                            // captured from the ID table during this call.
                            string sKeyValue 
                                = EqualValue(nodeAssertDatas[i].Attributes["value"].Value,
                                    htValueIDList, parameters);
                            // A table absent from htAssert had no changes; an empty map is used,
                            // so every record lookup returns null.
                            Hashtable htRecord = (Hashtable)htAssert[strTable] ?? new Hashtable();
                            // True when the record was stored with the '+' marker, meaning the row
                            // is not in the snapshot. An absent field then means null rather than
                            // unchanged, and the messages say so.
                            bool bRecordModified = htRecord.ContainsKey("+" + sKeyValue);
                            // A '+' entry is preferred over an unprefixed entry with the same key.
                            Hashtable htEntrys = bRecordModified 
                                ? (Hashtable)htRecord["+" + sKeyValue]
                                : (Hashtable)htRecord[sKeyValue];
                            //如果记录没有发生变化，则不会有记录被保存到 ds 里面，htEntrys 是空
                            if (htEntrys == null)
                            {
                                // An assert for a row without changes counts as a failure and
                                // stops checking further asserts.
                                strRlt 
                                    += string.Format("\r\n记录 {0} 没有变化。", sKeyValue);
                                break;
                            }

                            // htChecked collects the verified field names so the default pass does
                            // not test them again. Asserting the same field twice in one assert
                            // makes Add throw.
                            Hashtable htChecked = new Hashtable();

                            for (int j = 0; j < nodeAssertDatas[i].ChildNodes.Count; j++)
                            {
                                XmlNode nodeAssertDataChild = nodeAssertDatas[i].ChildNodes[j];

                                // bChecked means the case verified the single field in strEntry,
                                // which the shared code after the switch then removes from the
                                // diff.
                                bool bChecked = true;
                                string strEntry = "";
                                switch (nodeAssertDataChild.Name)
                                {
                                    case "equal":
                                        {
                                            strEntry = nodeAssertDataChild.Attributes["field"].Value;
                                            // For a new row an absent field is null; for an
                                            // existing row it means the column did not change.
                                            // Either way the equal check fails.
                                            if (!htEntrys.ContainsKey(strEntry))
                                            {
                                                strRlt += string.Format("\r\n记录 {0} 中没有包含字段 {1} 的内容，该值{2}。", sKeyValue, strEntry, bRecordModified ? "实际为空" : "没有变化");
                                            }
                                            else
                                            {
                                                List<string> Org_Current = (List<string>)htEntrys[strEntry];
                                                string strContent 
                                                    = EqualValue(nodeAssertDatas[i].ChildNodes[j].Attributes["value"].Value,
                                                        htValueIDList, parameters);
                                                string strActual = Org_Current[1];
                                                // include="1" relaxes the comparison to a substring
                                                // test, e.g. expected "C001" passes for
                                                // "ORD-C001-7".
                                                bool bEqInclude = nodeAssertDataChild.Attributes["include"] != null
                                                    && nodeAssertDataChild.Attributes["include"].Value == "1";
                                                if (bEqInclude)
                                                {
                                                    if (strActual.IndexOf(strContent) == -1)
                                                    {
                                                        strRlt += string.Format("\r\n记录 {0} 的字段 {1} 的内容应该包含 \"{2}\"，但结果却是 \"{3}\"。", sKeyValue, strEntry, strContent, strActual);
                                                    }
                                                }
                                                else
                                                {
                                                    // The plain comparison is exact string equality with
                                                    // the current value's ToString form.
                                                    if (strContent != strActual)
                                                    {
                                                        strRlt += string.Format("\r\n记录 {0} 的字段 {1} 的内容应该为 \"{2}\"，但结果却是 \"{3}\"。", sKeyValue, strEntry, strContent, strActual);
                                                    }                                            
                                                }
                                            }
                                            break;
                                        }
                                    case "notNull":
                                        {
                                            strEntry = nodeAssertDataChild.Attributes["field"].Value;
                                            // maybe="1", as written for canNotNull fields, accepts
                                            // the field being absent from the diff.
                                            bool canNull 
                                                = nodeAssertDataChild.Attributes["maybe"] != null
                                                    && nodeAssertDataChild.Attributes["maybe"].Value == "1";
                                            if (htEntrys.ContainsKey(strEntry))
                                            {
                                                List<string> Org_Current = (List<string>)htEntrys[strEntry];
                                                // A present value that is null or empty fails; any
                                                // other value passes.
                                                if (string.IsNullOrEmpty(Org_Current[1]))
                                                {
                                                    strRlt += string.Format("\r\n记录 {0} 的字段 {1} 的内容应该不应该为空，但结果却是空。", sKeyValue, strEntry);
                                                }
                                            }
                                            else
                                            {
                                                if (!canNull)
                                                {
                                                    strRlt += string.Format("\r\n记录 {0} 中没有包含字段 {1} 的内容，检测其不为空时出错，该值{2}。", sKeyValue, strEntry, bRecordModified ? "实际为空" : "没有变化");
                                                }
                                            }   
                                            break;
                                        }
                                    case "null":
                                        {
                                            strEntry = nodeAssertDataChild.Attributes["field"].Value;
                                            
                                            // An absent field passes without further checks,
                                            // whether the row is new or unchanged in that column.
                                            if (htEntrys.ContainsKey(strEntry) && ((List<string>)htEntrys[strEntry])[1] != null)
                                            {
                                                strRlt += string.Format("\r\n记录 {0} 的字段 {1} 的内容应该为空，但结果却是 {2}。", sKeyValue, strEntry, ((List<string>)htEntrys[strEntry])[1]);
                                            }
                                            break;
                                        }
                                    case "userCheck":
                                        {
                                            // userCheck verifies four fields and removes each one
                                            // itself, so the shared removal after the switch is
                                            // skipped.
                                            bChecked = false; 
                                            // The '*' in the field attribute is replaced by each
                                            // suffix in turn, e.g. F_OWNER_* gives F_OWNER_FID,
                                            // F_OWNER_FNAME, F_OWNER_DPTNAME and F_OWNER_NAME.
                                            string[] aryEntry = new string[4] {"FID", "FNAME", "DPTNAME", "NAME"};
                                            object objUserInfo;
                                            // The presence of dept selects a DeptInfo built from
                                            // the department code; otherwise a UserInfo is built
                                            // from the user code.
                                            if (nodeAssertDataChild.Attributes["dept"] != null)
                                            {
                                                objUserInfo = new DeptInfo(nodeAssertDataChild.Attributes["value"].Value);
                                            }
                                            else
                                            {
                                                objUserInfo = new UserInfo(nodeAssertDataChild.Attributes["value"].Value);
                                            }
                                            // Set when FID or FNAME matched only by its last '/'
                                            // segment; a mismatching DPTNAME is then accepted as
                                            // well.
                                            bool bNef = false;//not exist front
                                            for (int n = 0; n < aryEntry.Length; n++)
                                            {
                                                strEntry = nodeAssertDataChild.Attributes["field"].Value.Replace("*", aryEntry[n]);
                                                // A missing suffix field ends this userCheck; the
                                                // remaining suffixes stay in the diff and are
                                                // reported later as unverified.
                                                if (!htEntrys.ContainsKey(strEntry))
                                                {
                                                    strRlt += string.Format("\r\n记录 {0} 中没有包含字段 {1} 的内容，该值{2}。", sKeyValue, strEntry, bRecordModified ? "实际为空" : "没有变化");
                                                    break;
                                                }
                                                else
                                                {
                                                    List<string> Org_Current = (List<string>)htEntrys[strEntry];
                                                    string sInput = "";
                                                    // The suffix index selects the expected value; for a
                                                    // department, both DPTNAME and NAME are compared
                                                    // with deptName.
                                                    switch (n) 
                                                    {
                                                        case 0 :
                                                        {
                                                            sInput = objUserInfo is UserInfo ? ((UserInfo)objUserInfo).userFID : ((DeptInfo)objUserInfo).deptFID; 
                                                            break;
                                                        }
                                                        case 1 :
                                                        {
                                                            sInput = objUserInfo is UserInfo ? ((UserInfo)objUserInfo).userFName : ((DeptInfo)objUserInfo).deptFName; 
                                                            break;
                                                        }
                                                        case 2 :
                                                        {
                                                            sInput = objUserInfo is UserInfo ? ((UserInfo)objUserInfo).userDptName : ((DeptInfo)objUserInfo).deptName; 
                                                            break;
                                                        }
                                                        case 3 :
                                                        {
                                                            sInput = objUserInfo is UserInfo ? ((UserInfo)objUserInfo).userName : ((DeptInfo)objUserInfo).deptName; 
                                                            break;
                                                        }
                                                    }
                                                    // An exact match passes at once; otherwise FID and
                                                    // FNAME pass when their last '/' segments agree.
                                                    // Example: expected "/1/2/9.PS" and actual
                                                    // "/1/5/9.PS" share "9.PS", so the check passes and
                                                    // bNef is set.
                                                    if (sInput != Org_Current[1])
                                                    {
                                                        bool bIsEqual = false;
                                                        if (n == 0 || n == 1)
                                                        {
                                                            string[] aryInput = sInput.Split('/');
                                                            string[] aryCurrent = Org_Current[1].Split('/');
                                                            if (aryInput[aryInput.Length - 1] == aryCurrent[aryCurrent.Length - 1])
                                                            {
                                                                bIsEqual = true;
                                                                bNef = true;
                                                            }
                                                        }
                                                        else if (bNef && n == 2)
                                                        {
                                                            //可能是用户或部门转移了，没有转移的只检测fid/fname
                                                            bIsEqual = true;
                                                        }
                                                        // A real mismatch is reported and ends this
                                                        // userCheck, leaving later suffixes unverified.
                                                        if (!bIsEqual)
                                                        {
                                                            strRlt += string.Format("\r\n记录 {0} 的字段 {1} 的内容应该为 \"{2}\"，但结果却是 \"{3}\"。", sKeyValue, strEntry, sInput, Org_Current[1]);
                                                            break;
                                                        }
                                                    }
                                                    // Each verified suffix is marked and taken out of
                                                    // the diff, and the record and then the table are
                                                    // dropped once empty.
                                                    htChecked.Add(strEntry, null);
                                                    htEntrys.Remove(strEntry);
                                                    if (htEntrys.Count == 0)
                                                    {
                                                        htRecord.Remove(bRecordModified 
                                                            ? "+" + sKeyValue
                                                            : sKeyValue);
                                                    }
                                                    if (htRecord.Count == 0)
                                                    {
                                                        htAssert.Remove(strTable);                                                    
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                    default :
                                    {
                                        bChecked = false;
                                        // Assigns rather than appends, so earlier messages are
                                        // replaced; the non-empty result then stops the loop over
                                        // asserts.
                                        strRlt = string.Format("未知的数据校验项：{0}", nodeAssertDataChild.OuterXml);
                                        break;
                                    }
                                }
                                if (bChecked)
                                {
                                    // The leftover report relies on this removal: anything still
                                    // in htAssert after all asserts is unverified. Removing a key
                                    // that is absent does nothing.
                                    htChecked.Add(strEntry, null);
                                    htEntrys.Remove(strEntry);
                                    if (htEntrys.Count == 0)
                                    {
                                        htRecord.Remove(bRecordModified
                                            ? "+" + sKeyValue
                                            :sKeyValue);
                                    }
                                    if (htRecord.Count == 0)
                                    {
                                        htAssert.Remove(strTable);                                                    
                                    }   
                                }                     
                            }

                            // Defaults are applied only to new rows that still hold unverified
                            // fields; columns already checked by an assert are skipped.
                            if (bRecordModified && htEntrys.Count > 0 && htRecord.ContainsKey("-1"))
                            {
                                Hashtable htNotChecked = (Hashtable)htRecord["-1"];
                                foreach (DictionaryEntry item in htNotChecked)
                                {
                                    if (!htChecked.ContainsKey(item.Key))
                                    {
                                        List<string> NotNull_Default = (List<string>)htNotChecked[item.Key];

                                        // A field present in a new row always has a non-null
                                        // value.
                                        if (htEntrys.ContainsKey(item.Key))
                                        {   
                                            // Without the NOT NULL marker the value must equal the
                                            // default; with the marker, any present value is
                                            // accepted and simply removed.
                                            if (string.IsNullOrEmpty(NotNull_Default[0]))
                                            {
                                                string Default = NotNull_Default[1];
                                                List<string> Org_Current 
                                                    = (List<string>)htEntrys[item.Key];
                                                string Current = Org_Current[1];
                                                if (Default != Current)
                                                {
                                                    // This message replaces earlier ones rather than
                                                    // appending to them.
                                                    strRlt = string.Format("记录 {0} 的字段 {1} 的内容应该为 \"{2}\"，但结果却是 \"{3}\"。", 
                                                        sKeyValue, item.Key.ToString(), Default, Current);
                                                    break;
                                                }
                                            }
                                            htEntrys.Remove(item.Key);
                                            if (htEntrys.Count == 0)
                                            {
                                                htRecord.Remove(bRecordModified
                                                    ? "+" + sKeyValue 
                                                    : sKeyValue);
                                            }
                                            if (htRecord.Count == 0)
                                            {
                                                htAssert.Remove(strTable);
                                            }
                                        }
                                        else
                                        {
                                            // An absent field on a new row is null, which fails a
                                            // NOT NULL marker or a non-empty default; the first
                                            // such failure stops the default pass.
                                            if (!string.IsNullOrEmpty(NotNull_Default[0]))
                                            {
                                                strRlt += string.Format("\r\n记录 {0} 中没有包含字段 {1} 的内容，该值{2}，实际上不该为空。", sKeyValue, item.Key.ToString(), "实际为空");
                                                break;
                                            }
                                            if (!string.IsNullOrEmpty(NotNull_Default[1]))
                                            {
                                                strRlt += string.Format("\r\n记录 {0} 中没有包含字段 {1} 的内容，该值{2}，实际上该值应该为 {3}。", sKeyValue, item.Key.ToString(), "实际为空", NotNull_Default[1]);
                                                break;
                                            }
                                        }
                                    }
                                }                            
                            }
                            // Checking stops at the first assert that produced any message.
                            if (strRlt != "")
                            {
                                break;
                            }
                        }

                        // Defaults are removed from each table. Tables left with no records are
                        // collected first and removed afterwards, because a Hashtable cannot be
                        // modified while it is being enumerated.
                        string sHasNotNeedTables = "";
                        foreach (DictionaryEntry iTable in htAssert)
                        {
                            Hashtable htRecord = (Hashtable)iTable.Value;
                            htRecord.Remove("-1");
                            if (htRecord.Count == 0)
                            {
                                sHasNotNeedTables += (sHasNotNeedTables == "" ? "" : "|") + iTable.Key.ToString();                        
                            }
                        }
                        if (sHasNotNeedTables != "")
                        {
                            string[] aryHasNotNeedTables = sHasNotNeedTables.Split('|');
                            for (int l = 0; l < aryHasNotNeedTables.Length; l++)
                            {
                                htAssert.Remove(aryHasNotNeedTables[l]);
                            }
                        }
                        // Whatever remains is a new or changed field that no assert covered. Each
                        // one is listed with its old and current value, which makes the result
                        // non-empty.
                        foreach (DictionaryEntry iTable in htAssert)
                        {
                            strRlt += string.Format("\r\n{0} 还有未校验的数据。", iTable.Key);
                            foreach (DictionaryEntry iRecord in (Hashtable)iTable.Value)
                            {
                                strRlt += string.Format("\r\n记录 {0} 以下字段还未进行校验：", iRecord.Key);
                                foreach (DictionaryEntry item in (Hashtable)iRecord.Value)
                                {
                                    strRlt += string.Format("\r\n字段 {0} --> Org: {1}"
                                                + "      Current --> {2}", item.Key,
                                                ((List<string>)item.Value)[0],
                                                ((List<string>)item.Value)[1])
                                                ;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Configuration error: checking needs at least one asserts/assert element.
                        strRlt = string.Format("检验数据中没有包含 assert 项。\r\n{0}"
                            , elAssertData.InnerXml);
                    }
                }
                else
                {
                    // Configuration error: without assertKeyValueList nothing is queried and no
                    // snapshot is written.
                    strRlt = string.Format("没有设置ID列表获取配置信息。\r\n{0}"
                        , elAssertTables.InnerXml);
                }
            }
            else
            {
                // Configuration error: no assertTable elements were given.
                strRlt = string.Format("没有设置关注的数据表信息。\r\n{0}"
                    , elAssertTables.InnerXml);
            }
            // An empty string means the data matched; any text is the failure report.
            return strRlt;
        }
    }
}
