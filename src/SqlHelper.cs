/*
 * Runs one SQL command per call and returns a DataSet, the first cell or the affected row count.
 * The three public methods all go through the private generic Execute. It opens a fresh
 * connection, attaches the parameters and runs the action that the public method passed in.
 * Whether that succeeds or throws, it detaches the parameters before disposing of the command and
 * the connection. The class keeps no state, so calls need no set order.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace PelsaNo
{
    /// <summary>
    /// 数据库操作帮助类，每次调用打开自己的连接
    /// </summary>
    public static class SqlHelper
    {
        #region 返回数据集
        /// <summary>
        /// 执行命令，返回数据集
        /// </summary>
        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Execute(connectionString, commandType, commandText, commandParameters, command =>
            {
                DataSet ds = new DataSet();
                // Fill uses the connection that is already open and adds one table per result set,
                // e.g. two SELECTs in one command give Tables[0] and Tables[1].
                new SqlDataAdapter(command).Fill(ds);
                return ds;
            });
        }
        #endregion

        #region 返回第一行第一列
        /// <summary>
        /// 执行命令，返回第一行第一列
        /// </summary>
        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            // A query with no rows gives null and a NULL first cell gives DBNull.Value, so callers
            // have to test for both.
            return Execute(connectionString, commandType, commandText, commandParameters, command => command.ExecuteScalar());
        }
        #endregion

        #region 返回受影响的行数
        /// <summary>
        /// 执行命令，返回受影响的行数
        /// </summary>
        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Execute(connectionString, commandType, commandText, commandParameters, command => command.ExecuteNonQuery());
        }
        #endregion

        /// <summary>
        /// 打开连接执行命令，结束后把参数从命令中移除，以便调用者再次使用同一参数数组
        /// </summary>
        private static T Execute<T>(string connectionString, CommandType commandType, string commandText, SqlParameter[] commandParameters, Func<SqlCommand, T> action)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand(commandText, connection) { CommandType = commandType })
            {
                if (commandParameters != null)
                {
                    command.Parameters.AddRange(commandParameters);
                }
                try
                {
                    connection.Open();
                    return action(command);
                }
                finally
                {
                    // A SqlParameter may belong to only one parameter collection at a time, so
                    // detaching here, even after a failure, lets the same array go to a later
                    // call.
                    command.Parameters.Clear();
                }
            }
        }
    }
}
