using System;

namespace TaldariaPet.Models
{
    /// <summary>
    /// 登录信息
    /// </summary>
    public class VMUserLogin
    {
        /// <summary>登录名或手机号</summary>
        public string UserName { get; set; }
        /// <summary>密码(明文)</summary>
        public string PassWord { get; set; }
    }

    /// <summary>
    /// 用户信息
    /// </summary>
    public class VMUserInfo
    {
        /// <summary>用户Id</summary>
        public int ID { get; set; }
        /// <summary>登录名</summary>
        public string UserName { get; set; }
        /// <summary>登录名(显示用)</summary>
        public string UName { get; set; }
        /// <summary>密码</summary>
        public string PassWord { get; set; }
        /// <summary>姓名</summary>
        public string RealName { get; set; }
        /// <summary>手机号</summary>
        public string Phone { get; set; }
        /// <summary>生日</summary>
        public DateTime dtBirthday { get; set; }
        /// <summary>生日(yyyy-MM-dd)</summary>
        public string dtBirthday1 { get; set; }
        /// <summary>角色Id</summary>
        public int RoleId { get; set; }
        /// <summary>角色名</summary>
        public string chvRoleName { get; set; }
        /// <summary>创建者Id</summary>
        public int? FounderID { get; set; }
        /// <summary>是否启用(1启用)</summary>
        public int Dispay { get; set; }
        /// <summary>KeyID</summary>
        public string KeyID { get; set; }
        /// <summary>类型</summary>
        public int Type { get; set; }
        /// <summary>门店名称</summary>
        public string StoreName { get; set; }
        /// <summary>门店地址</summary>
        public string StoreAddress { get; set; }
        /// <summary>门店负责人</summary>
        public string StoreHead { get; set; }
        /// <summary>门店商标</summary>
        public string StoreTrademark { get; set; }
        /// <summary>门店介绍</summary>
        public string StoreIntroduce { get; set; }
    }
}
