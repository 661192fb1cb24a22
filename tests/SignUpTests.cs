/*
 * Drives the sign-up endpoints over HTTP and checks what they leave in the database and in the
 * mail sink's log. xUnit builds a new instance for each test, so each test has its own Site, and
 * that Site's cookies carry the session from ReadCode to Register. ReadCode reads the code image
 * pixel by pixel, Register posts the form, MailTo pulls the decoded body of the newest mail to an
 * address, and NewMember writes members straight into ZL_User for the inviter and merchant cases.
 * Site.Unique names keep rows from different runs apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace EvreTix.Tests
{
    public class SignUpTests
    {
        readonly Site site = new Site();


        /// <summary>Reads the code image as a person would: four seven-segment digits, 20 pixels apart.</summary>
        string ReadCode()
        {
            byte[] bmp = site.Http.GetByteArrayAsync(Site.Url + "/API/ValidateCode.aspx").Result;
            // BMP header fields, all little-endian 32-bit: the pixel data offset is at byte 10,
            // the width at 18 and the height at 22.
            int offset = BitConverter.ToInt32(bmp, 10), w = BitConverter.ToInt32(bmp, 18), h = BitConverter.ToInt32(bmp, 22);
            // Bits per pixel sit at byte 28. Rows are padded to whole 4-byte groups: a width of 81
            // at 24 bits gives 3 bytes per pixel and a stride of (243+3)/4*4 = 244.
            int bytes = BitConverter.ToInt16(bmp, 28) / 8, stride = (w * bytes + 3) / 4 * 4;
            // Rows are stored bottom-up, hence h-1-y. Byte +2 is the red channel of a BGR pixel,
            // and a value below 128 counts as dark.
            bool Dark(int x, int y) => bmp[offset + (h - 1 - y) * stride + x * bytes + 2] < 128;
            // Seven sample points inside one 20-pixel digit cell; point s sets bit s of the
            // pattern when it is dark.
            var probes = new[] { (9, 4), (15, 10), (15, 22), (9, 28), (2, 22), (2, 10), (9, 16) };
            var digits = new[] { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F };
            // For digit i, the probes shift by i*20 and their bits are summed. The digit is that
            // pattern's index in digits, so a pattern with no match comes out as -1 in the text.
            return string.Concat(Enumerable.Range(0, 4).Select(i =>
                Array.IndexOf(digits, probes.Select((p, s) => Dark(i * 20 + p.Item1, p.Item2) ? 1 << s : 0).Sum())));
        }

        /// <summary>
        /// Posts mail and SendVcode; entries in more are copied in afterwards and can override
        /// those two. query is appended to the path, as in "?SendID=42". Returns the raw body, such
        /// as "succeed" or a pair like "true|false".
        /// </summary>
        string Register(string mail, string code, string query = "", Dictionary<string, string> more = null)
        {
            var form = new Dictionary<string, string> { ["mail"] = mail, ["SendVcode"] = code };
            foreach (var kv in more ?? new Dictionary<string, string>()) form[kv.Key] = kv.Value;
            return site.PostForm("/API/ChackReg.aspx" + query, form);
        }

        /// <summary>The body of the last mail to the address, decoded.</summary>
        static string MailTo(string address)
        {
            string log = Site.MailLog();
            // LastIndexOf picks the newest mail to the address when several are logged; if none is
            // logged, the method returns null.
            int at = log.LastIndexOf("b'To: " + address + "'");
            if (at < 0) return null;
            // The message runs from its To line up to the next END MESSAGE marker.
            string msg = log.Substring(at, log.IndexOf("END MESSAGE", at) - at);
            // Body lines follow the first empty b'' line. Each kept line is a quoted bytes
            // literal; its b prefix and quotes are trimmed off, and the pieces are joined.
            string body = string.Concat(msg.Substring(msg.IndexOf("b''")).Split('\n').Skip(1)
                .Where(l => l.StartsWith("b'")).Select(l => l.Trim().Trim('b', '\'')));
            return Encoding.UTF8.GetString(Convert.FromBase64String(body));
        }

        int NewMember(string name, string plain, int status = 0, int pageId = 0) => (int)Site.Db(
            "insert into ZL_User (UserName, UserPwd, Email, Status, PageId, UserPoint, RegisterIP, RegTime) values (@p0, @p1, @p0 || '@example.com', @p2, @p3, 0, '10.9.9.9', now() - interval '10 days') returning UserID",
            name, Site.Md5(plain), status, pageId);

        [Fact]
        public void MailRegistrationWithInviterCreditsInviterAndSendsCheckMail()
        {
            int inviter = NewMember(Site.Unique("inv"), "secret1");
            string mail = Site.Unique("m") + "@example.com";
            Assert.Equal("succeed", Register(mail, ReadCode(), "?SendID=" + inviter));

            // A mail sign-up uses the address itself as UserName.
            var user = Site.Row("select * from ZL_User where UserName=@p0", mail);
            Assert.Equal(mail, user["Email"]);
            // A fresh mail sign-up starts with 10 in Purse, 100 points and 5 experience.
            Assert.Equal(10.0, user["Purse"]);
            Assert.Equal(100.0, user["UserPoint"]);
            Assert.Equal(5, user["UserExp"]);
            Assert.Equal(1L, Site.Db("select count(*) from ZL_UserBase where UserId=@p0", user["UserID"]));
            Assert.Equal(inviter, Site.Db("select userid from ZL_InviteRecord where RecommUserId=@p0", user["UserID"]));
            Assert.Equal(50.0, Site.Db("select UserPoint from ZL_User where UserID=@p0", inviter)); // PromotionType 2: points
            // The check mail must carry the CheckNum stored for the new user.
            Assert.Contains("CheckNum=" + user["CheckNum"], MailTo(mail));
        }

        [Fact]
        public void TakenOrMalformedMailAndWrongCodeAreRefused()
        {
            string taken = Site.Unique("t") + "@example.com";
            string code = ReadCode();
            Assert.Equal("succeed", Register(taken, code));
            Assert.Equal("true|false", Register(Site.Unique("t") + "@example.com", code)); // a code serves once
            // Answers read mail status first, then code status. false marks a taken address and
            // error a malformed one; a second field of true means the code was accepted.
            Assert.Equal("false|true", Register(taken, ReadCode()));
            Assert.Equal("error|true", Register("not-a-mail", ReadCode()));
            // Fetches a new image so the session holds an unused code, and abcd is then checked
            // against a live code.
            ReadCode();
            string mail = Site.Unique("w") + "@example.com";
            Assert.Equal("true|false", Register(mail, "abcd"));
            // A refused sign-up must leave no user row.
            Assert.Null(Site.Db("select UserID from ZL_User where UserName=@p0", mail));
        }

        [Fact]
        public void RegisterIpLimitAndInjectionTextAreRefused()
        {
            string mail = Site.Unique("ip") + "@example.com";
            Site.Db("insert into ZL_User (UserName, RegisterIP, RegTime) values (@p0, '127.0.0.1', now())", Site.Unique("recent"));
            // These settings (IsLimit=0, a 24-hour LimitTime, IsIPpart=0) are the ones under which
            // the planted row blocks this sign-up.
            Site.Db("update ZL_UserRegisterIP set IsLimit=0, LimitTime=24, IsIPpart=0");
            try
            {
                Assert.Contains("同一IP不能重复注册", Register(mail, ReadCode()));
            }
            finally
            {
                // Restores IsLimit=1 even when the assertion fails, because later tests share the
                // database and would otherwise be refused.
                Site.Db("update ZL_UserRegisterIP set IsLimit=1");
            }
            // A sign text full of quotes and SQL must not produce a successful registration, and
            // no row may appear for the mail.
            var injected = new Dictionary<string, string> { ["txt_Sign"] = "x'; drop table ZL_User; --" };
            Assert.DoesNotContain("succeed", Register(mail, ReadCode(), "", injected));
            Assert.Null(Site.Db("select UserID from ZL_User where UserName=@p0", mail));
        }

        [Fact]
        public void MerchantRegistersMemberWithYellowPage()
        {
            string merchant = Site.Unique("mer"), member = Site.Unique("mem");
            // A random page ID from 900000 to 999998, since Next(99999) returns 0 to 99998.
            int merchantPage = 900000 + new Random().Next(99999);
            int merchantId = NewMember(merchant, "merpass1", 0, merchantPage);
            // The merchant's own page row, matching the PageId stored on the merchant.
            Site.Db("insert into ZL_Page (ID, UserID, UserName) values (@p0, @p1, @p2)", merchantPage, merchantId, merchant);

            Assert.Equal("添加成功", site.Get($"/API/RegisterApi.aspx?merid={merchant}&merpass=merpass1&username={member}&pass=pw123456&mail={member}@example.com&regTime=2026-12-01"));

            var user = Site.Row("select * from ZL_User where UserName=@p0", member);
            Assert.Equal(Site.Md5("pw123456"), user["UserPwd"]);
            // The content row, the ZL_P_Page row behind its ItemID, the member's ZL_Page row and a
            // URL rewrite must all point at each other. The rewrite maps ~/name to a path ending
            // in ID=GeneralID.
            var content = Site.Row("select * from ZL_CommonModel where Title=@p0", member + "的黄页信息");
            Assert.Equal(user["UserID"], Site.Db("select UserID from ZL_P_Page where ID=@p0", content["ItemID"]));
            var page = Site.Row("select * from ZL_Page where UserID=@p0", user["UserID"]);
            Assert.Equal(content["GeneralID"], page["CommonModelID"]);
            Assert.Equal(merchantId, page["ParentUserID"]);
            Assert.Equal(page["ID"], user["PageId"]);
            Assert.Equal("~/" + member, Site.Db("select LookFor from ZL_URLRewriter where SendTo like @p0 and UserID=@p1", "%ID=" + content["GeneralID"], user["UserID"]));
            // The same MD5 is also written into both forum user tables.
            Assert.Equal(Site.Md5("pw123456"), Site.Db("select UserPassword from ZL_BBS_Users where UserName=@p0", member));
            Assert.Equal(Site.Md5("pw123456"), Site.Db("select password from DZ_Members where username=@p0", member));
        }

        [Fact]
        public void MerchantErrors()
        {
            string merchant = Site.Unique("mer"), locked = Site.Unique("lock"), member = Site.Unique("mem");
            NewMember(merchant, "merpass1");
            // Status 1 is what makes this merchant refused as locked.
            NewMember(locked, "merpass1", 1);
            string Call(string merid, string pass, string username) =>
                site.Get($"/API/RegisterApi.aspx?merid={merid}&merpass={pass}&username={username}&pass=pw123456");
            Assert.Equal("您的用户名不存在", Call(Site.Unique("none"), "merpass1", member));
            Assert.Equal("您的密码错误!", Call(merchant, "wrong", member));
            Assert.Equal("你的帐户未通过验证或被锁定，请与网站管理员联系", Call(locked, "merpass1", member));
            // A valid merchant asking for an existing username, here the locked member's, is
            // refused as taken.
            Assert.Equal("帐号已存在", Call(merchant, "merpass1", locked));
            // None of the failed calls may create the member.
            Assert.Null(Site.Db("select UserID from ZL_User where UserName=@p0", member));
        }
    }
}
