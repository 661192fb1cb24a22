/*
 * Registers a new account from a posted email address and verification code, and answers the
 * caller with short text or a script alert. It first writes "StCode|endcode" and stops unless both
 * the email check and the one-time session code check pass. It then applies the per-IP
 * registration limits, creates the user with default values, and records a referral when SendID is
 * given. Finally it mails a confirmation link that carries a random check number, and writes
 * "succeed" or "fail". The session value "ValidateCode" must be set by another page before this
 * runs.
 */
using System;
using System.Data;
using System.Net.Mail;
using System.Web;
using EvreTix.BLL;
using EvreTix.Common;
using EvreTix.Components;
using EvreTix.Model;

public partial class API_ChackReg : System.Web.UI.Page
{
    protected B_User UserBll = new B_User();
    protected B_UserBaseField UserBaseFieldBll = new B_UserBaseField();
    protected B_ModelField ModelFieldBll = new B_ModelField();
    protected B_Model ModelBll = new B_Model();
    protected B_Sensitivity SensitivityBll = new B_Sensitivity();
    protected B_Group GroupBll = new B_Group();
    protected B_InviteRecord binv = new B_InviteRecord();
    protected void Page_Load(object sender, EventArgs e)
    {
        // Both flags start as "false", so a request missing either form field ends with the reply
        // "false|false".
        string StCode = "false";
        string endcode = "false";
        // Read before the form checks but only used in the referral step; a missing or non-numeric
        // SendID is expected to give 0, which skips that step.
        int sendid = DataConverter.CLng(Request.QueryString["SendID"]);
        if (Request.Form["mail"] != null && Request.Form["SendVcode"] != null)
        {
            string Mail = BaseClass.CheckInjection(Request.Form["mail"]);
            string SendVcode = BaseClass.CheckInjection(Request.Form["SendVcode"]);
            // StCode becomes "false" when the email already belongs to a user, "error" when it is
            // not a valid address, and "true" otherwise.
            if (UserBll.GetSelectByEmail(Mail).UserID > 0)
            {
                StCode = "false";
            }
            else
            {
                if (Call.IsMail(Mail))
                {
                    StCode = "true";
                }
                else
                {
                    StCode = "error";
                }
            }
            string ValidateCode = Convert.ToString(Session["ValidateCode"]);
            // The compare ignores case and trims only the posted code. An empty or absent session
            // code always fails.
            if (String.IsNullOrEmpty(ValidateCode) || String.Compare(SendVcode.Trim(), ValidateCode, true) != 0)
            {
                endcode = "false";
            }
            else
            {
                endcode = "true";
                // The code is cleared only on a match, so a wrong guess leaves it in the session
                // for another try.
                Session["ValidateCode"] = null;//验证码只用一次
            }
        }
        else
        {
            StCode = "false";
            
        }
        // Any combination other than "true|true" is written as-is, for example "false|true" for an
        // email that is already registered, and the request ends.
        string s = StCode + "|" + endcode;
        if (s != "true|true")
        {
            Response.Write(s);
            return;
        }

        // The email address doubles as the user name and the mail recipient below.
        string UserName = BaseClass.CheckInjection(Request.Form["mail"]);
        #region 同一IP一定时间内限制注册
        // When registration is disabled the request ends with no output, after the session code
        // has already been consumed.
        if (!SiteConfig.UserConfig.EnableUserReg)
        {
            return;
        }
        M_UserRegisterIP rmodel = B_UserRegisterIP.GetRegisterIPAll();
        // The IP limit is applied only when IsLimit is 0.
        if (rmodel.IsLimit == 0)
        {
            B_User bu = new B_User();
            string regip = System.Web.HttpContext.Current.Request.UserHostAddress;
            DateTime regtime = System.DateTime.Now;
            double time = rmodel.LimitTime;

            // The window runs from LimitTime hours ago until now; with LimitTime 24, registrations
            // from this IP in the last 24 hours are checked.
            DateTime lastTime = System.DateTime.Now.AddHours(-time);

            //IP范围检测
            if (rmodel.IsIPpart != 0 && rmodel.BeginIP != null && rmodel.EndIP != null)
            {
                string bip = rmodel.BeginIP;
                string eip = rmodel.EndIP;

                long lbip = IpToInt(bip);
                long leip = IpToInt(eip);
                long lip = IpToInt(regip);
                // With an IP range configured, only addresses inside BeginIP..EndIP are checked,
                // and addresses outside the range are not limited at all. A false result from
                // GetRegisterIP rejects the registration.
                if (lip >= lbip && lip <= leip && (bu.GetRegisterIP(regip, lastTime, regtime) == false))
                {
                    Response.Write("<script>alert('同一IP不能重复注册！');location.href='Register.aspx';</script>");
                    return;
                }
            }
            else
            {
                //时间差值段内检测
                if (bu.GetRegisterIP(regip, lastTime, regtime) == false)
                {
                    Response.Write("<script>alert('同一IP不能重复注册！');location.href='Register.aspx';</script>");
                    return;
                }

            }
        }
        #endregion

        DataSecurity.StartProcessRequest();

        // Builds Newdt with one row of name, type and posted value for each base field, plus extra
        // rows for configured file-size and thumbnail fields.
        DataTable dt = UserBaseFieldBll.Select_All();

        DataTable Newdt = new DataTable();
        Newdt.Columns.Add(new DataColumn("FieldName", typeof(string)));
        Newdt.Columns.Add(new DataColumn("FieldType", typeof(string)));
        Newdt.Columns.Add(new DataColumn("FieldValue", typeof(string)));

        if ((dt != null) && (dt.Rows.Count > 0))
        {
            foreach (DataRow dr in dt.Rows)
            {
                if (dr["FieldType"].ToString() == "FileType")
                {
                    // Content is expected to be comma-separated key=value pairs, for example
                    // "x=true,y=Thumb" gives true and "Thumb". Content with fewer than two parts,
                    // or parts without '=', throws an IndexOutOfRangeException.
                    string[] contentParts = dr["Content"].ToString().Split(',');
                    bool IsFileSize = DataConverter.CBool(contentParts[0].Split('=')[1]);
                    string FileSizeField = contentParts[1].Split('=')[1];
                    if (IsFileSize && FileSizeField != "")
                    {
                        DataRow fridr = Newdt.NewRow();
                        fridr[0] = FileSizeField;
                        fridr[1] = "FileSize";
                        fridr[2] = "";
                        Newdt.Rows.Add(fridr);
                    }
                }
                if (dr["FieldType"].ToString() == "MultiPicType")
                {
                    string[] contentParts = dr["Content"].ToString().Split(',');
                    bool IsThumbPic = DataConverter.CBool(contentParts[0].Split('=')[1]);
                    string ThumbField = contentParts[1].Split('=')[1];
                    if (IsThumbPic && ThumbField != "")
                    {
                        // The thumbnail value is read from the form field named "txt_" plus the
                        // thumbnail field name.
                        if (String.IsNullOrEmpty(Page.Request.Form["txt_" + ThumbField]))
                        {
                            function.WriteErrMsg(dr["FieldAlias"].ToString() + "的缩略图不能为空!");

                        }
                        DataRow fridr = Newdt.NewRow();
                        fridr[0] = ThumbField;
                        fridr[1] = "ThumbField";
                        fridr[2] = "";
                        Newdt.Rows.Add(fridr);
                    }
                }
                DataRow dr1 = Newdt.NewRow();
                dr1[0] = dr["FieldName"].ToString();
                string FieldType = dr["FieldType"].ToString();
                dr1[1] = FieldType;
                string FieldValue = Page.Request.Form["txt_" + dr["FieldName"].ToString()];   
                // Only the three text-like field types pass through the sensitive-word filter;
                // other types keep the raw posted value.
                if (FieldType == "TextType" || FieldType == "MultipleTextType" || FieldType == "MultipleHtmlType")
                {
                    FieldValue = SensitivityBll.ProcessSen(FieldValue);
                }
                dr1[2] = FieldValue;
                Newdt.Rows.Add(dr1);
            }
        }
        M_UserInfo uinfo = new M_UserInfo();
        M_Uinfo minfo = new M_Uinfo();
        uinfo.UserBase = minfo;
        uinfo.UserName = UserName;
        uinfo.UserPwd = "";
        uinfo.Question = "";
        uinfo.Answer = "";
        uinfo.Email = UserName;

        // A 10-character check number drawn from 37 lowercase, digit and underscore characters. It
        // is stored on the user and also placed in the confirmation link, so both must stay the
        // same value.
        string CheckNum = DataSecurity.MakeRandomString("abcdefghijklmnopqrstuvwxyz0123456789_", 10);
        uinfo.CheckNum = CheckNum;
        uinfo.GroupID = GroupBll.DefaultGroupID();
        uinfo.LastLoginIP = HttpContext.Current.Request.UserHostAddress;
        uinfo.LastLockTime = DateTime.Now;
        uinfo.LastLoginTimes = DateTime.Now;
        uinfo.LastPwdChangeTime = DateTime.Now;
        uinfo.LoginTimes = 0;
        uinfo.RegTime = DateTime.Now;
        uinfo.Purse = SiteConfig.UserConfig.PresentMoney;
        uinfo.UserExp = DataConverter.CLng(SiteConfig.UserConfig.PresentExp);
        uinfo.ConsumeExp = 0;
        // IsConfirm 0 marks the account as unconfirmed until the mailed link is used.
        uinfo.IsConfirm = 0;
        uinfo.VIP = 0;
        uinfo.UserPoint = SiteConfig.UserConfig.PresentPoint;
        uinfo.RegisterIP = HttpContext.Current.Request.UserHostAddress;
        uinfo.Status = (int)CommonEnum.UserStatus.Common;
        uinfo.UserBase.Address = "";
        uinfo.UserBase.BirthDay = "";
        uinfo.UserBase.FaceHeight = 56;
        uinfo.UserBase.FaceWidth = 56;
        uinfo.UserBase.UserFace = "";
        uinfo.UserBase.Fax = "";
        uinfo.UserBase.HomePage = "";
        uinfo.UserBase.ICQ = "";
        uinfo.UserBase.HomePhone = "";
        uinfo.UserBase.IDCard = "";
        uinfo.UserBase.Mobile = "";
        uinfo.UserBase.MSN = "";
        uinfo.UserBase.OfficePhone = "";
        uinfo.UserBase.Privating = 0;
        uinfo.UserBase.PHS = "";
        uinfo.UserBase.QQ = "";
        uinfo.UserBase.Sign = "";
        uinfo.UserBase.TrueName = "";
        uinfo.UserBase.UC = "";
        uinfo.UserBase.UserSex = false;
        uinfo.UserBase.Yahoo = "";
        uinfo.UserBase.ZipCode = "";
        uinfo.UserBase.HoneyName = "";
        uinfo.UserBase.CardType = "";
        // Add returns the new user ID, which links the base-profile record added next to this
        // user.
        int uid = UserBll.Add(uinfo);
        uinfo.UserBase.UserId = uid;

        //使用基本的管理方式          
        UserBll.AddBase(uinfo.UserBase);
        #region 推广-记录推广数据
        //为新增加推荐者邀请表管理 
        if (sendid > 0)
        {
            // If an invite record already exists for this user, the method returns here without
            // writing a response or sending the mail.
            M_InviteRecord invmodel = binv.GetSelByRuid(uinfo.UserID);
            if (invmodel != null && invmodel.id > 0) { return; }
            if (invmodel == null) { invmodel = new M_InviteRecord(); }
            invmodel.userid = sendid;
            invmodel.RecommUserId = uinfo.UserID;
            invmodel.RegData = System.DateTime.Now;
            invmodel.isReset = 0;
            invmodel.isValid = 0;
            binv.GetInsert(invmodel);
            //推广赠送
            if (SiteConfig.UserConfig.PromotionType != 0)
            {
                M_UserInfo mSend = UserBll.GetUserByUserID(sendid);
                if (mSend.UserID > 0)
                {
                    // PromotionType 1 to 4 add Promotion to Purse, UserPoint, UserExp or
                    // DummyPurse. Any other nonzero value matches no case, but the unchanged
                    // referrer is still saved.
                    switch (SiteConfig.UserConfig.PromotionType)
                    {
                        case 1:
                            mSend.Purse = mSend.Purse + SiteConfig.UserConfig.Promotion;
                            break;
                        case 2:
                            mSend.UserPoint = mSend.UserPoint + SiteConfig.UserConfig.Promotion;
                            break;
                        case 3:
                            mSend.UserExp = mSend.UserExp + SiteConfig.UserConfig.Promotion;
                            break;
                        case 4:
                            mSend.DummyPurse = mSend.DummyPurse + SiteConfig.UserConfig.Promotion;
                            break;
                    }
                    UserBll.UpDateUser(mSend);
                }
            }
        }
        #endregion
        #region 发送邮件
        {
            //发送Email验证
            MailInfo info = new MailInfo();
            info.IsBodyHtml = true;
            info.FromName = SiteConfig.SiteInfo.SiteName;
            string toaddress1 = UserName;
            if (Call.IsMail(UserName))
            {
                toaddress1 = UserName;
            }
            // MailAddress throws a FormatException for a malformed address; the email format was
            // already checked before this point.
            MailAddress ma = new MailAddress(toaddress1);
            info.ToAddress = ma;
            string sitepath = SiteConfig.SiteInfo.SiteUrl;
            if (sitepath.LastIndexOf("/") == -1)
            {
                sitepath += "/";
            }

            // The placeholders {$EMail}, {$SiteName}, {$SiteUrl} and {$ClickUrl} in the configured
            // template are replaced with the values below.
            string MailBody = SiteConfig.UserConfig.EmailRegInfo;
            MailBody = MailBody.Replace("{$EMail}", UserName);
            MailBody = MailBody.Replace("{$SiteName}", SiteConfig.SiteInfo.SiteName);
            MailBody = MailBody.Replace("{$SiteUrl}", SiteConfig.SiteInfo.SiteUrl);

            // The user name is URL-encoded and the check number is appended unchanged, matching
            // the value saved on the user.
            string url = "<a target=\"_blank\" href=\"" + SiteConfig.SiteInfo.SiteUrl + "/User/AddUserCheck.aspx?UserName=" + HttpUtility.UrlEncode(UserName) + "&CheckNum=" + CheckNum + "\">" + SiteConfig.SiteInfo.SiteUrl + "/User/AddUserCheck.aspx?UserName=" + HttpUtility.UrlEncode(UserName) + "&CheckNum=" + CheckNum + "</a>";
            MailBody = MailBody.Replace("{$ClickUrl}", url);
            info.MailBody = MailBody;
            info.Subject = SiteConfig.SiteInfo.SiteName + "邮箱验证确认信";

            // Only the Succeed state produces "succeed"; every other mail state is reported as
            // "fail".
            if (SendMail.Send(info) == EvreTix.ZLEnum.MailState.Succeed)
            {
                Response.Write("succeed");
            }
            else
            {
                Response.Write("fail");
            }
            #endregion
        }

    }
    private long IpToInt(string ip)
    {
        char[] dot = new char[] { '.' };

        string[] ips = ip.Split(dot);
        if (ips.Length == 3)
        {
            ip += ".0";
        }
        ips = ip.Split(dot);
        Int64 ip_int = 0;
        // Input with fewer than three parts returns 0, and a non-numeric part makes Int64.Parse
        // throw a FormatException.
        if (ips.Length > 3)
        {
            var ip1 = Int64.Parse(ips[0]) * 256 * 256 * 256;
            var ip2 = Int64.Parse(ips[1]) * 256 * 256;
            var ip3 = Int64.Parse(ips[2]) * 256;
            var ip4 = Int64.Parse(ips[3]);
            ip_int = ip1 + ip2 + ip3 + ip4;
        }
        return ip_int;
    }
}
