/*
 * Builds SQL Server query text by joining strings around a table name given to the constructor or
 * a view name passed per call. It runs that text through SqlHelper with the caller's SqlParameter
 * array and returns a DataTable, a single value or a row count. Paged queries number rows with
 * ROW_NUMBER in a derived table and then filter on that number. The overloads that take a page
 * number work out the row range and hand it to the overloads that take a paging string. Each
 * instance decrypts its connection string from app settings with the DES Decrypt helper, which
 * pairs with Encrypt.
 */
#region
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
#endregion
namespace PelsaNo
{
    /// <summary>
    /// 公共操作类
    /// </summary>
    public class CommonDAO
    {
        /// <summary>
        /// Decrypted from the ConnectionString app setting, using the ConnectionKey setting, each
        /// time an instance is created; if decryption fails, Decrypt returns an empty string and
        /// this field is empty.
        /// </summary>
        protected string connectionString = Decrypt(System.Configuration.ConfigurationManager.AppSettings["ConnectionString"], System.Configuration.ConfigurationManager.AppSettings["ConnectionKey"]);

        /// <summary>
        /// Only the one-argument constructor sets this. With the parameterless constructor it stays
        /// empty, so the overloads that read it need the named-table constructor: GetData(fields,
        /// sqlWhere, sqlPaging, param), GetData(fields, sqlWhere, pager, pageSize, param) and
        /// GetDataCount(sqlWhere, param).
        /// </summary>
        string TableName = string.Empty;

        /// <summary>
        /// 构造传入表名
        /// </summary>
        public CommonDAO(string _tableName)
        {
            this.TableName = _tableName;
        }

        /// <summary>
        /// 空构造
        /// </summary>
        public CommonDAO()
        {
        }

        #region 泛型DataTable放到List中
        /// <summary>
        /// 泛型DataTable放到List中
        /// </summary>
        protected List<T> DataTableToList<T>(DataTable dataTable)
        {
            // Maps each row to a new T by matching public property names to column names. T needs
            // a public parameterless constructor for Activator.CreateInstance, and an empty table
            // yields an empty list.
            List<T> modelList = new List<T>();
            Type type = typeof(T);
            PropertyInfo[] propertyInfos = type.GetProperties();

            foreach (DataRow row in dataTable.Rows)
            {
                T entity = (T)Activator.CreateInstance(type);
                foreach (PropertyInfo info in propertyInfos)
                {
                    // Any failure for one property is swallowed and that property keeps its
                    // default value. This covers a property with no matching column, a value of
                    // the wrong type, a DBNull going into a property that can't hold it, and a
                    // property with no setter; for example, a string property over a NULL cell
                    // stays null.
                    try
                    {
                        object value = row[info.Name];
                        info.SetValue(entity, value, null);
                    }
                    catch { }
                }
                modelList.Add(entity);
            }

            return modelList;
        }
        #endregion

        #region 解密
        /// <summary>
        /// 解密
        /// </summary>
        public static string Decrypt(string stringToDecrypt, string sEncryptionKey)
        {
            // Reverses Encrypt: it Base64-decodes the input, DES-decrypts it with the given key
            // and the fixed IV shared with Encrypt, and reads the plaintext as UTF-8.
            byte[] key = { };
            byte[] IV = { 0x0A, 0x14, 0x1E, 0x28, 0x32, 0x3C, 0x46, 0x50 };
            // This runs before the try, so a null input throws NullReferenceException instead of
            // returning empty; the array is replaced by the decoded bytes below.
            byte[] inputByteArray = new byte[stringToDecrypt.Length];

            try
            {
                // DES needs exactly 8 key bytes, so the first 8 characters are taken. A key
                // shorter than 8 characters throws on Substring, and non-ASCII characters encode
                // to more than 8 bytes and are rejected; both cases land in the catch.
                key = System.Text.Encoding.UTF8.GetBytes(sEncryptionKey.Substring(0, 8));
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                inputByteArray = Convert.FromBase64String(stringToDecrypt);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(key, IV), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                // FlushFinalBlock decrypts the last block and strips the padding, so a wrong key
                // or corrupt input usually fails here with a CryptographicException.
                cs.FlushFinalBlock();
                Encoding encoding = Encoding.UTF8;
                return encoding.GetString(ms.ToArray());
            }
            catch (Exception e)
            {
                // Every failure inside the try, whether bad Base64, a bad key or bad padding,
                // comes back only as an empty string, the same result as decrypting an empty
                // plaintext.
                return string.Empty;
            }
        }
        #endregion

        #region 加密
        /// <summary>
        /// 加密
        /// </summary>
        public static string Encrypt(string stringToEncrypt, string sEncryptionKey)
        {
            // Encrypts the UTF-8 bytes of the input with DES, using the first 8 characters of the
            // key and the same IV as Decrypt, and returns Base64. The output round-trips through
            // Decrypt when the same key is used.
            byte[] key = { };
            byte[] IV = { 0x0A, 0x14, 0x1E, 0x28, 0x32, 0x3C, 0x46, 0x50 };
            try
            {
                key = System.Text.Encoding.UTF8.GetBytes(sEncryptionKey.Substring(0, 8));
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                // A null input throws inside the try here, so it also ends in the empty-string
                // result.
                byte[] inputByteArray = Encoding.UTF8.GetBytes(stringToEncrypt);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(key, IV), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                // Writes out the padded final block; without this call the last partial block
                // would be missing from the output.
                cs.FlushFinalBlock();
                return Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception e)
            {
                // Any failure, such as a key under 8 characters, returns an empty string.
                return string.Empty;
            }
        }
        #endregion

        #region 列表分页(已经验证在SqlServer 2005,2008中通过)
        /// <summary>
        /// 列表分页(已经验证在SqlServer 2005,2008中通过)
        /// </summary>
        public DataTable GetData(string fields, string sqlWhere, string sqlPaging, SqlParameter[] param)
        {
            // Wraps the filtered table query in a derived table tt that adds rownum, numbered by
            // the ID column, and then applies sqlPaging to tt. For example, fields "Name" and
            // sqlPaging " and rownum between 11 and 20" produce select * from (select top 100
            // percent ROW_NUMBER() over (order by ID) as rownum,Name from <table> where 1=1 ...)
            // as tt where 1=1  and rownum between 11 and 20.
            StringBuilder sb = new StringBuilder();
            sb.Append("select * from (select top 100 percent ROW_NUMBER() over (order by ID) as rownum,");
            sb.Append(fields);
            sb.Append(" from ");
            sb.Append(TableName);
            // where 1=1 lets sqlWhere be empty or a run of fragments that each start with " and ".
            // The same rule holds for sqlPaging after tt.
            sb.Append(" where 1=1 ");
            sb.Append(sqlWhere);
            sb.Append(") as tt where 1=1 ");
            sb.Append(sqlPaging);
            // Only the first result table is returned, and it holds the rownum column next to the
            // requested fields.
            return SqlHelper.ExecuteDataset(connectionString, CommandType.Text, sb.ToString(), param).Tables[0];
        }
        #endregion

        #region 列表分页(已经验证在SqlServer 2005,2008中通过)以视图为标头
        /// <summary>
        /// 列表分页(已经验证在SqlServer 2005,2008中通过)
        /// </summary>
        public DataTable GetData(string fields, string viewName, string sqlWhere, string sqlPaging, SqlParameter[] param)
        {
            // Same query as the table overload, but over the viewName passed in instead of the
            // constructor's table name; rows are still numbered by ID.
            StringBuilder sb = new StringBuilder();
            sb.Append("select * from (select top 100 percent ROW_NUMBER() over (order by ID) as rownum,");
            sb.Append(fields);
            sb.Append(" from ");
            sb.Append(viewName);
            sb.Append(" where 1=1 ");
            sb.Append(sqlWhere);
            sb.Append(") as tt where 1=1 ");
            sb.Append(sqlPaging);
            return SqlHelper.ExecuteDataset(connectionString, CommandType.Text, sb.ToString(), param).Tables[0];
        }
        #endregion

        #region 列表分页(已经验证在SqlServer 2005,2008中通过)以视图为标头
        /// <summary>
        /// 列表分页(已经验证在SqlServer 2005,2008中通过)
        /// </summary>
        public DataTable GetData(string orderField, string fields, string viewName, string sqlWhere, string sqlPaging, SqlParameter[] param)
        {
            // Like the view overload, but rows are numbered by orderField. It is placed as raw SQL
            // inside OVER (ORDER BY ...), so it can hold several columns or DESC.
            StringBuilder sb = new StringBuilder();
            sb.Append("select * from (select top 100 percent ROW_NUMBER() over (order by ");
            sb.Append(orderField);
            sb.Append(") as rownum,");
            sb.Append(fields);
            sb.Append(" from ");
            sb.Append(viewName);
            sb.Append(" where 1=1 ");
            sb.Append(sqlWhere);
            sb.Append(") as tt where 1=1 ");
            sb.Append(sqlPaging);
            return SqlHelper.ExecuteDataset(connectionString, CommandType.Text, sb.ToString(), param).Tables[0];
        }
        #endregion

        #region 列表数据条数
        /// <summary>
        /// 列表数据总条数
        /// </summary>
        public int GetDataCount(string sqlWhere, SqlParameter[] param)
        {
            // Counts the rows of the constructor's table that match sqlWhere, with the same " and
            // ..." fragment rule as GetData. Passing the same where text and parameters as the
            // paged call gives the total for a pager.
            StringBuilder sb = new StringBuilder();
            sb.Append("select count(1) as totalCount from ");
            sb.Append(TableName);
            sb.Append(" where 1=1 ");
            sb.Append(sqlWhere);
            DataTable dt = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, sb.ToString(), param).Tables[0];
            // count(1) without GROUP BY returns one row even when nothing matches, and that row
            // gives 0; the else branch only covers an empty result table.
            if (dt.Rows.Count > 0)
            {
                return Convert.ToInt32(dt.Rows[0]["totalCount"]);
            }
            else
                return 0;
        }
        /// <summary>
        /// 根据视图获取列表数据条数
        /// </summary>
        public int GetDataCount(string viewName, string sqlWhere, SqlParameter[] param)
        {
            // Same count, over a view named per call.
            StringBuilder sb = new StringBuilder();
            sb.Append("select count(1) as totalCount from ");
            sb.Append(viewName);
            sb.Append(" where 1=1 ");
            sb.Append(sqlWhere);
            DataTable dt = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, sb.ToString(), param).Tables[0];
            if (dt.Rows.Count > 0)
            {
                return Convert.ToInt32(dt.Rows[0]["totalCount"]);
            }
            else
                return 0;
        }
        #endregion

        #region 数据列表
        /// <summary>
        /// 数据列表
        /// </summary>
        public DataTable GetData(string fields, string sqlWhere, int pager, int pageSize, SqlParameter[] param)
        {
            // Turns a 1-based page number into a rownum range: pager 3 with pageSize 10 gives
            // between 21 and 30, and pager 1 gives 1 to 10. A pager of 0 or less matches no rows;
            // for example, pager 0 gives between -9 and 0.
            StringBuilder sb = new StringBuilder();
            sb.Append(" and rownum between ");
            sb.Append(pageSize * (pager - 1) + 1);
            sb.Append(" and ");
            sb.Append(pageSize * pager);
            return GetData(fields, sqlWhere, sb.ToString(), param);
        }
        #endregion

        #region 数据列表以视图为标头
        /// <summary>
        /// 数据列表
        /// </summary>
        public DataTable GetData(string fields, string viewName, string sqlWhere, int pager, int pageSize, SqlParameter[] param)
        {
            // Same page-to-range conversion, passed to the view overload that orders by ID.
            StringBuilder sb = new StringBuilder();
            sb.Append(" and rownum between ");
            sb.Append(pageSize * (pager - 1) + 1);
            sb.Append(" and ");
            sb.Append(pageSize * pager);
            return GetData(fields, viewName, sqlWhere, sb.ToString(), param);
        }
        #endregion

        #region 数据列表以视图为标头
        /// <summary>
        /// 数据列表
        /// </summary>
        public DataTable GetData(string orderField, string fields, string viewName, string sqlWhere, int pager, int pageSize, SqlParameter[] param)
        {
            // Same page-to-range conversion, passed to the overload that orders by orderField.
            StringBuilder sb = new StringBuilder();
            sb.Append(" and rownum between ");
            sb.Append(pageSize * (pager - 1) + 1);
            sb.Append(" and ");
            sb.Append(pageSize * pager);
            return GetData(orderField, fields, viewName, sqlWhere, sb.ToString(), param);
        }
        #endregion

        #region 查询obj
        /// <summary>
        /// 查询
        /// </summary>
        public object GetObj(string fields, string viewName, string sqlWhere, SqlParameter[] param)
        {
            // Builds the same unpaged select as GetDataset, but returns a single value through
            // SqlHelper.ExecuteScalar instead of a table.
            StringBuilder sb = new StringBuilder();
            sb.Append("select ");
            sb.Append(fields);
            sb.Append(" from ");
            sb.Append(viewName);
            sb.Append(" where 1=1 ");
            sb.Append(sqlWhere);
            return SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sb.ToString(), param);
        }
        #endregion

        #region 查询
        /// <summary>
        /// 查询
        /// </summary>
        public DataTable GetDataset(string fields, string viewName, string sqlWhere, SqlParameter[] param)
        {
            // Plain unpaged select over a view named per call; it adds no rownum column and
            // imposes no order.
            StringBuilder sb = new StringBuilder();
            sb.Append("select ");
            sb.Append(fields);
            sb.Append(" from ");
            sb.Append(viewName);
            sb.Append(" where 1=1 ");
            sb.Append(sqlWhere);
            return SqlHelper.ExecuteDataset(connectionString, CommandType.Text, sb.ToString(), param).Tables[0];
        }
        #endregion

        #region  //对字符进行MD5加密
        /// <summary>		
        ///对字符进行MD5加密		
        /// </summary>		
        /// <param name="code">16或32为加密后的字符个数</param>		
        /// <param name="str">源字符串</param>		
        /// <returns></returns>
        public string GetMd5(int code, string str)
        {
            // Hashes the string's bytes in the system default code page, not UTF-8, so non-ASCII
            // text gives a different hash than a UTF-8 MD5 of the same text.
            String result = "";
            byte[] buffer = System.Text.Encoding.Default.GetBytes(str);
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] MD5Hash = md5.ComputeHash(buffer);
            // BitConverter gives uppercase hex pairs joined by dashes; removing the dashes leaves
            // 32 characters.
            string hex = BitConverter.ToString(MD5Hash).Replace("-", "");
            // code 16 keeps the middle 16 hex characters, positions 8 to 23, which are hash bytes
            // 4 to 11.
            if (code == 16)
            {
                result = hex.Substring(8, 16);
            }
            if (code == 32)
            {
                result = hex;
            }
            // Any code other than 16 or 32 returns an empty string.
            return result;
        }

        #endregion
    }
}
