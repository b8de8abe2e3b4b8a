/*
 * Reads and writes user-account data in SQL Server for login checks, account maintenance, key/Mac
 * bindings and store-manager lookups. Each method builds its own SQL text or stored-procedure call
 * and runs it once through SqlHelper with the inherited connectionString. Apart from that string
 * and the helpers inherited from CommonDAO (GetMd5, GetData, GetDataCount, GetObj,
 * DataTableToList), no state is shared between methods. Every method here that writes or compares
 * a password first passes it through GetMd5(32, ...). That keeps CheckLogin, ChangePassword and
 * the insert methods comparing like with like.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using TaldariaPet.Models;
using TaldariaForm.TaldariaModels;

namespace PelsaNo
{
    /// <summary>
    /// Declares no fields of its own, so an instance carries nothing between calls and one instance
    /// can serve many calls in any order.
    /// </summary>
    public class UserInfoDAO : CommonDAO
    {
        /// <summary>
        /// 根据员工姓名获取用户Id
        /// </summary>
        /// <param name="createMan"></param>
        /// <returns></returns>
        public int GetUserIdByName(string createMan)

        {
            string sql = "select ID from UserInfo where UserName=@UserName";
            SqlParameter param = new SqlParameter("@UserName", SqlDbType.NVarChar) { Value = createMan };
            // ExecuteScalar returns the first column of the first row. When no user has this name
            // it returns null, and Convert.ToInt32(null) gives 0, so 0 means "not found". Only
            // UserName is matched here, not Phone.
            object obj = SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sql, new SqlParameter[] { param });
            int ID = Convert.ToInt32(obj);
            return ID;

        }

        #region 检查是否有该用户存在
        /// <summary>
        /// 检查用户名是否存在
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public bool CheckLogin(VMUserLogin user)
        {
            // The plain password is hashed the same way the insert and password methods store it,
            // so the query compares hash with hash.
            string passWord = GetMd5(32, user.PassWord);
            // The login string may be either the account name or the phone number. Only rows with
            // Dispay=1 pass, so accounts created by NewLoginName (Dispay 2) fail here until Dispay
            // is changed.
            string strsql = "select * from UserInfo where (UserName=@userName or Phone=@userName) and PassWord=@pass and Dispay=1";
            SqlParameter[] parameters = new SqlParameter[]{
                new SqlParameter("@userName",SqlDbType.NVarChar){Value=user.UserName}, 
                new SqlParameter("@pass",SqlDbType.NVarChar){Value=passWord}
            };
            object obj = SqlHelper.ExecuteScalar(connectionString, CommandType.Text, strsql, parameters);
            // A non-null scalar means at least one matching row. Null means no row matched the
            // name, hash and Dispay conditions.
            return obj != null;
        }
        #endregion

        #region 根据Id获取用户的详细信息
        /// <summary>
        /// 根据Id获取用户的详细信息
        /// </summary>
        /// <returns></returns>
        public VMUserInfo GetUserId(int id)
        {
            string sql = "select * from GetUserDetail where ID=@ID ";
            SqlParameter parameter = new SqlParameter("@ID", SqlDbType.Int) { Value = id };
            // Reads from GetUserDetail rather than UserInfo, which supplies joined fields such as
            // chvRoleName and KeyID.
            DataSet ds = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, sql, new SqlParameter[] { parameter });
            // A fresh object is returned even when no row matches, so callers get default field
            // values and never null.
            VMUserInfo user = new VMUserInfo();
            // If several rows share the ID, each overwrites the previous one and the last row's
            // values are returned.
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                user.Phone = Convert.ToString(dr["Phone"]);
                user.KeyID = Convert.ToString(dr["KeyID"]);
                user.RealName = Convert.ToString(dr["RealName"]);
                // Holds the stored column value, which the insert methods here write as GetMd5
                // output, not as plain text.
                user.PassWord = Convert.ToString(dr["PassWord"]);
                user.UserName = Convert.ToString(dr["UserName"]);
                // The same UserName column fills both UserName and UName.
                user.UName = Convert.ToString(dr["UserName"]);
                user.chvRoleName = Convert.ToString(dr["chvRoleName"]);
                // Convert.ToDateTime, and Convert.ToInt32 below, throw InvalidCastException on
                // DBNull, so dtBirthday, RoleId, FounderID and ID must be non-null in the row.
                user.dtBirthday = Convert.ToDateTime(dr["dtBirthday"]);
                // The same birthday is also kept as a string of the form yyyy-MM-dd, for example
                // 1990-03-07.
                user.dtBirthday1 = Convert.ToDateTime(dr["dtBirthday"]).ToString("yyyy-MM-dd");
                user.RoleId = Convert.ToInt32(dr["RoleId"]);
                user.FounderID = Convert.ToInt32(dr["FounderID"]);
                user.ID = Convert.ToInt32(dr["ID"]);
            }
            return user;
        }
        #endregion

        #region 修改用户
        /// <summary>
        /// 修改用户
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public bool UpdateUser(VMUserInfo user)
        {
            // No password parameter is passed. In this class a password changes only through
            // ChangePassword and updatepassword.
            SqlParameter[] param ={
                                      new SqlParameter("@ID",SqlDbType.Int){ Value=user.ID},
                                      new SqlParameter("@UserName",SqlDbType.NVarChar){ Value=user.UserName},
                                      new SqlParameter("@RealName",SqlDbType.NVarChar){ Value=user.RealName},
                                      new SqlParameter("@Phone",SqlDbType.NVarChar){ Value=user.Phone},
                                      new SqlParameter("@dtBirthday",SqlDbType.DateTime){ Value=user.dtBirthday},
                                      new SqlParameter("@RoleId",SqlDbType.Int){ Value=user.RoleId},
                                      new SqlParameter("@FounderID",SqlDbType.Int){ Value=user.FounderID},
                                      new SqlParameter("@Dispay",SqlDbType.Int){ Value=user.Dispay},//是否停用
                                      new SqlParameter("@KeyID",SqlDbType.NVarChar){ Value=user.KeyID},
                                  };
            // The result depends on the row count the procedure reports. A count of -1, as when
            // counts are suppressed, also yields false.
            int num = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, "proc_Update_UserAndUserDEtailedInfo", param);
            return num > 0;
        }
        #endregion

        #region 删除用户信息
        /// <summary>
        /// 删除用户信息
        /// </summary>
        /// <param name="id">用户Id</param>
        /// <returns></returns>
        public bool DeleteUser(int id)
        {
            string sql = "delete from userInfo where Id=@Id";
            SqlParameter param = new SqlParameter("@Id", SqlDbType.Int) { Value = id };
            // Removes the UserInfo row with this primary key. The result is false when no row has
            // that ID.
            int num = SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, sql, new SqlParameter[] { param });
            return num > 0;
        }
        #endregion

        #region 新增用户账号
        /// <summary>
        /// 新增用户账号
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public bool InsertUser(VMUserInfo user)
        {
            string passWord = GetMd5(32, user.PassWord);
            if (user.FounderID == null)//为了兼容库中没有FounderID这个字段的老数据
            {
                // After this step @FounderID always receives a number rather than null.
                user.FounderID = 0;
            }
            // Store fields feed the user columns: StoreHead becomes @RealName and StoreTrademark
            // becomes @Photo. CreationTime comes from the application's clock (DateTime.Now),
            // while the other inserts here use the database's GETDATE().
            SqlParameter[] param ={
                                     new SqlParameter("@UserName",SqlDbType.NVarChar){ Value=user.UserName},
                                     new SqlParameter("@PassWord",SqlDbType.NVarChar){ Value=passWord},
                                     new SqlParameter("@RealName",SqlDbType.NVarChar){ Value=user.StoreHead},
                                     new SqlParameter("@Phone",SqlDbType.NVarChar){ Value=user.Phone},
                                     new SqlParameter("@StoreName",SqlDbType.NVarChar){ Value=user.StoreName},
                                     new SqlParameter("@StoreAddress",SqlDbType.NVarChar){ Value=user.StoreAddress},
                                     new SqlParameter("@CreationTime",SqlDbType.DateTime){ Value=DateTime.Now},
                                     new SqlParameter("@Photo",SqlDbType.NVarChar){ Value=user.StoreTrademark},
                                     new SqlParameter("@StoreIntroduce",SqlDbType.NVarChar){ Value=user.StoreIntroduce},
                                     new SqlParameter("@dtBirthday",SqlDbType.DateTime){ Value=user.dtBirthday},
                                     new SqlParameter("@RoleId",SqlDbType.Int){ Value=user.RoleId},
                                     new SqlParameter("@FounderID",SqlDbType.Int){ Value=user.FounderID},
                                     new SqlParameter("@Dispay",SqlDbType.Int){ Value=user.Dispay},
                                     new SqlParameter("@KeyID",SqlDbType.NVarChar){ Value=user.KeyID},
                                     new SqlParameter("@Type",SqlDbType.Int){ Value=user.Type}
                                 };
            // Success means the procedure reported at least one affected row.
            int num = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, "proc_Create_UserDEtailedInfo", param);
            return num > 0;
        }
        #endregion

        #region 修改最后登录时间
        /// <summary>
        /// 修改用户最后登录时间
        /// </summary>
        public bool UpdateLoginTime(string userName)
        {
            // Every row whose UserName or Phone equals the argument gets the database server's
            // current time. The result is true if any row changed.
            string sql = "update userinfo set LoginTime = GETDATE() where (UserName=@UserName or Phone=@UserName)";
            SqlParameter param = new SqlParameter("@UserName", SqlDbType.NVarChar) { Value = userName };
            int num = SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, sql, new SqlParameter[] { param });
            return num > 0;
        }
        #endregion

        #region 根据员工姓名查询角色状态
        public int GetRoleIdByName(string userName)
        {
            string sql = "select RoleId from UserInfo where UserName=@UserName";
            SqlParameter param = new SqlParameter("@UserName", SqlDbType.NVarChar) { Value = userName };
            object obj = SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sql, new SqlParameter[] { param });
            // Yields 0 when no account has this name, since the scalar is then null.
            int roleId = Convert.ToInt32(obj);
            return roleId;
        }

        #endregion

        #region 根据用户姓名获取人名
        public string GetRealNameByName(string createMan)
        {
            // Matches on either account name or phone number.
            string sql = "select RealName from userinfo where UserName=@UserName or Phone =  @UserName";
            SqlParameter param = new SqlParameter("@UserName", SqlDbType.NVarChar) { Value = createMan };
            object obj = SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sql, new SqlParameter[] { param });
            // When no row matches, ExecuteScalar returns null and ToString throws
            // NullReferenceException, so callers must pass an existing name or phone.
            return obj.ToString();

        }
        #endregion

        #region 根据手机号获取登录名
        public string GetLoginName(string userName)
        {
            // Reads UserList rather than UserInfo and resolves a phone number, or a name, to the
            // account name. The same null rule as GetRealNameByName applies below.
            string sql = "select UserName from UserList where UserName=@UserName or Phone =@UserName";
            SqlParameter param = new SqlParameter("@UserName", SqlDbType.NVarChar) { Value = userName };
            object obj = SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sql, new SqlParameter[] { param });
            return obj.ToString();
        }
        #endregion

        public object CheckIsExist(string userName) {
            string sql = "select * from userinfo where Username =@Username or Phone = @Username";
            SqlParameter param = new SqlParameter("@Username", SqlDbType.NVarChar) { Value = userName };

            // Returns the raw scalar: the first column of the first matching row, or null when
            // nothing matches. Callers test it for null.
            object obj = SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sql, new SqlParameter[] { param });
            return obj;
        }

        #region 根据名字查询主键
        /// <summary>
        /// 根据名字查询主键(UserGroupID)
        /// </summary>
        /// <param name="createMan"></param>
        /// <returns></returns>
        public int GetUserDetailedIDByName(string createMan)

        {
            // UserGroupID is the key that CheckAddress joins to UserDetailedInfo.ID.
            string sql = "select UserGroupID from UserInfo where UserName=@UserName";
            SqlParameter param = new SqlParameter("@UserName", SqlDbType.NVarChar) { Value = createMan };
            object obj = SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sql, new SqlParameter[] { param });
            // Yields 0 for an unknown name.
            int UserGroupID = Convert.ToInt32(obj);
            return UserGroupID;

        }
        #endregion

        /// <summary>
        /// 根据姓名选择登录账号
        /// </summary>
        public List<VMUserInfo> SelectUserByName(string UserName)
        {
            string sql = "select * from UserList where UserName=@UserName";
            SqlParameter param = new SqlParameter("@UserName", SqlDbType.NVarChar) { Value = UserName };
            DataSet ds = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, sql, new SqlParameter[] { param });
            // DataTableToList maps the rows of the first result table onto VMUserInfo objects.
            List<VMUserInfo> lis = DataTableToList<VMUserInfo>(ds.Tables[0]);
            return lis;
        }

        #region 检测KeyID合法性
        /// <summary>
        /// 检测KeyID合法性
        /// </summary>

        /// <param name="userName">UserName</param>
        /// <param name="keyID">keyID</param>
        public bool CheckUserKey(string userName, string keyID)
        {
            StringBuilder sb = new StringBuilder();
            // Selecting the constant 1 is only an existence test. The pair must match an enabled
            // row.
            sb.Append("select 1 from UserKey where userName=@userName and keyID=@keyID and [enabled]=1 ");

            SqlParameter[] sps = new SqlParameter[] {
                new SqlParameter("@userName",SqlDbType.NVarChar,50),
                new SqlParameter("@keyID",SqlDbType.VarChar,200),
            };
            // The running index assigns values in declaration order, so any added parameter needs
            // its assignment placed at the same position.
            int i = 0;
            sps[i++].Value = userName;
            sps[i++].Value = keyID;

            var ds = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, sb.ToString(), sps);


            // True only when the query returned a table holding at least one row.
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0;
        }


        /// <summary>
        /// 检测userName存在授权
        /// </summary>

        /// <param name="userName">UserName</param>
        public bool CheckKeyID(string userName)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("select COUNT(*) from UserKey where userName=@userName and [enabled]=1 ");

            SqlParameter[] sps = new SqlParameter[] {
                new SqlParameter("@userName",SqlDbType.NVarChar,50),
            };
            int i = 0;
            sps[i++].Value = userName;

            // COUNT(*) always yields exactly one int row, so the direct cast to int succeeds even
            // when nothing matches; it then gives 0.
            int r = (int)SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sb.ToString(), sps);

            return r > 0;
        }

        /// <summary>
        /// 根据keyID获取用户名
        /// </summary>
        /// <param name="keyID"></param>
        /// <returns></returns>
        public string GetUserName(string keyID)
        {
            StringBuilder sb = new StringBuilder();
            // With top 1 and no ordering, one of the enabled rows is chosen when several share the
            // key.
            sb.Append("select top 1 userName from UserKey where keyID=@keyID and enabled=1 ");

            SqlParameter[] sps = new SqlParameter[] {
                new SqlParameter("@keyID",SqlDbType.VarChar,200),
            };
            int i = 0;
            sps[i++].Value = keyID;

            object v =  SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sb.ToString(), sps);


            // Gives an empty string when no enabled row holds this key.
            return v == null ? "" : v.ToString();
        }

        /// <summary>
        /// 根据keyID获取Mac
        /// </summary>
        /// <param name="keyID"></param>
        /// <returns></returns>
        public string GetMac(string keyID)
        {
            StringBuilder sb = new StringBuilder();
            // Same lookup as GetUserName but returns the Mac column of the enabled row.
            sb.Append("select top 1 Mac from UserKey where keyID=@keyID and enabled=1 ");

            SqlParameter[] sps = new SqlParameter[] {
                new SqlParameter("@keyID",SqlDbType.VarChar,200),
            };
            int i = 0;
            sps[i++].Value = keyID;

            object v = SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sb.ToString(), sps);


            return v == null ? "" : v.ToString();
        }



        #endregion

        #region 修改登陆密码
        /// <summary>
        /// 修改登陆密码
        /// </summary>
        /// <param name="userid">用户Id</param>
        /// <param name="passWord">原密码</param>
        /// <param name="passWordto">新密码</param>
        /// <returns></returns>
        public bool ChangePassword(int userid, string passWord, string passWordto)
        {
            string passWordMd5 = GetMd5(32, passWord);//原始密码
            string passWordtoMd5 = GetMd5(32, passWordto);//转换密码
            // The old hash is part of the WHERE clause, so checking the current password and
            // storing the new one happen in one statement. A wrong old password changes 0 rows and
            // the method returns false.
            string sql = "update UserInfo set [PassWord] = @passWordtos where ID = @ID and [PassWord] = @passWords";
            SqlParameter[] param = new SqlParameter[] { 
                new SqlParameter("@passWordtos",SqlDbType.NVarChar){Value=passWordtoMd5},
                new SqlParameter("@ID",SqlDbType.Int){Value=userid},
                new SqlParameter("@passWords",SqlDbType.NVarChar){Value=passWordMd5}
            };
            int numResult = SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, sql, param);
            return numResult > 0;
        }
        #endregion

        #region 重置密码
        public bool updatepassword(int id)
        {
            string passWord = "123456"; //默认密码
            string passWordMd5 = GetMd5(32, passWord);//原始密码
            // Unlike ChangePassword, no current-password check is made. The row simply gets the
            // hash of the fixed default, and the result is false only when no row has the ID.
            string sql = "update UserInfo set [PassWord] = @passWords where ID = @ID";
            SqlParameter[] param = new SqlParameter[] { 
                new SqlParameter("@ID",SqlDbType.Int){Value=id},
                new SqlParameter("@passWords",SqlDbType.NVarChar){Value=passWordMd5}
            };
            int numResult = SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, sql, param);
            return numResult > 0;
        }
        #endregion

        #region 获取用户列表
        /// <summary>
        /// 获取用户列表
        /// </summary>
        /// <param name="sqlWhere"></param>
        /// <param name="param"></param>
        /// <param name="page"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public List<VMUserInfo> GetUserList(string sqlWhere, SqlParameter[] param, int page, int pageSize)
        {
            // Delegates paging to the inherited GetData: rows from GetUserList, all columns,
            // filtered by sqlWhere, newest ID first. The param array must supply every placeholder
            // used in sqlWhere.
            DataTable dtBody = GetData("ID desc", "*", "GetUserList", sqlWhere, page, pageSize, param);
            return DataTableToList<VMUserInfo>(dtBody);
        }

        public object GetUserListCount(string sqlWhere, SqlParameter[] param)
        {
            // Uses the same source as GetUserList, so passing the same sqlWhere and param keeps
            // the total consistent with the pages.
            return GetDataCount("GetUserList", sqlWhere, param);
        }
        #endregion

        #region 五天拦截器中，替换掉用户之间的Key与Mac
        /// <summary>
        /// 替换Key与Mac
        /// </summary>
        public bool UpdateMac(string Mac, string KeyID, string UserName, string loginip)
        {
            // The new Mac, the key, the account name and the login IP all go to proc_UpdateMac in
            // one call. The result is true when it reports at least one affected row.
            SqlParameter[] param ={
                                      new SqlParameter("@Mac",SqlDbType.NVarChar){ Value=Mac},
                                      new SqlParameter("@KeyID",SqlDbType.NVarChar){ Value=KeyID},
                                      new SqlParameter("@UserName",SqlDbType.NVarChar){ Value=UserName},
                                      new SqlParameter("@LoginIP",SqlDbType.NVarChar){ Value=loginip}
                                  };
            int num = SqlHelper.ExecuteNonQuery(connectionString, CommandType.StoredProcedure, "proc_UpdateMac", param);
            return num > 0;
        }
        /// <summary>
        /// 获取Key
        /// </summary>
        public string GetKeyID(string mac_src)
        {
            // The single column returned is KeyID, labelled Mac. Unlike GetMac and GetUserName,
            // there is no enabled filter here.
            string sql = "select top 1 KeyID Mac from dbo.UserKey where Mac =@Mac";
            SqlParameter param = new SqlParameter("@Mac", SqlDbType.NVarChar) { Value = mac_src };
            object obj = SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sql, new SqlParameter[] { param });
            // An unknown Mac gives an empty string.
            return obj == null ? "" : obj.ToString();
        }
        #endregion

        #region 获取登录执行记录
        public List<LoginNote> GetLoginNoteList(string sqlWhere, SqlParameter[] param, int page, int pageSize)
        {
            // The same paging pattern as GetUserList, over LoginNote with the latest LoginTime
            // first.
            DataTable dtBody = GetData("LoginTime desc", "*", "LoginNote", sqlWhere, page, pageSize, param);
            return DataTableToList<LoginNote>(dtBody);
        }
        public object GetLoginNoteListUdIDCount(string sqlWhere, SqlParameter[] param)
        {
            // Pass the same filter and parameters as the list call so that the count matches.
            return GetDataCount("LoginNote", sqlWhere, param);
        }
        #endregion
        #region 判断该手机是否是门管理员
        public bool JudgeStore(string phone)
        {

            StringBuilder sb = new StringBuilder();

            // Counts enabled (DisPlay=1) store-detail rows whose ContacLandline equals the phone.
            // Any count above 0 means true.
            sb.Append("select COUNT(*) from UserDetailedInfo where ContacLandline=@ContacLandline and DisPlay=1 ");
            SqlParameter[] sps ={ 
                              new SqlParameter("@ContacLandline",SqlDbType.NVarChar){Value=phone},
            };
            int i = (int)SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sb.ToString(), sps);
            return i > 0;

        }

        #endregion

        #region 根据手机获取门管理员UserName不等于StoreHead
        public UserDetailedInfo GetStorephone(string phone)
        {
            // Filters on ContacLandline, not ContactMobile, and has no DisPlay condition, unlike
            // JudgeStore.
            string sql = "select ID,UserNumber,StoreName,ContactMobile,StoreAddress,StoreHead,StoreFax"
 + ",SetupTime,StoreTrademark,StoreIntroduce,FounderID,DisPlay from UserDetailedInfo where ContacLandline=@ContacLandline ";
            SqlParameter parameter = new SqlParameter("@ContacLandline", SqlDbType.NVarChar) { Value = phone };
            DataSet ds = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, sql, new SqlParameter[] { parameter });
            // An empty object is returned when no row matches. When several match, the last one's
            // values are kept.
            UserDetailedInfo user = new UserDetailedInfo();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                user.ID = Convert.ToInt32(dr["ID"]);
                user.UserNumber = Convert.ToString(dr["UserNumber"]);
                user.StoreName = Convert.ToString(dr["StoreName"]);
                user.ContactMobile = Convert.ToString(dr["ContactMobile"]);
                user.StoreAddress = Convert.ToString(dr["StoreAddress"]);
                user.StoreHead = Convert.ToString(dr["StoreHead"]);
                // Only the formatted setup date is kept, as yyyy-MM-dd. A NULL SetupTime makes
                // Convert.ToDateTime throw.
                user.SetupTime1 = Convert.ToDateTime(dr["SetupTime"]).ToString("yyyy-MM-dd");
                user.StoreTrademark = Convert.ToString(dr["StoreTrademark"]);
                user.StoreIntroduce = Convert.ToString(dr["StoreIntroduce"]);
            }
            return user;
        }

        #endregion

        #region 门界面账号中插入密码
        /// <summary>
        ///门界面账号中插入密码
        /// </summary>
        public bool InsertUDPhone(string phone, string Username, string PassWord, string StoreHead)
        {
            //先根据手机号查询出Id
            int UdID=0;
            // Finds the store-detail row linked to this phone. Its ID becomes the new account's
            // UserGroupID.
            string sql = "select ID from UserDetailedInfo where ContacLandline=@ContacLandline";
            SqlParameter phoneParam = new SqlParameter("@ContacLandline", SqlDbType.NVarChar) { Value = phone };
            object obj = SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sql, new SqlParameter[] { phoneParam });
            // When no store row matches, UdID stays 0 and the account is still inserted with group
            // 0.
            if (obj != null)
            {
                UdID = Convert.ToInt32(obj);
            }
            //把密码进行Md5加密再存储
            string passWord = GetMd5(32, PassWord);
            //存储到UserInfo
            string sql1 = "Insert into UserInfo (UserGroupID,UserName,[PassWord],RealName,Phone,LoginTime,CreationTime,dtBirthday,RoleId,Dispay) values"
                 + "(@UserGroupID,@UserName,@PassWord,@RealName,@Phone,null,GETDATE(),GETDATE(),2,1)";
            // The inserted row gets RoleId 2, Dispay 1 (so CheckLogin accepts it), a null
            // LoginTime, and the current database date as both creation time and birthday.
            SqlParameter[] sqls ={  new SqlParameter("@UserGroupID",SqlDbType.NVarChar){Value=UdID},
                                     new SqlParameter("@UserName",SqlDbType.NVarChar){Value=Username},
                                     new SqlParameter("@PassWord",SqlDbType.NVarChar){Value=passWord},
                                     new SqlParameter("@RealName",SqlDbType.NVarChar){Value=StoreHead},
                                     new SqlParameter("@Phone",SqlDbType.NVarChar){Value=phone},
                                 };
            int num = SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, sql1,sqls);
            return num > 0;
        }
        #endregion

        #region 存储新的登录账号
        /// <summary>
        /// 存储新的登录账号
        /// </summary>
        public bool NewLoginName(string Username, string PassWord, string StoreHead, string Phone, int RoleId, int UdID)
        {
            string passWord = GetMd5(32, PassWord);
            // New accounts get Dispay 2, so CheckLogin, which requires Dispay=1, rejects them
            // until that value changes. UdID is stored as UserGroupID.
            string sql = @"INSERT INTO UserInfo (UserGroupID,UserName,PassWord,RealName,Phone,CreationTime,RoleId,Dispay)VALUES(@UserGroupID,@UserName,@PassWord,@StoreHead,@Phone,getdate(),@RoleId,2)";
            SqlParameter[] parameter ={ new SqlParameter("@UserName",SqlDbType.NVarChar){Value=Username},
                                         new SqlParameter("@PassWord",SqlDbType.NVarChar){Value=passWord},
                                         new SqlParameter("@StoreHead",SqlDbType.NVarChar){Value=StoreHead},
                                         new SqlParameter("@Phone",SqlDbType.NVarChar){Value=Phone},
                                         new SqlParameter("@RoleId",SqlDbType.Int){Value=RoleId},
                                          new SqlParameter("@UserGroupID",SqlDbType.Int){Value=UdID}
                                      };
            int num = SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, sql, parameter);
            return num > 0;
        }
        #endregion

        #region 查询用户原本密码，用于判断是否是第一次修改
        public string GetUserPassword(int userid) {
            string sql = "select PassWord from UserInfo where id=" + userid;
            // Returns the stored hash as text. With no row, ExecuteScalar gives null and ToString
            // throws NullReferenceException.
            string password = SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sql).ToString();
            return password;
        }
        #endregion
        #region 获取创建者的身份
        /// <summary>
        /// 获取创建者的身份
        /// </summary>
        public int GetUserIdentity(string createMan) {
            string sql = "select UserIdentity from userinfo where UserName=@UserName";
            SqlParameter param = new SqlParameter("@UserName", SqlDbType.NVarChar) { Value = createMan };
            object obj = SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sql, new SqlParameter[] { param });
            // Yields 0 when no account has this name.
            int UserIdentity = Convert.ToInt32(obj);
            return UserIdentity;
        }
        #endregion

        #region 验证门管理员的经营范围是否合法
        /// <summary>
        /// 验证门管理员的经营范围是否合法
        /// </summary>
        public bool CheckAddress(string userName)
        {
            // Follows UserInfo.UserGroupID to its UserDetailedInfo row to read the store's
            // address.
            string sql = "select StoreAddress from UserDetailedInfo inner join UserInfo on UserDetailedInfo.ID=UserInfo.UserGroupID where UserName=@UserName";
            SqlParameter[] parameter = new SqlParameter[1]{
                new SqlParameter("@UserName",SqlDbType.NVarChar){Value=userName}
            };
            // Starting at 1 makes the method return true when the account has no linked address.
            // Convert.ToString turns a null scalar into "", so the check below is skipped.
            int num = 1;
            string storeaddress = Convert.ToString(SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sql, parameter));
            if (storeaddress != "")
            {
                // The address must hold at least one comma. For example, "ProvinceX,CityY" gives
                // address[0] ProvinceX and address[1] CityY. Without a comma, address[1] throws
                // IndexOutOfRangeException.
                string[] address = storeaddress.Split(',');
                // Queries the TisInfo table in the Tissue database on the same server. It counts
                // enabled rows whose Address equals either part.
                string sql2 = "select count(1) from [Tissue].[dbo].TisInfo where (Address=@province or Address=@city) and display=1";
                SqlParameter[] para = new SqlParameter[2]{
                    new SqlParameter("@province",SqlDbType.NVarChar){Value=address[0]},
                    new SqlParameter("@city",SqlDbType.NVarChar){Value=address[1]}
                };
                // The scope is valid when at least one such row exists.
                num = Convert.ToInt32(SqlHelper.ExecuteScalar(connectionString, CommandType.Text, sql2, para));
            }


            return num > 0;
        }
        #endregion

        #region 验证账号是否有保存进机的权限
        /// <summary>
        /// 验证账号是否有保存进机的权限
        /// </summary>
        public int GetTisRoleIdByName(string sqlwhere, SqlParameter[] param)
        {
            
            // Passes the column, the table in the Tissue database and the caller's filter to the
            // inherited GetObj. The param array must cover the filter's placeholders.
            object obj = GetObj("intRoleId", "[Tissue].[dbo].[TisRoleMassage]", sqlwhere.ToString(), param);

            // A null result, meaning no matching row, becomes 0.
            int TisRoleId = Convert.ToInt32(obj);

            return TisRoleId;
        }

        #endregion
    }
}
