/*
 * Plain data holders with public get/set properties, matching tables named in their summaries. The
 * shown code reads and writes them through DBHelper and through the site-group XML: M_UserInfo and
 * M_Uinfo in SiteUser and UserBll, M_CommonData, M_Node, M_ModelInfo and M_Program in the
 * SiteServer classes, M_SendList in SendList, and the friend types in B_UserFriend. None of these
 * classes hold logic beyond default values.
 */
using System;

namespace EvreTix.Model
{
    /// <summary>
    /// 会员（ZL_User）
    /// </summary>
    public class M_UserInfo
    {
        /// <summary>
        /// A newly built instance starts with IsNull true and a non-null, empty UserBase. Code can
        /// therefore touch UserBase fields without a null check unless something later assigns null
        /// to it.
        /// </summary>
        public M_UserInfo() { IsNull = true; UserBase = new M_Uinfo(); }
        public bool IsNull { get; set; }
        public M_Uinfo UserBase { get; set; }
        public int UserID { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// SiteUser.GetUserInfo fills this from the incoming Table element, and UserBll.AddDZUser
        /// hashes it with StringHelper.MD5 before the forum insert.
        /// </summary>
        public string UserPwd { get; set; }
        public string Email { get; set; }
        public string Question { get; set; }
        public string Answer { get; set; }
        /// <summary>
        /// SiteUser.GetUserInfo replaces 0 here with B_Group's default group id.
        /// </summary>
        public int GroupID { get; set; }
        /// <summary>
        /// SiteUser.GetUserInfo fills an empty value with 10 random lowercase letters and digits.
        /// </summary>
        public string CheckNum { get; set; }
        public string LastLoginIP { get; set; }
        /// <summary>
        /// GetUserInfo overwrites this value, LastLoginTimes, LastPwdChangeTime and RegTime with
        /// the current local time, whatever the incoming XML held.
        /// </summary>
        public DateTime LastLockTime { get; set; }
        public DateTime LastLoginTimes { get; set; }
        public DateTime LastPwdChangeTime { get; set; }
        public int LoginTimes { get; set; }
        public DateTime RegTime { get; set; }
        public int Status { get; set; }
        public double Purse { get; set; }
        public double DummyPurse { get; set; }
        public int UserExp { get; set; }
        public int ConsumeExp { get; set; }
        public int IsConfirm { get; set; }
        public int VIP { get; set; }
        public double UserPoint { get; set; }
        public string RegisterIP { get; set; }
        public int PageId { get; set; }
        public double RebatesBalance { get; set; }
        public double SiteRebateBalance { get; set; }
        public string Remark { get; set; }
    }

    /// <summary>
    /// 会员基本资料（ZL_UserBase）
    /// </summary>
    public class M_Uinfo
    {
        public int UserId { get; set; }
        public string Address { get; set; }
        public string BirthDay { get; set; }
        public int FaceHeight { get; set; }
        public int FaceWidth { get; set; }
        public string UserFace { get; set; }
        public string Fax { get; set; }
        public string HomePage { get; set; }
        public string ICQ { get; set; }
        public string HomePhone { get; set; }
        public string IDCard { get; set; }
        public string Mobile { get; set; }
        public string MSN { get; set; }
        public string OfficePhone { get; set; }
        public int Privating { get; set; }
        public string PHS { get; set; }
        public string QQ { get; set; }
        public string Sign { get; set; }
        public string TrueName { get; set; }
        public string UC { get; set; }
        /// <summary>
        /// AddDZUser takes gender as its own bool argument rather than reading this property.
        /// </summary>
        public bool UserSex { get; set; }
        public string Yahoo { get; set; }
        public string ZipCode { get; set; }
        public string HoneyName { get; set; }
        public string CardType { get; set; }
    }

    public class M_Group
    {
        public int GroupID { get; set; }
        public double RebateRate { get; set; }
    }

    public class M_UserRegisterIP
    {
        public int IsLimit { get; set; }
        public double LimitTime { get; set; }
        public int IsIPpart { get; set; }
        public string BeginIP { get; set; }
        public string EndIP { get; set; }
    }

    public class M_InviteRecord
    {
        public int id { get; set; }
        public int userid { get; set; }
        public int RecommUserId { get; set; }
        public DateTime RegData { get; set; }
        public int isReset { get; set; }
        public int isValid { get; set; }
    }

    /// <summary>
    /// SiteContent saves and lists these rows through ZL_CommonModel.
    /// </summary>
    public class M_CommonData
    {
        /// <summary>
        /// Key for the upsert in SiteContent.mustChange. A value of 0 or less makes mustChange
        /// return false without writing anything.
        /// </summary>
        public int GeneralID { get; set; }
        /// <summary>
        /// SiteContent.MainPleaseChild selects rows by this value, ordered by GeneralID.
        /// </summary>
        public int NodeID { get; set; }
        public int ModelID { get; set; }
        public int ItemID { get; set; }
        public string TableName { get; set; }
        public string Title { get; set; }
        public string Inputer { get; set; }
        public int EliteLevel { get; set; }
        public string TagKey { get; set; }
        public int Status { get; set; }
        public string Template { get; set; }
        public string InfoID { get; set; }
        public string SpecialID { get; set; }
        public string PdfLink { get; set; }
        public string Titlecolor { get; set; }
    }

    public class M_Page
    {
        public int ID { get; set; }
        public int UserID { get; set; }
        public string UserName { get; set; }
        public int ParentUserID { get; set; }
        public int ParentPageID { get; set; }
        public int Best { get; set; }
        public string BottonWords { get; set; }
        public int CommonModelID { get; set; }
        public DateTime CreateTime { get; set; }
        public string Description { get; set; }
        public string Domain { get; set; }
        public string HeadColor { get; set; }
        public int HeadHeight { get; set; }
        public int Hits { get; set; }
        public int InfoID { get; set; }
        public string KeyWords { get; set; }
        public string LOGO { get; set; }
        public string PageInfo { get; set; }
        public string PageTitle { get; set; }
        public int Status { get; set; }
        public int Style { get; set; }
        public int NodeStyle { get; set; }
        public string TableName { get; set; }
        public string TopWords { get; set; }
    }

    public class M_BBS_Users
    {
        public string UserName { get; set; }
        public double UserMoney { get; set; }
        public string UserEmail { get; set; }
        public string UserPassword { get; set; }
        public int UserRoleID { get; set; }
        public DateTime UserRegisterTime { get; set; }
        public DateTime UserPostTime { get; set; }
        public DateTime UserActivityTime { get; set; }
        public DateTime Birthday { get; set; }
        public DateTime BankDate { get; set; }
    }

    /// <summary>
    /// 商品（ZL_Commodities）
    /// </summary>
    public class M_Products
    {
        public int ID { get; set; }
        public int AllClickNum { get; set; }
        public int Allowed { get; set; }
        public string BarCode { get; set; }
        public string Brand { get; set; }
        public int Categoryid { get; set; }
        public string Clearimg { get; set; }
        public int ComModelID { get; set; }
        public int Dengji { get; set; }
        public int DownQuota { get; set; }
        public int Integral { get; set; }
        public int IntegralNum { get; set; }
        public int isbest { get; set; }
        public int ishot { get; set; }
        public int isnew { get; set; }
        public int ItemID { get; set; }
        public int JisuanFs { get; set; }
        public string Kayword { get; set; }
        public double LinPrice { get; set; }
        public int Nodeid { get; set; }
        public int ProClass { get; set; }
        public string ProCode { get; set; }
        public string Procontent { get; set; }
        public string Producer { get; set; }
        public string Proinfo { get; set; }
        public string Proname { get; set; }
        public string ProSeller { get; set; }
        public string ProUnit { get; set; }
        public int Quota { get; set; }
        public double ShiPrice { get; set; }
        public int Stock { get; set; }
        public string Thumbnails { get; set; }
        public DateTime UpdateTime { get; set; }
        public int Weight { get; set; }
    }

    public class M_DPanoramic
    {
        public string PanoramicViewList { get; set; }
    }

    public class M_RebateOrder
    {
        public int Id { get; set; }
        public string UnionId { get; set; }
        public string OrderNo { get; set; }
        public DateTime OrderData { get; set; }
        public string WebsiteId { get; set; }
        public double Commision { get; set; }
        public string Shopsite { get; set; }
        public string UserId { get; set; }
        public double ProfileMoney { get; set; }
        public double ParentRebate { get; set; }
        public double ParentPRebate { get; set; }
        public string ParentUser { get; set; }
        public string ParentPUser { get; set; }
        public DateTime OrderFbackData { get; set; }
        public int OrderState { get; set; }
        public double OrderMoney { get; set; }
        public int MerNum { get; set; }
        public double MerPrice { get; set; }
        public double MerSumPrice { get; set; }
    }

    public class M_Shopsite
    {
        public int id { get; set; }
        public double RebateRate { get; set; }
        public double PageRebateRate { get; set; }
        public double PrantPageRebate { get; set; }
    }

    public class M_GM_Pay
    {
        public int AreaID { get; set; }
        public string CardNum { get; set; }
        public int GameID { get; set; }
        public string GameIP { get; set; }
        public int GamePort { get; set; }
        public string GameUser { get; set; }
        public int IsChange { get; set; }
        public int IsHidden { get; set; }
        public int IsSend { get; set; }
        public double Money { get; set; }
        public string paymentNum { get; set; }
        public int payPlatID { get; set; }
        public DateTime PayTime { get; set; }
        public int Points { get; set; }
        public int Status { get; set; }
        public int Ismobile { get; set; }
        public string Mobile { get; set; }
        public string Post_x { get; set; }
    }

    public class M_Game_Area
    {
        public int gID { get; set; }
        public int GMID { get; set; }
        public string ServerIP { get; set; }
        public string CommPort { get; set; }
        public int ExchangeScale { get; set; }
        public int PointMax { get; set; }
        public int Condition { get; set; }
        public string Sqlstr { get; set; }
        /// <summary>
        /// Starts as an empty string, so Rules is non-null until a caller assigns null.
        /// </summary>
        private string rules = "";
        public string Rules { get { return rules; } set { rules = value; } }
    }

    public class M_Payment
    {
        public int PaymentID { get; set; }
        public int UserID { get; set; }
        public string PaymentNum { get; set; }
        public int PayPlatID { get; set; }
        public decimal MoneyPay { get; set; }
        public decimal MoneyTrue { get; set; }
        public DateTime PayTime { get; set; }
        public DateTime SuccessTime { get; set; }
        public int Status { get; set; }
        public string Remark { get; set; }
        public string PlatformInfo { get; set; }
    }

    public class M_GmSql
    {
        public int ExecuteGid { get; set; }
        public string ExecuteSql { get; set; }
        public int IsExecute { get; set; }
    }

    /// <summary>
    /// No members. The class exists only as a type.
    /// </summary>
    public class M_PayPlat { }

    /// <summary>
    /// No members. The class exists only as a type.
    /// </summary>
    public class M_LogInfo { }

    /// <summary>
    /// 站群：子站授权（ZL_SitePas）
    /// </summary>
    public class M_SitePas
    {
        public string SiteIP { get; set; }
    }

    public class M_SiteInfoXMl
    {
        public int X_ID { get; set; }
        public int GID { get; set; }
        public int Xtype { get; set; }
        public int FID { get; set; }
        public string Xcontent { get; set; }
        public int XISGO { get; set; }
        public DateTime Xaddtime { get; set; }
        public DateTime Xendtime { get; set; }
        public int orderid { get; set; }
        public int SID { get; set; }
    }

    public class M_UnionInfo
    {
        public int GFID { get; set; }
        public int FType { get; set; }
        public int ISTYPE { get; set; }
        public DateTime addtime { get; set; }
        public int SID { get; set; }
    }

    /// <summary>
    /// SendList.SetListClass builds this from its arguments and stamps addtime with the current
    /// time. Lstate is never set there, so it stays 0.
    /// </summary>
    public class M_SendList
    {
        public string Lcontent { get; set; }
        public int Ltype { get; set; }
        public int Lstate { get; set; }
        public string SID { get; set; }
        public int FID { get; set; }
        public int orderid { get; set; }
        public int Lclass { get; set; }
        public DateTime addtime { get; set; }
    }

    /// <summary>
    /// SiteProgram.outProgramXml selects rows by SID, ordered by F_ID, limited to a page size.
    /// </summary>
    public class M_Program
    {
        public int F_ID { get; set; }
        public int SID { get; set; }
        public int Type { get; set; }
        public string ArticleS { get; set; }
        public int orderid { get; set; }
    }

    /// <summary>
    /// B_UserFriend writes these to ZL_UserFriendGroup and looks up a user's group whose BlackGroup
    /// is 2.
    /// </summary>
    public class M_UserFriendGroup
    {
        public int ID { get; set; }
        public int UserID { get; set; }
        public string GroupName { get; set; }
        public int BlackGroup { get; set; }
        public int OrderID { get; set; }
    }

    /// <summary>
    /// B_UserFriend.InsertUserFriend writes this to ZL_UserFriend.
    /// </summary>
    public class M_UserFriendTable
    {
        public int UserID { get; set; }
        public int FriendID { get; set; }
        public int GroupID { get; set; }
    }

    /// <summary>
    /// Upserted by SiteNode.sendNandM keyed on NodeID. SiteNode.ChildPleaseMain lists nodes by
    /// ParentID.
    /// </summary>
    public class M_Node
    {
        public int NodeID { get; set; }
        public string NodeName { get; set; }
        public int ParentID { get; set; }
        public int OrderID { get; set; }
    }

    /// <summary>
    /// Upserted by SiteNode.sendNandM keyed on ModelID, and exported by SiteModel.OutModel.
    /// </summary>
    public class M_ModelInfo
    {
        public int ModelID { get; set; }
        public string ModelName { get; set; }
        public string TableName { get; set; }
        public int ModelType { get; set; }
        public string ContentTemplate { get; set; }
    }
}
