// Stand-in for the VALRELIO platform's LiteDB wrapper: runs on the connection that Web.config's appSetting DefaultConnection names.
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using VALRELIO.Runtime.DataService;
using VALRELIO.Runtime.GSql;

namespace VALRELIO.Runtime.GSql
{
    public class GSqlParameters
    {
        private readonly DbCommand command;

        internal GSqlParameters(DbCommand command)
        {
            this.command = command;
        }

        public void AddWithValue(string name, object value, DbType dbType)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            parameter.DbType = dbType;
            command.Parameters.Add(parameter);
        }
    }
}

namespace VALRELIO.Services.GSqlWraper
{
    public static class LiteDB
    {
        public static T ExecuteAndGetInstance<T>(string sql, Action<IDataRecord, T> fill, Action<GSqlParameters> addParams) where T : new()
        {
            using (DbCommand command = GSqlDataAccess.CreateCommand(ConfigurationManager.AppSettings["DefaultConnection"], sql))
            using (command.Connection)
            {
                addParams(new GSqlParameters(command));
                using (IDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return default(T);
                    }
                    T instance = new T();
                    fill(reader, instance);
                    return instance;
                }
            }
        }
    }
}
