// Stand-in for the VALRELIO platform's org service: reads T_ORG_USER and T_ORG_DEPT on "valrelio_org".
using System.Data;
using VALRELIO.Org.Entities;
using VALRELIO.Runtime.DataService;

namespace VALRELIO.Org.Entities
{
    public class Dept
    {
        public string FullDeptId { get; set; }
    }

    public class User
    {
        public long UserId { get; set; }
        public Dept Dept { get; set; }
    }
}

namespace VALRELIO.Org.Action
{
    public class UserService
    {
        public User GetUserByCode(string code)
        {
            string sSQL = string.Format("SELECT U.F_USER_ID, D.F_FULL_DEPT_ID FROM T_ORG_USER U JOIN T_ORG_DEPT D ON D.F_DEPT_ID=U.F_DEPT_ID WHERE UPPER(U.F_CODE)='{0}'"
                , code.Replace("'", "''"));
            DataTable dtUser = GSqlDataAccess.SelectDataSet("valrelio_org", sSQL).Tables[0];
            if (dtUser.Rows.Count == 0)
            {
                return null;
            }
            return new User
            {
                UserId = long.Parse(dtUser.Rows[0]["F_USER_ID"].ToString()),
                Dept = new Dept { FullDeptId = dtUser.Rows[0]["F_FULL_DEPT_ID"].ToString() }
            };
        }
    }
}
