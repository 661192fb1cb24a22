/*
 * Drives the partner member API over HTTP and checks both its XML answers and the rows it leaves
 * in ZL_User. Call builds and signs each XML request, posts it to Api.aspx and reads status and
 * message back from a gb2312 answer. Register wraps the reguser action and asserts success before
 * the test goes on. Points reads GetUserPoints.aspx through the same client, so it shows whether
 * the cookie from an earlier login is still held.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace EvreTix.Tests
{
    public class ApiTests
    {
        readonly Site site = new Site();

        /// <summary>
        /// Runs once before any test of the class; without the code-pages provider,
        /// Encoding.GetEncoding("gb2312") in Call throws on .NET Core.
        /// </summary>
        static ApiTests()
        {
            // Api.aspx answers XML posts in gb2312
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// The syskey of the XML form is the 16 middle characters (index 8 to 23) of the
        /// 32-character hex MD5 of the name joined with Site.SysKey; the GET form also accepts the
        /// full digest.
        /// </summary>
        static string Key(string name) => Site.Md5(name + Site.SysKey).Substring(8, 16);

        /// <summary>Posts the partner XML; returns (status, message) of the answer.</summary>
        static (string status, string message) Call(Site client, string action, string name, string fields = "", string key = null, string appid = "other")
        {
            // Fields are appended as raw text with no escaping, which lets a test pass broken
            // markup; key replaces the computed syskey and appid replaces the default "other".
            string xml = "<root><appid>" + appid + "</appid><action>" + action + "</action><syskey>" + (key ?? Key(name))
                + "</syskey><username>" + name + "</username>" + fields + "</root>";
            // The body is taken as bytes so that the gb2312 decoding below is chosen by the test
            // and not by whatever charset the response declares.
            byte[] bytes = client.Send(HttpMethod.Post, "/API/Api.aspx", xml).Content.ReadAsByteArrayAsync().Result;
            XElement root = XDocument.Parse(Encoding.GetEncoding("gb2312").GetString(bytes)).Root;
            // Only status and body/message are compared; an answer missing either element throws
            // here and fails the test.
            return (root.Element("status").Value, root.Element("body").Element("message").Value);
        }

        /// <summary>
        /// The default password has six characters, the shortest length reguser accepts; a
        /// five-character one is refused further down.
        /// </summary>
        static string RegFields(string mail, string pwd = "secret1") =>
            "<password>" + pwd + "</password><email>" + mail + "</email><question>q1</question><answer>a1</answer>";

        /// <summary>
        /// Asserts the exact success pair, so a failed registration stops the test here; the mail
        /// is built from the name.
        /// </summary>
        static string Register(Site client, string name, string pwd = "secret1")
        {
            Assert.Equal(("0", "会员注册成功"), Call(client, "reguser", name, RegFields(name + "@example.com", pwd)));
            return name;
        }

        /// <summary>
        /// Counts rows by exact UserName; tests use it to prove that a refused or check-only call
        /// left no row.
        /// </summary>
        static long Count(string name) => (long)Site.Db("select count(*) from ZL_User where UserName=@p0", name);

        /// <summary>
        /// Defaults to the test's shared client, so the cookie from an earlier login travels along;
        /// a new Site has no such cookie.
        /// </summary>
        string Points(Site client = null) => (client ?? site).Get("/API/GetUserPoints.aspx");

        [Fact]
        public void RegUserStoresTheMember()
        {
            string name = Register(site, Site.Unique("reg"), "secret9");
            var row = Site.Row("select * from ZL_User where UserName=@p0", name);
            // The password and the answer are stored as MD5 hex of the plain text, the question is
            // kept as sent, and a new member starts with status 0.
            Assert.Equal(Site.Md5("secret9"), row["userpwd"]);
            Assert.Equal(Site.Md5("a1"), row["answer"]);
            Assert.Equal("q1", row["question"]);
            Assert.Equal(name + "@example.com", row["email"]);
            Assert.Equal(0, row["status"]);
        }

        [Fact]
        public void CheckNameAndCheckEmailCreateNothing()
        {
            string name = Site.Unique("chk");
            // Both checks answer 0 for a free name and mail, yet Count below proves that neither
            // one inserted a row.
            Assert.Equal("0", Call(site, "checkname", name, "<email>" + name + "@example.com</email>").status);
            Assert.Equal("0", Call(site, "checkemail", name, "<email>" + name + "@example.com</email>").status);
            Assert.Equal(0L, Count(name));
            // A dot counts as a special character in a name; a one-letter name is refused too,
            // though its message is not pinned.
            Assert.Equal(("1", "Api接口错误信息:会员名不能包含特殊字符"), Call(site, "checkname", name + ".x"));
            Assert.Equal("1", Call(site, "checkname", "a").status);
            Assert.Equal(("1", "Api接口错误信息:邮件地址不正确"), Call(site, "checkemail", name, "<email>nomail</email>"));
        }

        [Fact]
        public void LoginSetsTheCookieThatGetUserPointsHonours()
        {
            string name = Register(site, Site.Unique("pts"));
            Site.Db("update ZL_User set UserPoint=7 where UserName=@p0", name);
            Site.Db("insert into DZ_Members (username, credits) values (@p0, 5)", name);
            // Before login the same client gets 0, so the later 12 comes from the login cookie:
            // UserPoint 7 plus credits 5.
            Assert.Equal("0", Points());
            Assert.Equal(("0", "登陆成功"), Call(site, "login", name, "<password>secret1</password>"));
            Assert.Equal("12", Points());
            // A fresh client has no cookie and still sees 0 after the other client has logged in.
            Assert.Equal("0", Points(new Site()));
        }

        [Fact]
        public void LogoutClearsTheCookie()
        {
            string name = Register(site, Site.Unique("out"));
            Site.Db("update ZL_User set UserPoint=3 where UserName=@p0", name);
            Call(site, "login", name, "<password>secret1</password>");
            Assert.Equal("3", Points());
            // Logout needs only the name and syskey, with no password; afterwards the same
            // client's points fall back to 0.
            Assert.Equal(("0", "成功退出"), Call(site, "logout", name));
            Assert.Equal("0", Points());
        }

        [Fact]
        public void GetFormLogsInAndWithoutPasswordLogsOut()
        {
            // Registered through a separate client, so this test's client holds no cookie until
            // the GET login.
            string name = Register(new Site(), Site.Unique("get"));
            Site.Db("update ZL_User set UserPoint=4 where UserName=@p0", name);
            // The GET form accepts the full 32-character MD5 as syskey, and with username and
            // password in the query it logs in.
            site.Get("/API/Api.aspx?syskey=" + Site.Md5(name + Site.SysKey) + "&username=" + name + "&password=secret1&savecookie=1");
            Assert.Equal("4", Points());
            // The 16-character key with no password logs the client out instead.
            site.Get("/API/Api.aspx?syskey=" + Key(name) + "&username=" + name);
            Assert.Equal("0", Points());
            // A wrong syskey gets the wrong-security-code message and sets no cookie.
            Assert.Contains("安全码不正确", site.Get("/API/Api.aspx?syskey=0123456789abcdef&username=" + name + "&password=secret1"));
            Assert.Equal("0", Points());
        }

        [Fact]
        public void UpdateChangesPasswordMailQuestionAnswer()
        {
            string name = Register(site, Site.Unique("upd"));
            // update changes all four fields at once; the answer is stored hashed as at
            // registration, while the question is kept as plain text.
            Assert.Equal(("0", "用户更新成功"), Call(site, "update", name,
                "<password>newpass1</password><email>" + name + "@new.com</email><question>q2</question><answer>a2</answer>"));
            var row = Site.Row("select * from ZL_User where UserName=@p0", name);
            Assert.Equal(name + "@new.com", row["email"]);
            Assert.Equal("q2", row["question"]);
            Assert.Equal(Site.Md5("a2"), row["answer"]);
            // The old password now fails with status 1 and the new one logs in.
            Assert.Equal("1", Call(site, "login", name, "<password>secret1</password>").status);
            Assert.Equal("0", Call(site, "login", name, "<password>newpass1</password>").status);
        }

        [Fact]
        public void DeleteRemovesTheListedMembers()
        {
            string a = Register(site, Site.Unique("dla")), b = Register(site, Site.Unique("dlb")), c = Register(site, Site.Unique("dlc"));
            // delete takes a comma-separated list in the username element; only the listed members
            // are removed and c stays.
            Assert.Equal(("0", "删除成功"), Call(site, "delete", a + "," + b));
            Assert.Equal(0L, Count(a));
            Assert.Equal(0L, Count(b));
            Assert.Equal(1L, Count(c));
        }

        [Fact]
        public void LoginFormCarriesTheEncodedValues()
        {
            // Quote, less-than and ampersand are URL-encoded here and must come back HTML-encoded
            // as &quot;, &lt; and &amp; inside the form's value attributes.
            string page = site.Get("/API/login.aspx?username=" + WebUtility.UrlEncode("a\"b<1") + "&password=" + WebUtility.UrlEncode("p&q"));
            // The search starts at the postconet div, the control declared in the designer file,
            // so only the form rendered inside it is checked.
            int div = page.IndexOf("<div id=\"postconet\">");
            Assert.True(div >= 0);
            Assert.Contains("<form id=\"bbsaction\" name=\"bbsaction\" action=\"http://127.0.0.1/bbs/logging.php?action=login&amp;loginsubmit=yes\" method=\"post\">"
                + "<input name=\"username\" value=\"a&quot;b&lt;1\" type=\"text\" /><input name=\"password\" value=\"p&amp;q\" type=\"password\" />", page.Substring(div));
        }

        [Fact]
        public void WrongSysKeyAndUnknownAppIdAreRefused()
        {
            string name = Site.Unique("key");
            // The key is signed for a different name and so fails for this one; an unknown appid
            // is quoted back in the message.
            Assert.Equal(("1", "Api接口错误信息:安全码不正确"), Call(site, "reguser", name, RegFields(name + "@example.com"), key: Key(name + "x")));
            Assert.Equal(("1", "Api接口错误信息:程序标识 “nobody”不正确"), Call(site, "reguser", name, RegFields(name + "@example.com"), appid: "nobody"));
            // Neither of the refused reguser calls created the member.
            Assert.Equal(0L, Count(name));
            Assert.Equal(("1", "Api接口错误信息:处理请求时出错"), Call(site, "checkname", name, "<unclosed>")); // a malformed body
        }

        [Fact]
        public void RegUserRefusesTakenNameTakenMailAndShortPassword()
        {
            string taken = Register(site, Site.Unique("tkn"));
            // A taken name is refused even with a fresh mail, and Count stays 1.
            Assert.Equal(("1", "Api接口错误信息:用户名" + taken + "已存在"), Call(site, "reguser", taken, RegFields(taken + "@other.com")));
            Assert.Equal(1L, Count(taken));
            string name = Site.Unique("new");
            // A taken mail is refused for a fresh name, and checkemail reports the same mail with
            // status 1.
            Assert.Equal(("1", "Api接口错误信息:邮件地址" + taken + "@example.com已存在"), Call(site, "reguser", name, RegFields(taken + "@example.com")));
            Assert.Equal("1", Call(site, "checkemail", name, "<email>" + taken + "@example.com</email>").status);
            // Five characters is below the 6-20 range; none of the three refusals left a row for
            // name.
            Assert.Equal(("1", "Api接口错误信息:密码不能为空并且长度必须在6-20之间"), Call(site, "reguser", name, RegFields(name + "@example.com", "12345")));
            Assert.Equal(0L, Count(name));
        }

        [Fact]
        public void WrongPasswordAndMissingMemberAreRefused()
        {
            string name = Register(site, Site.Unique("bad"));
            // A failed login sets no cookie, as Points still answers 0.
            Assert.Equal(("1", "Api接口错误信息:用户名或密码错误！"), Call(site, "login", name, "<password>wrong12</password>"));
            Assert.Equal("0", Points());
            string missing = Site.Unique("mis");
            // An update for an unknown member is refused and does not create that member.
            Assert.Equal(("1", "Api接口错误信息:要修改的用户不存在"), Call(site, "update", missing, "<password>newpass1</password>"));
            Assert.Equal(0L, Count(missing));
        }
    }
}
