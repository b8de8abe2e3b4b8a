using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using SqlServerStandIn;

namespace PelsaNo.Tests
{
    /// <summary>
    /// 在 App.config 所指的端口上启动 SQL Server 替身，并载入 Schema.sql
    /// </summary>
    public class StandIn : IDisposable
    {
        readonly TdsServer server = new TdsServer(14331);

        public StandIn()
        {
            // Resolved from the output directory rather than the working directory, so Schema.sql
            // must be deployed alongside the test assembly.
            server.Start(Path.Combine(AppContext.BaseDirectory, "Schema.sql"));
        }

        public void Dispose()
        {
            server.Stop();
        }

        /// <summary>
        /// 没有作业写入的数据(角色、TisInfo、未启用的 Key)用参数化 SQL 写入
        /// </summary>
        public static int Sql(string sql, params SqlParameter[] param)
        {
            // Both appSettings entries must exist; the stored connection string is decrypted with
            // ConnectionKey on every call.
            string connectionString = CommonDAO.Decrypt(ConfigurationManager.AppSettings["ConnectionString"], ConfigurationManager.AppSettings["ConnectionKey"]);
            return SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, sql, param);
        }
    }
}
