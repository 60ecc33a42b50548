// Stand-in for the VALRELIO platform's GSql data access: runs the statement on a connection string of Web.config,
// opened through DbProviderFactories by its providerName.
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace VALRELIO.Runtime.DataService
{
    public static class GSqlDataAccess
    {
        public static DataSet SelectDataSet(string conName, string sql)
        {
            DataSet ds = new DataSet();
            using (DbCommand command = CreateCommand(conName, sql))
            using (command.Connection)
            {
                DbDataAdapter adapter = Factory(conName).CreateDataAdapter();
                adapter.SelectCommand = command;
                adapter.Fill(ds);
            }
            return ds;
        }

        public static int ExecuteNonQuery(string conName, string sql)
        {
            using (DbCommand command = CreateCommand(conName, sql))
            using (command.Connection)
            {
                return command.ExecuteNonQuery();
            }
        }

        private static DbProviderFactory Factory(string conName)
        {
            return DbProviderFactories.GetFactory(ConfigurationManager.ConnectionStrings[conName].ProviderName);
        }

        internal static DbCommand CreateCommand(string conName, string sql)
        {
            DbConnection connection = Factory(conName).CreateConnection();
            connection.ConnectionString = ConfigurationManager.ConnectionStrings[conName].ConnectionString;
            connection.Open();
            DbCommand command = connection.CreateCommand();
            // GSql's "SELECT TOP n OFFSET m ..." counts m from 1
            command.CommandText = Regex.Replace(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+OFFSET\s+(\d+)\s+(.*)$",
                m => string.Format("SELECT {0} LIMIT {1} OFFSET {2}", m.Groups[3].Value, m.Groups[1].Value, int.Parse(m.Groups[2].Value) - 1),
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return command;
        }
    }
}
