// 示例：先启动 SQL Server 替身 (dotnet run --project stubs/SqlServer -- 14330 src/Schema.sql)，再运行本程序
using System;
using System.Data.SqlClient;
using PelsaNo;
using TaldariaPet.Models;

// The HHmmss suffix, e.g. demo143005 at 14:30:05, gives each run a new login name, and the phone
// gets the longer HHmmssff suffix.
UserInfoDAO dao = new UserInfoDAO();
string name = "demo" + DateTime.Now.ToString("HHmmss");

bool created = dao.InsertUser(new VMUserInfo
{
    UserName = name, PassWord = "secret", StoreHead = "张三", Phone = "138" + DateTime.Now.ToString("HHmmssff"),
    StoreName = "示例门店", StoreAddress = "广东,深圳", StoreTrademark = "logo.png", StoreIntroduce = "示例",
    dtBirthday = new DateTime(1990, 1, 1), RoleId = 2, Dispay = 1, KeyID = "key-" + name, Type = 1
});
Console.WriteLine("InsertUser: " + created);
Console.WriteLine("CheckLogin (right password): " + dao.CheckLogin(new VMUserLogin { UserName = name, PassWord = "secret" }));
Console.WriteLine("CheckLogin (wrong password): " + dao.CheckLogin(new VMUserLogin { UserName = name, PassWord = "wrong" }));

// One parameter array serves both the page query (page 1, 10 rows) and the count, so both filter
// on the same Dispay value.
SqlParameter[] param = { new SqlParameter("@Dispay", 1) };
foreach (VMUserInfo user in dao.GetUserList(" and Dispay=@Dispay", param, 1, 10))
{
    Console.WriteLine("  " + user.ID + " " + user.UserName + " " + user.StoreName);
}
Console.WriteLine("GetUserListCount: " + dao.GetUserListCount(" and Dispay=@Dispay", param));

// ChangePassword takes the user's ID, which is read back by name here, plus the current and the
// new password.
Console.WriteLine("ChangePassword: " + dao.ChangePassword(dao.GetUserIdByName(name), "secret", "secret2"));
