/*
 * Looks up a user or a department by code in the "valrelio_org" data source and turns the stored
 * slash-separated paths into typed identifier and name paths. UserInfo runs a user query, then a
 * department query with the user's department id, then an optional third query with the post id;
 * DeptInfo runs one query. All of the work happens in the constructors, and the properties just
 * hold the results.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;


namespace VALRELIO.AppFrame.WebSite.Development
{
    class UserInfo
    {
        long _userID = 0;
        string _userName = "";
        string _userFID = "";
        string _userFName = "";
        string _userDptName = "";
        public long userID
        {
            get { return _userID; }
            set { _userID = value; }
        }
        public string userName
        {
            get { return _userName; }
            set { _userName = value; }
        }
        public string userFID
        {
            get { return _userFID; }
            set { _userFID = value; }
        }
        public string userFName
        {
            get { return _userFName; }
            set { _userFName = value; }
        }
        public string userDptName
        {
            get { return _userDptName; }
            set { _userDptName = value; }
        }
        public UserInfo(string sUserCode)
        {
            // The code is trimmed, upper-cased and has its single quotes doubled, then compared
            // with UPPER(F_CODE), so the match ignores case and surrounding spaces; reading
            // Rows[0] then throws if no row matches.
            string sSQL = string.Format("SELECT F_USER_ID, F_NAME, F_DEPT_ID, F_POST_ID FROM T_ORG_USER WHERE UPPER(F_CODE)='{0}'"
                                         , sUserCode.Trim().ToUpper().Replace("'", "''"));
            DataSet dsTmp = VALRELIO.Runtime.DataService.GSqlDataAccess.SelectDataSet("valrelio_org", sSQL);
            _userID = int.Parse(dsTmp.Tables[0].Rows[0]["F_USER_ID"].ToString());
            _userName = dsTmp.Tables[0].Rows[0]["F_NAME"].ToString();
            string sDeptID = dsTmp.Tables[0].Rows[0]["F_DEPT_ID"].ToString();
            string sPostID = dsTmp.Tables[0].Rows[0]["F_POST_ID"].ToString();
            sSQL = string.Format("SELECT F_NAME, F_FULL_DEPT_ID, F_FULL_DEPT_NAME FROM T_ORG_DEPT WHERE F_DEPT_ID={0}", sDeptID);
            DataSet dsTmp2 = VALRELIO.Runtime.DataService.GSqlDataAccess.SelectDataSet("valrelio_org", sSQL);
            _userDptName = dsTmp2.Tables[0].Rows[0]["F_NAME"].ToString();
            // For example, an F_FULL_DEPT_ID of "1/5/9" becomes "1.DPT/5.DPT/9.DPT/", and the
            // trailing slash lets the later parts be appended directly.
            _userFID = dsTmp2.Tables[0].Rows[0]["F_FULL_DEPT_ID"].ToString().Replace("/", ".DPT/") + ".DPT/";
            _userFName = dsTmp2.Tables[0].Rows[0]["F_FULL_DEPT_NAME"].ToString() + "/";
            // An empty post id leaves the department's name path in place; otherwise a post
            // segment is added and the name path is replaced by the F_FULL_DEPT_NAME of the
            // T_ORG_DEPT row whose id equals the post id.
            if (sPostID.Trim() != "")
            {
                _userFID = _userFID + sPostID + ".POS/";
                sSQL = string.Format("SELECT F_FULL_DEPT_NAME FROM T_ORG_DEPT WHERE F_DEPT_ID={0}", sPostID);
                DataSet dsTmp3 = VALRELIO.Runtime.DataService.GSqlDataAccess.SelectDataSet("valrelio_org", sSQL);
                _userFName = dsTmp3.Tables[0].Rows[0]["F_FULL_DEPT_NAME"].ToString() + "/";
            }
            // With post "12" and user id 7, the example above ends as
            // "1.DPT/5.DPT/9.DPT/12.POS/7.PS".
            _userFID = _userFID + _userID.ToString() + ".PS";
            _userFName = _userFName + _userName;
        }
    }
    class DeptInfo
    {
        string _deptFID = "";
        string _deptFName = "";
        string _deptName = "";
        public string deptFID
        {
            get { return _deptFID; }
            set { _deptFID = value; }
        }
        public string deptFName
        {
            get { return _deptFName; }
            set { _deptFName = value; }
        }
        public string deptName
        {
            get { return _deptName; }
            set { _deptName = value; }
        }
        public DeptInfo(string sDeptCode)
        {
            string sSQL = string.Format("SELECT F_NAME, F_FULL_DEPT_ID, F_FULL_DEPT_NAME FROM T_ORG_DEPT WHERE UPPER(F_CODE)='{0}'"
                            , sDeptCode.Trim().ToUpper().Replace("'", "''"));
            DataSet dsTmp = VALRELIO.Runtime.DataService.GSqlDataAccess.SelectDataSet("valrelio_org", sSQL);
            _deptName = dsTmp.Tables[0].Rows[0]["F_NAME"].ToString();
            // Unlike UserInfo, no trailing slash is added: "1/5/9" becomes "1.DPT/5.DPT/9.DPT",
            // and the name path keeps its stored form.
            _deptFID = dsTmp.Tables[0].Rows[0]["F_FULL_DEPT_ID"].ToString().Replace("/",".DPT/") + ".DPT";
            _deptFName = dsTmp.Tables[0].Rows[0]["F_FULL_DEPT_NAME"].ToString();
        }
    }
}
