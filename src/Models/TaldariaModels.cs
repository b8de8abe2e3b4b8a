using System;

namespace TaldariaForm.TaldariaModels
{
    /// <summary>
    /// 门店信息
    /// </summary>
    public class UserDetailedInfo
    {
        /// <summary>门店Id</summary>
        public int ID { get; set; }
        /// <summary>门店编号</summary>
        public string UserNumber { get; set; }
        /// <summary>门店名称</summary>
        public string StoreName { get; set; }
        /// <summary>联系手机</summary>
        public string ContactMobile { get; set; }
        /// <summary>门店地址</summary>
        public string StoreAddress { get; set; }
        /// <summary>门店负责人</summary>
        public string StoreHead { get; set; }
        /// <summary>成立时间(yyyy-MM-dd)</summary>
        public string SetupTime1 { get; set; }
        /// <summary>门店商标</summary>
        public string StoreTrademark { get; set; }
        /// <summary>门店介绍</summary>
        public string StoreIntroduce { get; set; }
    }

    /// <summary>
    /// 登录记录
    /// </summary>
    public class LoginNote
    {
        /// <summary>记录Id</summary>
        public int ID { get; set; }
        /// <summary>门店Id</summary>
        public int UdID { get; set; }
        /// <summary>登录名</summary>
        public string UserName { get; set; }
        /// <summary>登录IP</summary>
        public string LoginIP { get; set; }
        /// <summary>登录时间</summary>
        public DateTime LoginTime { get; set; }
    }
}
