/*
 * Member lookups, registration writes and a cookie-based login. The login cookie holds the
 * URL-encoded user name and an MD5 of the stored password. GetLogin reloads the member by name and
 * recomputes that hash, so changing the stored password invalidates existing cookies.
 * Single-member lookups go through One, which flags IsNull when no row matched. The file also
 * covers groups, registration IP settings, base fields, sensitive-word masking and invitation
 * records.
 */
using System;
using System.Data;
using System.Web;
using EvreTix.Common;
using EvreTix.Model;

namespace EvreTix.BLL
{
    /// <summary>
    /// 会员（ZL_User、ZL_UserBase）与登录 Cookie
    /// </summary>
    public class B_User
    {
        const string CookieName = "UserState";

        static M_UserInfo One(string where, params object[] args)
        {
            // The where fragment is appended after "where", and args fill @p0, @p1 and so on. With
            // no row, Get returns a new model.
            M_UserInfo user = DBHelper.Get<M_UserInfo>("select * from ZL_User where " + where, args);
            // A missing row leaves UserID at 0, so any row whose UserID is 0 would also count as
            // IsNull.
            user.IsNull = user.UserID == 0;
            return user;
        }

        /// <summary>
        /// 当前登录会员；未登录时为 UserID 为 0 的空模型
        /// </summary>
        public M_UserInfo GetLogin()
        {
            // This reads the current request, so it only works inside a web request.
            HttpCookie cookie = HttpContext.Current.Request.Cookies[CookieName];
            if (cookie != null && !string.IsNullOrEmpty(cookie["UserName"]))
            {
                M_UserInfo user = GetUserByName(HttpUtility.UrlDecode(cookie["UserName"]));
                // The cookie's Password must equal MD5 of the UserPwd column. That column already
                // holds an MD5 hex string (see AuthenticateUser), so the cookie carries a hash of
                // that hash.
                if (!user.IsNull && StringHelper.MD5(user.UserPwd) == cookie["Password"])
                {
                    return user;
                }
            }
            // IsNull is not set on this fresh model, which is why callers such as CheckLogin test
            // UserID instead.
            return new M_UserInfo();
        }

        public bool CheckLogin()
        {
            return GetLogin().UserID > 0;
        }

        public void SetLoginState(M_UserInfo user, string saveTime)
        {
            HttpCookie cookie = new HttpCookie(CookieName);
            cookie["UserName"] = HttpUtility.UrlEncode(user.UserName);
            cookie["Password"] = StringHelper.MD5(user.UserPwd);
            // Only "Day" sets an expiry one day ahead. Any other value leaves Expires unset, which
            // makes a session cookie.
            if (saveTime == "Day")
            {
                cookie.Expires = DateTime.Now.AddDays(1);
            }
            HttpContext.Current.Response.Cookies.Add(cookie);
        }

        public void ClearCookie()
        {
            HttpCookie cookie = new HttpCookie(CookieName);
            // An expiry in the past makes the browser discard the cookie, and the new cookie
            // carries no user values.
            cookie.Expires = DateTime.Now.AddDays(-1);
            HttpContext.Current.Response.Cookies.Add(cookie);
        }

        /// <summary>
        /// 用户名与明文密码验证；不符时 IsNull
        /// </summary>
        public M_UserInfo AuthenticateUser(string name, string pwd)
        {
            // The plain password is hashed with MD5 (UTF-8, lowercase hex) before comparing, so
            // UserPwd is stored in that form.
            return One("UserName=@p0 and UserPwd=@p1", name, StringHelper.MD5(pwd));
        }

        public int Add(M_UserInfo user)
        {
            // The new ID is written back onto user, so the caller can use it right away, for
            // example for the ZL_UserBase row.
            user.UserID = DBHelper.Insert("ZL_User", user, "UserID");
            return user.UserID;
        }

        public bool AddBase(M_Uinfo info)
        {
            // keepKey is true, so the model's UserId is inserted as is and the key sequence is
            // then moved past the largest ID.
            return DBHelper.Insert("ZL_UserBase", info, "UserId", true) > 0;
        }

        public bool UpDateUser(M_UserInfo user)
        {
            return DBHelper.Update("ZL_User", user, "UserID");
        }

        public M_UserInfo GetUserByUserID(int id)
        {
            return One("UserID=@p0", id);
        }

        public M_UserInfo GetUserByName(string name)
        {
            return One("UserName=@p0", name);
        }

        public M_UserInfo GetUserIDByUserName(string name)
        {
            // Despite the name, this returns the whole member model.
            return GetUserByName(name);
        }

        public M_UserInfo GetSelectByEmail(string mail)
        {
            return One("Email=@p0", mail);
        }

        public bool IsExist(string name)
        {
            return !GetUserByName(name).IsNull;
        }

        public bool IsExistMail(string mail)
        {
            return !GetSelectByEmail(mail).IsNull;
        }

        /// <summary>
        /// 该 IP 在时间段内已有会员注册时为 false
        /// </summary>
        public bool GetRegisterIP(string ip, DateTime from, DateTime to)
        {
            // The result is true when no member registered from this IP in the range. BETWEEN
            // includes both end points.
            return Convert.ToInt32(DBHelper.Scalar("select count(*) from ZL_User where RegisterIP=@p0 and RegTime between @p1 and @p2", ip, from, to)) == 0;
        }

        /// <summary>
        /// 删除名单中的会员，名单为 in (...) 中的引号列表
        /// </summary>
        public bool DelUserByName(string names)
        {
            // The list is spliced in raw and must already be quoted, for example "'a','b'". An
            // empty string gives "in ()", which PostgreSQL rejects.
            return DBHelper.Exec("delete from ZL_User where UserName in (" + names + ")") > 0;
        }

        public bool UpdatePageId(int userId, int pageId)
        {
            // The result is false when no member has this ID.
            return DBHelper.Exec("update ZL_User set PageId=@p0 where UserID=@p1", pageId, userId) > 0;
        }

        public bool UpdateRebatesBalance(int userId, double balance)
        {
            return DBHelper.Exec("update ZL_User set RebatesBalance=@p0 where UserID=@p1", balance, userId) > 0;
        }

        public bool UpdateSiteRebatesBalance(int userId, double balance)
        {
            return DBHelper.Exec("update ZL_User set SiteRebateBalance=@p0 where UserID=@p1", balance, userId) > 0;
        }
    }

    public class B_Group
    {
        public int DefaultGroupID()
        {
            // The first default group by GroupID is chosen. When none exists the scalar is null,
            // and the result is 0.
            return DataConverter.CLng(DBHelper.Scalar("select GroupID from ZL_Group where IsDefault=1 order by GroupID limit 1"));
        }

        public M_Group GetByID(int id)
        {
            return DBHelper.Get<M_Group>("select * from ZL_Group where GroupID=@p0", id);
        }
    }

    public class B_UserRegisterIP
    {
        public static M_UserRegisterIP GetRegisterIPAll()
        {
            // The first row is taken with no ordering, and a blank model is returned if the table
            // is empty.
            return DBHelper.Get<M_UserRegisterIP>("select * from ZL_UserRegisterIP limit 1");
        }
    }

    public class B_UserBaseField
    {
        public DataTable Select_All()
        {
            return DBHelper.Query("select * from ZL_UserBaseField order by OrderID");
        }
    }

    public class B_Sensitivity
    {
        /// <summary>
        /// 敏感词替换为等长的 *
        /// </summary>
        public string ProcessSen(string text)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            // Keywords are reloaded on every call and applied in table order. Replace is
            // case-sensitive and also hits substrings, so "bad" turns "badge" into "***ge".
            foreach (DataRow dr in DBHelper.Query("select keyname from ZL_Sensitivity").Rows)
            {
                string word = dr[0].ToString();
                // An empty keyword is skipped because string.Replace throws on an empty search
                // string.
                if (word != "")
                {
                    text = text.Replace(word, new string('*', word.Length));
                }
            }
            return text;
        }
    }

    public class B_InviteRecord
    {
        public M_InviteRecord GetSelByRuid(int recommUserId)
        {
            // Only the first record for the recommending member is returned.
            return DBHelper.Get<M_InviteRecord>("select * from ZL_InviteRecord where RecommUserId=@p0", recommUserId);
        }

        public int GetInsert(M_InviteRecord model)
        {
            return DBHelper.Insert("ZL_InviteRecord", model, "id");
        }
    }
}
