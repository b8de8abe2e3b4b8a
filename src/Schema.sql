-- 用户、门店、Key 与登录记录的数据库结构(SQL Server)
CREATE TABLE RoleInfo (
    ID int PRIMARY KEY,
    chvRoleName nvarchar(50)
);
CREATE TABLE UserDetailedInfo (
    ID int IDENTITY(1,1) PRIMARY KEY,
    UserNumber nvarchar(50),
    StoreName nvarchar(100),
    ContactMobile nvarchar(50),
    ContacLandline nvarchar(50),
    StoreAddress nvarchar(200),
    StoreHead nvarchar(50),
    StoreFax nvarchar(50),
    SetupTime datetime,
    StoreTrademark nvarchar(200),
    StoreIntroduce nvarchar(500),
    FounderID int DEFAULT 0,
    DisPlay int
);
CREATE TABLE UserInfo (
    ID int IDENTITY(1,1) PRIMARY KEY,
    UserGroupID int DEFAULT 0,
    UserName nvarchar(50),
    [PassWord] nvarchar(50),
    RealName nvarchar(50),
    Phone nvarchar(50),
    LoginTime datetime,
    CreationTime datetime,
    dtBirthday datetime DEFAULT GETDATE(),
    RoleId int DEFAULT 0,
    FounderID int DEFAULT 0,
    UserIdentity int DEFAULT 0,
    Dispay int,
    Type int
);
CREATE TABLE UserKey (
    ID int IDENTITY(1,1) PRIMARY KEY,
    UserName nvarchar(50),
    KeyID varchar(200),
    Mac nvarchar(50),
    [enabled] bit
);
CREATE TABLE LoginNote (
    ID int IDENTITY(1,1) PRIMARY KEY,
    UdID int,
    UserName nvarchar(50),
    LoginIP nvarchar(50),
    LoginTime datetime
);
GO
CREATE VIEW GetUserDetail AS
SELECT u.ID, u.UserName, u.[PassWord], u.RealName, u.Phone, u.dtBirthday, u.RoleId, u.FounderID, r.chvRoleName, k.KeyID
FROM UserInfo u
LEFT JOIN RoleInfo r ON r.ID = u.RoleId
LEFT JOIN UserKey k ON k.UserName = u.UserName;
GO
CREATE VIEW GetUserList AS
SELECT u.ID, u.UserName, u.RealName, u.Phone, u.dtBirthday, u.RoleId, r.chvRoleName, u.FounderID, u.Dispay, u.Type, k.KeyID,
    d.StoreName, d.StoreAddress, d.StoreHead, d.StoreTrademark, d.StoreIntroduce
FROM UserInfo u
LEFT JOIN RoleInfo r ON r.ID = u.RoleId
LEFT JOIN UserKey k ON k.UserName = u.UserName
LEFT JOIN UserDetailedInfo d ON d.ID = u.UserGroupID;
GO
CREATE VIEW UserList AS
SELECT ID, UserGroupID, UserName, RealName, Phone, dtBirthday, RoleId, FounderID, Dispay, Type
FROM UserInfo;
GO
CREATE PROCEDURE proc_Create_UserDEtailedInfo
    @UserName nvarchar(50), @PassWord nvarchar(50), @RealName nvarchar(50), @Phone nvarchar(50),
    @StoreName nvarchar(100), @StoreAddress nvarchar(200), @CreationTime datetime, @Photo nvarchar(200),
    @StoreIntroduce nvarchar(500), @dtBirthday datetime, @RoleId int, @FounderID int, @Dispay int,
    @KeyID nvarchar(200), @Type int
AS
BEGIN
    INSERT INTO UserDetailedInfo (StoreName, ContacLandline, StoreAddress, StoreHead, SetupTime, StoreTrademark, StoreIntroduce, FounderID, DisPlay)
    VALUES (@StoreName, @Phone, @StoreAddress, @RealName, @CreationTime, @Photo, @StoreIntroduce, @FounderID, 1);
    INSERT INTO UserInfo (UserGroupID, UserName, [PassWord], RealName, Phone, CreationTime, dtBirthday, RoleId, FounderID, Dispay, Type)
    VALUES (SCOPE_IDENTITY(), @UserName, @PassWord, @RealName, @Phone, @CreationTime, @dtBirthday, @RoleId, @FounderID, @Dispay, @Type);
    INSERT INTO UserKey (UserName, KeyID, [enabled]) VALUES (@UserName, @KeyID, 1);
END
GO
CREATE PROCEDURE proc_Update_UserAndUserDEtailedInfo
    @ID int, @UserName nvarchar(50), @RealName nvarchar(50), @Phone nvarchar(50), @dtBirthday datetime,
    @RoleId int, @FounderID int, @Dispay int, @KeyID nvarchar(200)
AS
BEGIN
    UPDATE UserKey SET UserName = @UserName, KeyID = @KeyID WHERE UserName = (SELECT UserName FROM UserInfo WHERE ID = @ID);
    UPDATE UserInfo SET UserName = @UserName, RealName = @RealName, Phone = @Phone, dtBirthday = @dtBirthday,
        RoleId = @RoleId, FounderID = @FounderID, Dispay = @Dispay WHERE ID = @ID;
END
GO
CREATE PROCEDURE proc_UpdateMac
    @Mac nvarchar(50), @KeyID nvarchar(200), @UserName nvarchar(50), @LoginIP nvarchar(50)
AS
BEGIN
    UPDATE UserKey SET Mac = @Mac WHERE KeyID = @KeyID;
    INSERT INTO LoginNote (UdID, UserName, LoginIP, LoginTime)
    VALUES ((SELECT UserGroupID FROM UserInfo WHERE UserName = @UserName), @UserName, @LoginIP, GETDATE());
END
GO
CREATE DATABASE Tissue;
GO
CREATE TABLE Tissue.dbo.TisInfo (
    Address nvarchar(100),
    display int
);
CREATE TABLE Tissue.dbo.TisRoleMassage (
    UserName nvarchar(50),
    intRoleId int
);
GO
