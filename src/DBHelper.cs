/*
 * Runs raw SQL text against SQL Server over a SqlConnection kept per thread and built from a
 * DES-decrypted connection string. The scalar and single-statement calls open the connection, run
 * the command and close the connection in finally. The list overload runs all its statements in
 * one transaction. ExecuteReader leaves the connection open for the returned reader, and Execute
 * leaves opening and closing to SqlDataAdapter.Fill.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.IO;
namespace PelsaNo
{
    class DBHelper
    {
        /// <summary>
        /// Set once, when the class is first used, from the same two app settings and with the same
        /// DES scheme as CommonDAO; if decryption fails it is empty.
        /// </summary>
        private static string sConn = Decrypt(System.Configuration.ConfigurationManager.AppSettings["ConnectionString"], System.Configuration.ConfigurationManager.AppSettings["ConnectionKey"]);



        #region 解密
        /// <summary>
        /// 解密
        /// </summary>
        public static string Decrypt(string stringToDecrypt, string sEncryptionKey)
        {
            // Same steps as CommonDAO.Decrypt: the first 8 key characters, the fixed IV, Base64
            // input and UTF-8 output, with an empty string for any failure inside the try.
            byte[] key = { };
            byte[] IV = { 0x0A, 0x14, 0x1E, 0x28, 0x32, 0x3C, 0x46, 0x50 };
            byte[] inputByteArray = new byte[stringToDecrypt.Length];

            try
            {
                key = System.Text.Encoding.UTF8.GetBytes(sEncryptionKey.Substring(0, 8));
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                inputByteArray = Convert.FromBase64String(stringToDecrypt);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(key, IV), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();
                Encoding encoding = Encoding.UTF8;
                return encoding.GetString(ms.ToArray());
            }
            catch (Exception e)
            {
                return string.Empty;
            }
        }
        #endregion

        /// <summary>
        /// 每个线程一个连接，多个线程同时调用时互不关闭对方的连接
        /// </summary>
        [ThreadStatic]
        private static SqlConnection threadConn;
        /// <summary>
        /// A [ThreadStatic] field gets no initializer on each thread, so the connection is created
        /// lazily on first use in a thread. That thread then reuses its own instance for every
        /// call.
        /// </summary>
        private static SqlConnection conn { get { return threadConn ?? (threadConn = new SqlConnection(sConn)); } }

        /// <summary>
        /// 打开数据库
        /// </summary>
        public static void Open()
        {
            // Opens only from Closed, so calling Open on a connection that is already open does
            // nothing.
            if (conn.State == ConnectionState.Closed)
            {
                conn.Open();
            }
        }

        /// <summary>
        /// 关闭数据库
        /// </summary>
        public static void Close()
        {
            // Closes only when the state is Open, so repeated Close calls do nothing.
            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
            }
        }

        /// <summary>
        /// 查询一个值
        /// </summary>
        /// <param name="sSql">SQL语句</param>
        /// <returns></returns>
        public static object ExecuteScalar(string sSql)
        {
            object Obj = null;

            // The command is bound to this thread's connection before it is opened. Close in
            // finally puts the connection back to Closed even when the query throws.
            SqlCommand cmd = new SqlCommand(sSql, conn);

            try
            {
                Open();
                Obj = cmd.ExecuteScalar();
            }
            catch
            {
                throw;
            }
            finally
            {
                Close();
            }

            return Obj;
        }
        /// <summary>
        /// 增加、删除、修改可以用此方法
        /// </summary>
        /// <param name="sSql">SQL语句</param>
        /// <returns></returns>
        public static int ExecuteNonQuery(string sSql)
        {
            int rows;
            SqlCommand cmd = new SqlCommand(sSql, conn);
            try
            {
                Open();
                rows = cmd.ExecuteNonQuery();
            }
            catch
            {
                throw;
            }
            finally
            {
                Close();
            }
            return rows;
        }
        /// <summary>
        /// 增加、删除、修改可以用此方法。执行多个SQL语句，实现多重数据库更新
        /// </summary>
        /// <param name="sSql">含多个SQL语句</param>
        /// <returns></returns>
        public static bool ExecuteNonQuery(List<string> sSql)
        {
            bool flag = false;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            try
            {
                Open();
                // Every statement in the list shares this transaction through cmd, so either all
                // of them commit or, at the first failure, all are rolled back.
                cmd.Transaction = conn.BeginTransaction();

                foreach (string s in sSql)
                {
                    cmd.CommandText = s;
                    cmd.ExecuteNonQuery();
                }

              cmd.Transaction.Commit();
              
                // The method either returns true or throws, never returns false; an empty list
                // commits an empty transaction and still returns true.
                flag = true;
            }
            catch
            {
                // Transaction stays null if BeginTransaction itself threw, so this check keeps a
                // NullReferenceException from hiding the original error.
                if (cmd.Transaction != null)
                {
                    cmd.Transaction.Rollback();
                }
                throw;
            }
            finally
            {
                Close();
            }
            return flag;
        }
        /// <summary>
        /// 执行SQL语句返回DataReader对象
        /// </summary>
        /// <param name="sSql">SQL语句</param>
        /// <returns></returns>
        public static SqlDataReader ExecuteReader(string sSql)
        {
            // There is no finally here: the connection stays open so the reader can stream rows.
            // The caller must close the reader and then call Close. Until then, another call on
            // the same thread that closes the shared connection would cut off the reader.
            SqlDataReader sdr = null;
            SqlCommand cmd = new SqlCommand(sSql, conn);
            try
            {
                Open();
                sdr = cmd.ExecuteReader();
            }
            catch
            {
                throw;
            }
            return sdr;
        }

        /// <summary>
        /// 获取数据集
        /// </summary>
        public static DataSet Execute(string sSql)
        {
            DataSet ds = new DataSet();
            // SqlDataAdapter.Fill opens the connection if it is closed and closes it again
            // afterwards, so no Open or Close is needed here; a connection that was already open
            // is left open.
            SqlDataAdapter sda = new SqlDataAdapter(sSql, conn);
            try
            {
                sda.Fill(ds);
            }
            catch
            {
                throw;
            }
            return ds;
        }
    }


}
