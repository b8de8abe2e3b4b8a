/*
 * Exercises the user, store, key, login-record, CommonDAO and DBHelper calls against the database
 * reached through the StandIn fixture, one scenario per test. Every test creates its own users
 * through NewUser with a name and phone used nowhere else, because the tests share one fixture and
 * nothing here removes rows. Where a test counts rows by a LIKE pattern, it alone uses that phone
 * prefix: 139 for paging and 137 for CommonDAO. That way the users of other tests cannot change
 * its counts.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using TaldariaPet.Models;
using Xunit;

namespace PelsaNo.Tests
{
    /// <summary>
    /// IClassFixture makes xUnit build one StandIn for the whole class, and by default tests of one
    /// class do not run in parallel.
    /// </summary>
    public class DataJobTests : IClassFixture<StandIn>
    {
        readonly UserInfoDAO dao = new UserInfoDAO();

        /// <summary>
        /// 通过 InsertUser 新建用户及其门店
        /// </summary>
        VMUserInfo NewUser(string name, string phone)
        {
            // Password and KeyID are derived from the name, e.g. NewUser("key1", ...) gets pw-key1
            // and key-key1, so tests can log in or look up keys without keeping the object.
            VMUserInfo user = new VMUserInfo
            {
                UserName = name, PassWord = "pw-" + name, StoreHead = "负责人" + name, Phone = phone,
                StoreName = "门店" + name, StoreAddress = "广东,深圳", StoreTrademark = "logo.png", StoreIntroduce = "介绍",
                dtBirthday = new DateTime(1990, 5, 6), RoleId = 2, Dispay = 1, KeyID = "key-" + name, Type = 1
            };
            Assert.True(dao.InsertUser(user));
            // InsertUser returns only a bool, so the ID is looked up by name and stored on the
            // object for later GetUserId, UpdateUser and DeleteUser calls.
            user.ID = dao.GetUserIdByName(name);
            return user;
        }

        [Fact]
        public void LoginChecksNameOrPhoneWithPasswordAndStampsTheTime()
        {
            NewUser("login1", "13800000001");

            // Login accepts either the login name or the phone, each with the plain password, and
            // UpdateLoginTime is keyed by the phone here.
            Assert.True(dao.CheckLogin(new VMUserLogin { UserName = "login1", PassWord = "pw-login1" }));
            Assert.True(dao.CheckLogin(new VMUserLogin { UserName = "13800000001", PassWord = "pw-login1" }));
            Assert.False(dao.CheckLogin(new VMUserLogin { UserName = "login1", PassWord = "wrong" }));
            Assert.True(dao.UpdateLoginTime("13800000001"));
        }

        [Fact]
        public void InsertUserCreatesTheUserItsStoreAndItsKey()
        {
            VMUserInfo user = NewUser("create1", "13800000002");

            Assert.True(user.ID > 0);
            // One insert is expected to create the user, a store found through the user's name,
            // and a key pairing the name with its KeyID, and the store is also reachable by phone.
            Assert.True(dao.GetUserDetailedIDByName("create1") > 0);
            Assert.True(dao.CheckUserKey("create1", "key-create1"));
            Assert.Equal("门店create1", dao.GetStorephone("13800000002").StoreName);
        }

        [Fact]
        public void GetUserIdReadsTheDetailWithRoleNameAndKey()
        {
            // Role 2 is given a name so that GetUserId can fill chvRoleName, since NewUser always
            // uses RoleId 2.
            StandIn.Sql("insert into RoleInfo (ID, chvRoleName) values (@ID, @Name)",
                new SqlParameter("@ID", 2), new SqlParameter("@Name", "门店管理员"));
            VMUserInfo user = NewUser("detail1", "13800000003");

            VMUserInfo read = dao.GetUserId(user.ID);

            Assert.Equal(user.ID, read.ID);
            // UName, RealName and Phone are expected to carry the login name, the store head and
            // the phone given at insert.
            Assert.Equal("detail1", read.UName);
            Assert.Equal("负责人detail1", read.RealName);
            Assert.Equal("13800000003", read.Phone);
            Assert.Equal("key-detail1", read.KeyID);
            Assert.Equal("门店管理员", read.chvRoleName);
            // dtBirthday1 is the birthday as text, e.g. 1990-05-06 for the NewUser date.
            Assert.Equal("1990-05-06", read.dtBirthday1);
            Assert.Equal(2, read.RoleId);
            // The stored password is the 32-character MD5 form of the plain one, not the plain
            // text.
            Assert.Equal(dao.GetMd5(32, "pw-detail1"), read.PassWord);
        }

        [Fact]
        public void UpdateUserChangesTheUserAndItsKey()
        {
            VMUserInfo user = NewUser("update1", "13800000004");
            user.UserName = "update2";
            user.RealName = "新名字";
            user.KeyID = "key-update2";

            Assert.True(dao.UpdateUser(user));
            VMUserInfo read = dao.GetUserId(user.ID);
            Assert.Equal("update2", read.UserName);
            Assert.Equal("新名字", read.RealName);
            Assert.Equal("key-update2", read.KeyID);
        }

        [Fact]
        public void DeleteUserRemovesIt()
        {
            VMUserInfo user = NewUser("delete1", "13800000005");

            // A second delete of the same ID must return false, so the result tells whether a row
            // went away, and CheckIsExist gives null once the user is gone.
            Assert.True(dao.DeleteUser(user.ID));
            Assert.Null(dao.CheckIsExist("delete1"));
            Assert.False(dao.DeleteUser(user.ID));
        }

        [Fact]
        public void LookupsByNameOrPhone()
        {
            VMUserInfo user = NewUser("lookup1", "13800000006");

            // GetRealNameByName, GetLoginName and CheckIsExist accept a phone in place of the
            // name. An unknown name gives ID 0 rather than an error.
            Assert.Equal(2, dao.GetRoleIdByName("lookup1"));
            Assert.Equal("负责人lookup1", dao.GetRealNameByName("13800000006"));
            Assert.Equal("lookup1", dao.GetLoginName("13800000006"));
            // CheckIsExist returns an object, so it is converted before being compared with the
            // int ID.
            Assert.Equal(user.ID, Convert.ToInt32(dao.CheckIsExist("13800000006")));
            Assert.Equal(0, dao.GetUserIdentity("lookup1"));
            Assert.Equal(0, dao.GetUserIdByName("nobody"));
            VMUserInfo listed = Assert.Single(dao.SelectUserByName("lookup1"));
            Assert.Equal(user.ID, listed.ID);
            Assert.Equal("13800000006", listed.Phone);
            Assert.Equal(new DateTime(1990, 5, 6), listed.dtBirthday);
        }

        [Fact]
        public void PasswordsChangeOnlyWithTheOldOneAndResetToTheDefault()
        {
            VMUserInfo user = NewUser("password1", "13800000007");

            // The wrong old password is refused without changing anything, which is why the next
            // change with the real one still succeeds.
            Assert.False(dao.ChangePassword(user.ID, "wrong", "new-pw"));
            Assert.True(dao.ChangePassword(user.ID, "pw-password1", "new-pw"));
            Assert.Equal(dao.GetMd5(32, "new-pw"), dao.GetUserPassword(user.ID));
            // updatepassword resets the stored value to the MD5 form of 123456.
            Assert.True(dao.updatepassword(user.ID));
            Assert.Equal(dao.GetMd5(32, "123456"), dao.GetUserPassword(user.ID));
        }

        [Fact]
        public void UserListPagesByIdDescendingAndCountsWithTheSameParameters()
        {
            int first = NewUser("page1", "13900000001").ID;
            int second = NewUser("page2", "13900000002").ID;
            int third = NewUser("page3", "13900000003").ID;
            // Only this test's three users have phones starting with 139, so exactly they match.
            SqlParameter[] param = { new SqlParameter("@Phone", "139%") };

            var page1 = dao.GetUserList(" and Phone like @Phone", param, 1, 2);
            var page2 = dao.GetUserList(" and Phone like @Phone", param, 2, 2);

            // Pages count from 1 with the highest ID first. With 3 matches and size 2, page 1
            // holds third and second and page 2 holds only first.
            Assert.Equal(new[] { third, second }, page1.ConvertAll(u => u.ID));
            Assert.Equal("门店page3", page1[0].StoreName);
            Assert.Equal(first, Assert.Single(page2).ID);
            // The count reuses the same param array after two list calls, so those calls must
            // leave the parameters free for another command.
            Assert.Equal(3, dao.GetUserListCount(" and Phone like @Phone", param));
        }

        [Fact]
        public void KeyChecksAnswerOnlyForEnabledKeys()
        {
            NewUser("key1", "13800000008");
            // key2 gets a key row with enabled set to 0 and no user, to show that disabled keys
            // are ignored.
            StandIn.Sql("insert into UserKey (UserName, KeyID, Mac, [enabled]) values (@UserName, @KeyID, @Mac, 0)",
                new SqlParameter("@UserName", "key2"), new SqlParameter("@KeyID", "key-key2"), new SqlParameter("@Mac", "mac-key2"));

            Assert.True(dao.CheckUserKey("key1", "key-key1"));
            Assert.True(dao.CheckKeyID("key1"));
            Assert.Equal("key1", dao.GetUserName("key-key1"));
            // Unknown or disabled keys give an empty string, not null.
            Assert.Equal("", dao.GetUserName("unknown"));
            Assert.False(dao.CheckUserKey("key2", "key-key2"));
            Assert.False(dao.CheckKeyID("key2"));
            Assert.Equal("", dao.GetMac("key-key2"));
        }

        [Fact]
        public void UpdateMacMovesTheKeyAndRecordsTheLogin()
        {
            NewUser("mac1", "13800000009");

            // UpdateMac binds the MAC to the key, after which the key and MAC can be found from
            // each other. The next test relies on it also recording a login note with the IP.
            Assert.True(dao.UpdateMac("AA-BB-CC", "key-mac1", "mac1", "127.0.0.1"));
            Assert.Equal("AA-BB-CC", dao.GetMac("key-mac1"));
            Assert.Equal("key-mac1", dao.GetKeyID("AA-BB-CC"));
            Assert.Equal("", dao.GetKeyID("no-such-mac"));
        }

        [Fact]
        public void LoginNotesPageAndCountByStore()
        {
            NewUser("note1", "13800000010");
            int store = dao.GetUserDetailedIDByName("note1");
            dao.UpdateMac("M1", "key-note1", "note1", "10.0.0.1");
            dao.UpdateMac("M2", "key-note1", "note1", "10.0.0.2");
            SqlParameter[] param = { new SqlParameter("@UdID", store) };

            var notes = dao.GetLoginNoteList(" and UdID=@UdID", param, 1, 10);

            // Two UpdateMac calls for the same store must leave exactly two notes under its UdID,
            // each with a login time within five minutes of now.
            Assert.Equal(2, notes.Count);
            Assert.All(notes, note => Assert.Equal("note1", note.UserName));
            Assert.Equal(store, notes[0].UdID);
            Assert.True(notes[0].LoginTime > DateTime.Now.AddMinutes(-5));
            Assert.Equal(2, dao.GetLoginNoteListUdIDCount(" and UdID=@UdID", param));
        }

        [Fact]
        public void StoreManagerByPhoneGetsLogins()
        {
            NewUser("store1", "13800000011");
            int store = dao.GetUserDetailedIDByName("store1");

            // JudgeStore finds a store by its contact phone. InsertUDPhone then adds a login to
            // that store, and NewLoginName adds one with its own role, phone and real name to the
            // given store ID.
            Assert.True(dao.JudgeStore("13800000011"));
            Assert.False(dao.JudgeStore("10000000000"));
            Assert.Equal("负责人store1", dao.GetStorephone("13800000011").StoreHead);
            Assert.True(dao.InsertUDPhone("13800000011", "store2", "pw2", "店长"));
            Assert.True(dao.CheckLogin(new VMUserLogin { UserName = "store2", PassWord = "pw2" }));
            Assert.Equal(store, dao.GetUserDetailedIDByName("store2"));
            Assert.True(dao.NewLoginName("store3", "pw3", "店员", "13800000012", 3, store));
            Assert.Equal(3, dao.GetRoleIdByName("store3"));
            Assert.Equal(store, dao.GetUserDetailedIDByName("store3"));
            Assert.Equal("店员", dao.GetUserId(dao.GetUserIdByName("store3")).RealName);
        }

        [Fact]
        public void CheckAddressMatchesTheStoreAreaAgainstTheAreaList()
        {
            NewUser("area1", "13800000013");
            // The area list lives in the Tissue database. An entry with display 0 does not count,
            // so the store's area only matches after a displayed entry is added.
            StandIn.Sql("insert into [Tissue].[dbo].TisInfo (Address, display) values (@Address, 0)", new SqlParameter("@Address", "广东"));
            Assert.False(dao.CheckAddress("area1"));

            StandIn.Sql("insert into [Tissue].[dbo].TisInfo (Address, display) values (@Address, 1)", new SqlParameter("@Address", "深圳"));

            Assert.True(dao.CheckAddress("area1"));
        }

        [Fact]
        public void GetTisRoleIdByNameReadsTheAccountRole()
        {
            StandIn.Sql("insert into [Tissue].[dbo].TisRoleMassage (UserName, intRoleId) values (@UserName, 4)", new SqlParameter("@UserName", "tis1"));

            // The caller supplies the where fragment and its parameters, and the role comes from
            // the Tissue account table.
            Assert.Equal(4, dao.GetTisRoleIdByName(" and UserName=@UserName", new[] { new SqlParameter("@UserName", "tis1") }));
        }

        [Fact]
        public void CommonDaoQueriesAnyTableOrView()
        {
            int id = NewUser("common1", "13700000001").ID;
            NewUser("common2", "13700000002");
            CommonDAO users = new CommonDAO("UserInfo");
            // param() builds a new array for each call, so no SqlParameter is ever passed to two
            // calls.
            Func<SqlParameter[]> param = () => new[] { new SqlParameter("@Phone", "137%") };
            const string where = " and Phone like @Phone";

            // Without an order argument page 1 of size 1 gives common1 and page 2 gives common2,
            // while the ID desc order puts common2 first. The rownum clauses cap or pick rows,
            // e.g. rownum = 2 gives one row.
            Assert.Equal("common1", users.GetData("UserName", where, 1, 1, param()).Rows[0]["UserName"]);
            Assert.Equal(2, users.GetData("UserName", where, " and rownum <= 5", param()).Rows.Count);
            Assert.Equal("common2", users.GetData("UserName", "UserList", where, 2, 1, param()).Rows[0]["UserName"]);
            Assert.Equal(2, users.GetData("UserName", "UserList", where, " and rownum <= 5", param()).Rows.Count);
            Assert.Equal("common2", users.GetData("ID desc", "UserName", "UserList", where, 1, 1, param()).Rows[0]["UserName"]);
            Assert.Equal(1, users.GetData("ID desc", "UserName", "UserList", where, " and rownum = 2", param()).Rows.Count);
            Assert.Equal(2, users.GetDataCount(where, param()));
            Assert.Equal(2, users.GetDataCount("UserList", where, param()));
            // GetObj returns an object and Assert.Equal compares it as an object, so the ID must
            // come back as a boxed int, since a boxed long would not be equal.
            Assert.Equal(id, users.GetObj("ID", "UserInfo", " and UserName=@Name", new[] { new SqlParameter("@Name", "common1") }));
            Assert.Equal(2, users.GetDataset("UserName", "UserList", where, param()).Rows.Count);
        }

        [Fact]
        public void DBHelperRunsRawSqlAndRollsBackAFailingList()
        {
            // The list form runs its statements as one unit and returns true when all succeed.
            Assert.Equal(1, DBHelper.ExecuteNonQuery("insert into RoleInfo (ID, chvRoleName) values (90, 'a')"));
            Assert.True(DBHelper.ExecuteNonQuery(new List<string> { "insert into RoleInfo (ID, chvRoleName) values (91, 'b')", "update RoleInfo set chvRoleName = 'c' where ID = 91" }));
            Assert.Equal("c", DBHelper.ExecuteScalar("select chvRoleName from RoleInfo where ID = 91"));

            // The second statement fails, so SqlException is thrown and the count below must find
            // that row 92 from the first insert is gone.
            Assert.Throws<SqlException>(() => DBHelper.ExecuteNonQuery(new List<string> { "insert into RoleInfo (ID, chvRoleName) values (92, 'd')", "insert into NoSuchTable values (1)" }));
            Assert.Equal(0, DBHelper.ExecuteScalar("select count(*) from RoleInfo where ID = 92"));

            using (SqlDataReader reader = DBHelper.ExecuteReader("select ID from RoleInfo where ID >= 90 order by ID"))
            {
                Assert.True(reader.Read());
                Assert.Equal(90, reader.GetInt32(0));
            }
            // Close is called once the reader is disposed, and Execute then sees exactly rows 90
            // and 91.
            DBHelper.Close();
            Assert.Equal(2, DBHelper.Execute("select * from RoleInfo where ID >= 90").Tables[0].Rows.Count);
            // 几个线程同时调用
            Exception error = null;
            List<System.Threading.Thread> callers = new List<System.Threading.Thread>();
            // Four threads each make 100 calls at once. An assertion failing inside a thread would
            // not fail the test by itself, so the last exception is kept in error and checked
            // after every Join.
            for (int t = 0; t < 4; t++)
                callers.Add(new System.Threading.Thread(() =>
                {
                    try { for (int k = 0; k < 100; k++) Assert.Equal(90, DBHelper.ExecuteScalar("select min(ID) from RoleInfo where ID >= 90")); }
                    catch (Exception e) { error = e; }
                }));
            callers.ForEach(caller => caller.Start());
            callers.ForEach(caller => caller.Join());
            Assert.Null(error);
        }
    }
}
