/*
 * Exposes an XML user-account endpoint for outside applications: the constructor loads the system
 * key and application id from config, and OnInit first refuses all work when the API is disabled.
 * It then takes one of two paths. A query-string shortcut (username plus syskey) logs in or clears
 * the cookie. Otherwise the XML request body is parsed into RequestData, the appid and key are
 * validated, and the "action" field is dispatched to a handler. Handlers share IsSuccess and
 * ResponseBodyMessage, and Finish turns them into one XML reply, guarded by the Finished flag so
 * it is written once.
 */
using System;
using System.Collections.Specialized;
using System.Text;
using System.Web;
using System.Xml;
using EvreTix.API;
using EvreTix.BLL;
using EvreTix.Common;
using EvreTix.Components;
using EvreTix.Model;

namespace EvreTix.WebSite.API
{
    public partial class Api : System.Web.UI.Page
    {
        #region
        /// <summary>
        /// Loaded once per page instance from the fixed config path; supplies SysKey, AppID and the
        /// ApiEnable switch read in OnInit.
        /// </summary>
        private EvreTix.API.ApiConfig ApiCfg;

        /// <summary>
        /// Comes from config, not from the request, and is echoed in the appid element of every
        /// reply.
        /// </summary>
        private string AppId = String.Empty;

        /// <summary>
        /// Written out by Finish as status "0" when true and "1" when false.
        /// </summary>
        private bool IsSuccess = true;

        /// <summary>
        /// CheckAppId accepts a request whose appid contains any of these five entries as a
        /// substring, so the lower- and upper-case spellings are listed separately.
        /// </summary>
        private readonly string[] ReqAppIdList =
        {
            "dvbbs", "powereasy", "oblog", "Dvbbs", "other"
        };

        /// <summary>
        /// Default success text, so a handler that sets no message still replies with this one.
        /// </summary>
        private string ResponseBodyMessage = "操作成功！";

        /// <summary>
        /// Secret appended to the username before hashing in both CheckSysKey and ValidateMD5.
        /// </summary>
        private string SysKey = String.Empty;

        /// <summary>
        /// Once true, Finish writes nothing, so later Finish calls (from Throw, the finally block
        /// or SaveCookie) cannot append a second XML document.
        /// </summary>
        private bool Finished;
        /// <summary>
        /// Filled by SaveCookie from the query string or by Initialize from the XML body; while it
        /// is still null, Finish leaves needcookie empty.
        /// </summary>
        private NameValueCollection RequestData;
        private NameValueCollection ResponseChoiceList;
        private B_User bll = new B_User();
        #endregion

        public Api()
        {
            ApiCfg = new EvreTix.API.ApiConfig("~/Config/pdo.config");
            SysKey = ApiCfg.SysKey;
            AppId = ApiCfg.AppID;
        }

        /// <summary>
        /// The enabled check runs before anything else, and the query-string shortcut returns
        /// before Initialize, so the request body is not parsed on that path. The finally block
        /// guarantees a reply even when a handler only calls SetSuccessMessage.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            string httpMethod = Request.HttpMethod;
            try
            {
                if (!DataConverter.CBool(ApiCfg.ApiEnable))
                {
                    Throw("Api接口已关闭");
                    return;
                }
                // Both values must be non-empty; Get never returns null, so Length is enough here.
                if (Get("syskey").Length > 0 && Get("username").Length > 0)
                {
                    SaveCookie();
                    return;
                }
                Initialize();
                ProcessRequest();
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }
            finally
            {
                Finish();
            }
        }

        /// <summary>
        /// Returns the trimmed query-string value, or an empty string when the parameter is absent,
        /// never null.
        /// </summary>
        private string Get(string name)
        {
            string str = HttpContext.Current.Request.QueryString[name];
            if (str != null)
            {
                return str.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// The key must equal the MD5 of username + SysKey, in the 32- or 16-character form
        /// ValidateMD5 accepts. An empty password clears the login cookie; otherwise the values are
        /// packed into RequestData as a "login" request and handed to UserLogin.
        /// </summary>
        private void SaveCookie()
        {
            RequestData = new NameValueCollection();
            string str = EvreTix.Common.BaseClass.CheckInjection(Get("username"));
            RequestData["username"] = str;
            string str2 = EvreTix.Common.BaseClass.CheckInjection(Get("syskey"));
            if ((str2 == null) || (str2.Length == 0))
            {
                Throw("没有包含安全码");
            }
            else if (!ValidateMD5(str + SysKey, str2))
            {
                Throw("安全码不正确");
            }
            else
            {
                string s = Get("password");
                if (s.Length == 0)
                {
                    bll.ClearCookie();
                }
                else
                {
                    RequestData["action"] = "login";
                    RequestData["syskey"] = EvreTix.Common.BaseClass.CheckInjection(Get("syskey"));
                    RequestData["password"] = s;
                    RequestData["savecookie"] = EvreTix.Common.BaseClass.CheckInjection(Get("savecookie"));
                    UserLogin();
                }
                // Finished is set before Finish is called, so on this path Finish returns at once
                // and no XML reply is written unless a Throw inside UserLogin already wrote one.
                Finished = true;
                Finish();
            }
        }

        /// <summary>
        /// Used for XML-body requests. It hashes username + SysKey with MD5DZ and compares only the
        /// 16 characters starting at index 8 of the digest with syskey. Only this 16-character form
        /// and this one hash are accepted, unlike ValidateMD5.
        /// </summary>
        private bool CheckSysKey()
        {
            string str = EvreTix.Common.BaseClass.CheckInjection(RequestData["username"]);
            if ((str == null) || (str.Length == 0))
            {
                return false;
            }
            string str2 = EvreTix.Common.BaseClass.CheckInjection(RequestData["syskey"]);
            if ((str2 == null) || (str2.Length == 0))
            {
                return false;
            }
            string str3 = EvreTix.Common.StringHelper.MD5DZ(str + SysKey);
            string str4 = str3.Substring(8, 16);

            if (str4 != str2)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 验证RawString's MD5后是否为MD5String
        /// </summary>
        /// <param name="rawString"></param>
        /// <param name="md5String">32位长度或16位长度</param>
        /// <returns></returns>
        private bool ValidateMD5(string rawString, string md5String)
        {
            // Empty or null input on either side is rejected. The raw string is hashed as UTF-8
            // first, then with the request's ContentEncoding, so a client hashing in either
            // encoding matches. A 32-character value must equal the whole digest; a 16-character
            // value must equal the digest's characters 8 to 23. Any other length never matches.
            if ((rawString == null) || (rawString.Length == 0) || (md5String == null) || (md5String.Length == 0))
            {
                return false;
            }
            string str = EvreTix.Common.StringHelper.MD5A(rawString, Encoding.UTF8);
            if (((32 == md5String.Length) && (str == md5String)) || ((16 == md5String.Length) && (str.Substring(8, 16) == md5String)))
            {
                return true;
            }
            string str2 = EvreTix.Common.StringHelper.MD5A(rawString, Request.ContentEncoding);
            return (((32 == md5String.Length) && (str2 == md5String)) || ((16 == md5String.Length) && (str2.Substring(8, 16) == md5String)));
        }

        /// <summary>
        /// Matching is by substring: an appid such as "xother1" passes because it contains "other".
        /// A missing or empty appid fails.
        /// </summary>
        private bool CheckAppId()
        {
            string str = RequestData["appid"];
            if ((str != null) && (str.Length != 0))
            {
                for (int i = 0; i < ReqAppIdList.Length; i++)
                {
                    if (str.IndexOf(ReqAppIdList[i]) != -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Marks failure, prefixes the message, writes the reply, then Response.End stops the
        /// request. In ASP.NET that raises ThreadAbortException, which OnInit's catch sees, so
        /// ProcessException runs Throw again; Finished is already true then, so no second document
        /// is written.
        /// </summary>
        private void Throw(string errorMessage)
        {
            IsSuccess = false;
            ResponseBodyMessage = "Api接口错误信息:" + errorMessage;
            Finish();
            Response.End();
        }

        /// <summary>
        /// Only records the outcome; the XML is written later by Finish.
        /// </summary>
        private void SetSuccessMessage(string errorMessage)
        {
            IsSuccess = true;
            ResponseBodyMessage = errorMessage;
        }

        /// <summary>
        /// Writes root/appid, status, needcookie and body/message to Response.Output. needcookie is
        /// "1" only when the request field is exactly "1", and "0" otherwise.
        /// </summary>
        private void Finish()
        {
            if (!Finished)
            {
                Finished = true;
                XmlTextWriter wr = null;
                try
                {
                    wr = new XmlTextWriter(Response.Output);
                    wr.Formatting = Formatting.Indented;
                    wr.WriteStartDocument();
                    wr.WriteStartElement("root");
                    wr.WriteStartElement("appid");
                    wr.WriteString(AppId);
                    wr.WriteEndElement();
                    wr.WriteStartElement("status");
                    wr.WriteString(IsSuccess ? "0" : "1");
                    wr.WriteEndElement();
                    wr.WriteStartElement("needcookie");
                    if (RequestData != null)
                    {
                        wr.WriteString((("1" == RequestData["needcookie"]) ? "1" : "0"));
                    }
                    wr.WriteEndElement();
                    wr.WriteStartElement("body");
                    wr.WriteStartElement("message");
                    wr.WriteString(ResponseBodyMessage);
                    wr.WriteEndElement();
                    wr.WriteEndElement();
                    wr.WriteEndElement();
                    wr.WriteEndDocument();
                }
                finally
                {
                    if (wr != null)
                    {
                        wr.Close();
                        wr = null;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the reply to text/xml in gb2312, then reads the body's direct children of the root
        /// into RequestData, URL-decoding each value. For example,
        /// &lt;root&gt;&lt;action&gt;login&lt;/action&gt;&lt;username&gt;a%20b&lt;/username&gt;&lt;/root&gt;
        /// gives action "login" and username "a b". A repeated element name overwrites the earlier
        /// value, and elements nested deeper are skipped by the depth test.
        /// </summary>
        private void Initialize()
        {
            Response.ContentType = "text/xml";
            Response.ContentEncoding = Encoding.GetEncoding("gb2312");
            RequestData = new NameValueCollection();
            XmlTextReader xmlr = null;
            try
            {
                xmlr = new XmlTextReader(Request.InputStream);
                // With no resolver the reader does not fetch external DTDs or entities referenced
                // by the body.
                xmlr.XmlResolver = null;
                xmlr.WhitespaceHandling = WhitespaceHandling.None;
                // Positions the reader on the root element so that depth 1 means the root's
                // children.
                xmlr.MoveToContent();
                string value = string.Empty;
                while (xmlr.Read())
                {
                    if ((1 == xmlr.Depth) && xmlr.IsStartElement())
                    {
                        value = xmlr.ReadString();
                        if ((value == null) || (value.Length == 0))
                        {
                            RequestData[xmlr.Name] = string.Empty;
                        }
                        else
                        {
                            RequestData[xmlr.Name] = Server.UrlDecode(value);
                        }
                    }
                }
            }
            finally
            {
                if (xmlr != null)
                {
                    xmlr.Close();
                    xmlr = null;
                }
            }
        }

        /// <summary>
        /// The appid and key checks run before dispatch, so no handler runs for an unverified
        /// caller.
        /// </summary>
        private void ProcessRequest()
        {
            if (!CheckAppId())
            {
                Throw("程序标识 “" + RequestData["appid"] + "”不正确");
                return;
            }
            if (!CheckSysKey())
            {
                Throw("安全码不正确");
                return;
            }
            switch (RequestData["action"])
            {
                case "checkemail":
                    CheckEmail();
                    break;
                case "checkname":
                    CheckUser();
                    break;
                case "reguser":
                    RegisterUser();
                    break;
                case "login":
                    UserLogin();
                    break;
                case "update":
                    UpdateUserInfo();
                    break;
                case "delete":
                    DeleteUser();
                    break;
                case "logout":
                    logout();
                    break;
                // A missing or unrecognised action ends with an error reply.
                default:
                    Throw("没有要处理的方案");
                    break;
            }
        }

        /// <summary>
        /// The exception's details are dropped; the caller only receives the generic error text.
        /// </summary>
        private void ProcessException(Exception ex)
        {
            Throw("处理请求时出错");
        }

        /// <summary>
        /// Clears the login cookie for the current user.
        /// </summary>
        private void logout()
        {
            bll.ClearCookie();
            SetSuccessMessage("成功退出");
        }

        /// <summary>
        /// Accepts a comma-separated list of names. Each name is wrapped in single quotes with
        /// inner quotes doubled, after a leading "' '" entry. For example, "a,b'c" becomes "' ',
        /// 'a', 'b''c'", which is passed as one string to DelUserByName.
        /// </summary>
        private void DeleteUser()
        {
            string s = EvreTix.Common.BaseClass.CheckInjection(RequestData["username"]);
            if (String.IsNullOrEmpty(s))
            {
                Throw("要删除的用户名为空");
                return;
            }
            string[] array = s.Split(',');
            if ((array == null) || (array.Length == 0))
            {
                Throw("要删除的用户名为空");
                return;
            }
            StringBuilder ids = new StringBuilder("' '");
            for (int i = 0; i < array.Length; i++)
            {
                ids.Append(", '" + array[i].Replace("'", "''") + "'");
            }
            bll.DelUserByName(ids.ToString());
            SetSuccessMessage("删除成功");
            return;
        }

        /// <summary>
        /// Only fields that are present and non-empty overwrite the stored user. Password and
        /// answer are stored as MD5 hashes, while email and question pass through CheckInjection.
        /// </summary>
        private void UpdateUserInfo()
        {
            M_UserInfo user = bll.GetUserByName(EvreTix.Common.BaseClass.CheckInjection(RequestData["username"].Trim()));
            if (user.IsNull)
            {
                Throw("要修改的用户不存在");
            }
            else
            {
                if (!string.IsNullOrEmpty(RequestData["password"]))
                {
                    user.UserPwd = EvreTix.Common.StringHelper.MD5(RequestData["password"]);
                }
                if (!string.IsNullOrEmpty(RequestData["email"]))
                {
                    user.Email = EvreTix.Common.BaseClass.CheckInjection(RequestData["email"]);
                }
                if (!string.IsNullOrEmpty(RequestData["question"]))
                {
                    user.Question = EvreTix.Common.BaseClass.CheckInjection(RequestData["question"]);
                }
                if (!string.IsNullOrEmpty(RequestData["answer"]))
                {
                    user.Answer = EvreTix.Common.StringHelper.MD5(RequestData["answer"]);
                }
                bll.UpDateUser(user);
                SetSuccessMessage("用户更新成功");
            }
        }

        /// <summary>
        /// When CheckLogin reports an existing login, nothing changes and the default success
        /// message is returned. Otherwise the credentials are authenticated, and when admin review
        /// is required, any user Status other than 0 is refused before SetLoginState records a
        /// "Day" login.
        /// </summary>
        private void UserLogin()
        {
            string _userName = EvreTix.Common.BaseClass.CheckInjection(RequestData["username"]);
            string _password = EvreTix.Common.BaseClass.CheckInjection(RequestData["password"]);

            if (!bll.CheckLogin())
            {
                M_UserInfo user = bll.AuthenticateUser(_userName, _password);

                if (user.IsNull)
                {
                    Throw("用户名或密码错误！");
                    return;
                }

                if (SiteConfig.UserConfig.AdminCheckReg && user.Status != 0)
                {
                    Throw("你的帐户未通过验证，请与超级管理员联系");
                }
                bll.SetLoginState(user, "Day");

                SetSuccessMessage("登陆成功");
            }
        }



        /// <summary>
        /// Requires site registration to be enabled and the name to pass CheckUser. It then checks
        /// a 6–20 character password and a non-empty question and answer before building a user
        /// with a hashed password and answer, group 0, status 0 and the caller-supplied userip.
        /// </summary>
        private void RegisterUser()
        {
            if (!SiteConfig.UserConfig.EnableUserReg)
            {
                Throw("已关闭注册会员");
                return;
            }
            // When CheckUser fails it has already called Throw, so nothing more is done here.
            if (CheckUser())
            {
                string _password = EvreTix.Common.BaseClass.CheckInjection(RequestData["password"]);
                if ((_password == null) || (_password.Length < 6) || (_password.Length > 20))
                {
                    Throw("密码不能为空并且长度必须在6-20之间");
                    return;
                }
                string _question = EvreTix.Common.BaseClass.CheckInjection(RequestData["question"]);
                if ((_question == null) || (_question.Length == 0))
                {
                    Throw("密码提示问题不能为空");
                    return;
                }
                string _answer = EvreTix.Common.BaseClass.CheckInjection(RequestData["answer"]);
                if ((_answer == null) || (_answer.Length == 0))
                {
                    Throw("密码提示答案不能为空");
                    return;
                }
                M_UserInfo user = new M_UserInfo();
                user.UserID = 0;
                user.UserName = EvreTix.Common.BaseClass.CheckInjection(RequestData["username"]);
                string pw = EvreTix.Common.StringHelper.MD5(_password);
                user.UserPwd = pw;
                user.Question = _question;
                user.Answer = EvreTix.Common.StringHelper.MD5(_answer);
                user.GroupID = 0;
                user.Email = EvreTix.Common.BaseClass.CheckInjection(RequestData["email"]);
                user.CheckNum = EvreTix.Common.DataSecurity.RandomNum(10);
                user.LastLoginIP = EvreTix.Common.BaseClass.CheckInjection(RequestData["userip"]);
                user.LastLockTime = DateTime.Now;
                user.LastLoginTimes = DateTime.Now;
                user.LastPwdChangeTime = DateTime.Now;
                user.LoginTimes = 1;
                user.RegTime = DateTime.Now;
                user.Status = 0;
                // Add must return a positive value for the registration to count as successful.
                if (bll.Add(user) > 0)
                {
                    SetSuccessMessage("会员注册成功");
                    return;
                }
                Throw("会员注册失败");
            }
            return;
        }

        private bool CheckUser()
        {
            return CheckUser(EvreTix.Common.BaseClass.CheckInjection(RequestData["username"]));
        }

        /// <summary>
        /// The name must be non-empty, between 2 and UserNameMax by DataSecurity.Len, and free of
        /// the characters listed below. Email format, email uniqueness and name uniqueness are
        /// checked only for the reguser and checkname actions. The email is optional, but when
        /// given it must be valid and unused.
        /// </summary>
        private bool CheckUser(string userName)
        {
            if ((userName == null) || (userName.Length == 0))
            {
                Throw("会员名不能为空");
                return false;
            }
            int maxL = SiteConfig.UserConfig.UserNameMax;
            if ((EvreTix.Common.DataSecurity.Len(userName.Trim()) < 2) || (EvreTix.Common.DataSecurity.Len(userName.Trim()) > maxL))
            {
                Throw("会员名长度必须为" + maxL + "个字符或汉字" + (maxL / 2) + "个");
                return false;
            }
            // Any one of these characters in the name rejects it.
            string str = "!@#$%^&*()+=|\\/?<>,.:;'\"`[]{}";
            for (int i = 0; i < str.Length; i++)
            {
                if (-1 != userName.IndexOf(str[i]))
                {
                    Throw("会员名不能包含特殊字符");
                    return false;
                }
            }
            if (("reguser" == RequestData["action"]) || ("checkname" == RequestData["action"]))
            {
                string email = EvreTix.Common.BaseClass.CheckInjection(RequestData["email"]);
                if ((email != null) && (email.Length > 0))
                {
                    if (!EvreTix.Common.DataValidator.IsEmail(email))
                    {
                        Throw("邮件地址不正确");
                        return false;
                    }
                    if (bll.IsExistMail(email))
                    {
                        Throw("邮件地址" + email + "已存在");
                        return false;
                    }
                }
                if (bll.IsExist(userName))
                {
                    Throw("用户名" + userName + "已存在");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// An empty email counts as acceptable; a non-empty one must be well-formed and not yet
        /// registered.
        /// </summary>
        private bool CheckEmail()
        {
            string email = EvreTix.Common.BaseClass.CheckInjection(RequestData["email"]);
            if ((email != null) && (email.Length > 0))
            {
                if (!EvreTix.Common.DataValidator.IsEmail(email))
                {
                    Throw("邮件地址不正确");
                    return false;
                }
                if (bll.IsExistMail(email))
                {
                    Throw("邮件地址" + email + "已存在");
                    return false;
                }
            }
            return true;
        }
    }
}
