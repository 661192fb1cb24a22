/*
 * Drives the site-group sync endpoint by posting XML encoded with XOR and Base64, then checks the
 * effects in the database, the config file and the mail log. Pass registers a licence row for the
 * site's own address, Info wraps content in a licence built from that row, and Entry makes a
 * send-list row whose L_ID, sent as lid, is the row the returned answer updates. InfoClass and
 * istype choose the operation: storing content, putting out nodes, models, content or programs,
 * queueing, member registration and login. WithConfig changes Config/Site.config for one call and
 * restores it afterwards.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace EvreTix.Tests
{
    /// <summary>Site-group sync: the site is its own main site, so the answers it sends come back to it.</summary>
    public class SitePortApiTests
    {
        readonly Site site = new Site();
        static readonly Random random = new Random();

        // the protocol's encoding: UTF-8 bytes XOR key, Base64 (bodies use key "111", licences the site pass's Pas)
        static string Enc(string text, string key)
        {
            byte[] b = Encoding.UTF8.GetBytes(text), k = Encoding.UTF8.GetBytes(key);
            // The key repeats over the text: with key "111", byte i is XORed with key byte i % 3.
            for (int i = 0; i < b.Length; i++) b[i] ^= k[i % k.Length];
            return Convert.ToBase64String(b);
        }

        /// <summary>
        /// Every call posts its whole XML body, encoded with key "111", as the request content.
        /// </summary>
        string Call(string method, string xml) => site.Post("/API/SitePortApi.aspx?Method=" + method, Enc(xml, "111"));

        /// <summary>
        /// The licence is the pass ID, a bar, then "acc|password" encoded with key k9, matching the
        /// account, password and Pas that Pass stores. Any pwd other than the stored one yields a
        /// licence the site refuses.
        /// </summary>
        string Info(int sid, string content, string pwd = "secret") =>
            Call("Getinfo", $"<xml><SiteLicense>{sid}|{Enc("acc|" + pwd, "k9")}</SiteLicense><InfoContent>{content}</InfoContent></xml>");

        /// <summary>
        /// SiteIP is the host and port of Url, and the pass is valid until now plus end, so "-1
        /// day" makes one that has already expired. Returns S_ID.
        /// </summary>
        static int Pass(string end = "1 day") => (int)Site.Db(
            "insert into ZL_SitePas (SiteAccount,SitePas,PasType,Pas,SiteIP,endTime,states) values ('acc','secret','1','k9',@p0,now()+@p1::interval,1) returning S_ID",
            new Uri(Site.Url).Authority, end);

        /// <summary>
        /// A send-list row for answers to mark; its L_ID goes into requests as lid.
        /// </summary>
        static int Entry() => (int)Site.Db("insert into ZL_SendList (Lcontent,Ltype,Lstate,SID,FID) values ('t',1,1,'1',0) returning L_ID");

        /// <summary>
        /// Random IDs from 900000000 to 999999999, well within int range, so separate tests rarely
        /// pick the same one.
        /// </summary>
        static int Id() => 900000000 + random.Next(100000000);

        /// <summary>
        /// The column name is pasted into the SQL, so only literal names belong here. A row whose
        /// column is null comes back as DBNull.Value.
        /// </summary>
        static object Col(string col, int lid) => Site.Db("select " + col + " from ZL_SendList where L_ID=@p0", lid);

        static void WithConfig(Func<string, string> change, Action act) => Site.WithFile("Config/Site.config", change, act);

        [Fact]
        public void GoodLicenceStoresContentAndMainAnsWerUpdatesTheEntry()
        {
            int sid = Pass(), lid = Entry(), gid = Id();
            // InfoClass 1 with istype 1 stores the Table as a content row under its given
            // GeneralID. The site answers itself, and that answer sets Lresult and MainDone on the
            // lid row.
            Assert.Equal("True", Info(sid, $"<InfoClass>1</InfoClass><ServerType>Server</ServerType><istype>1</istype><SID>{sid}</SID><lid>{lid}</lid><Table><GeneralID>{gid}</GeneralID><NodeID>3</NodeID><Title>Hello</Title></Table>"));
            Assert.Equal("Hello", Site.Db("select Title from ZL_CommonModel where GeneralID=@p0", gid));
            Assert.Equal("True", Col("Lresult", lid));
            Assert.Equal(1, Col("MainDone", lid));
        }

        [Fact]
        public void SyncedKeyMovesTheNumberingOnForRegistrations()
        {
            // The next number the sequence will hand out: last_value if the sequence has not been
            // called yet, otherwise one more. For example, last_value 40 with is_called true gives
            // 41.
            int sid = Pass(), gid = Convert.ToInt32(Site.Db("select last_value + is_called::int from zl_commonmodel_generalid_seq"));
            // Syncing a row with exactly that key would clash with the next insert unless the sync
            // moves the sequence past it.
            Assert.Equal("True", Info(sid, $"<InfoClass>1</InfoClass><ServerType>Server</ServerType><istype>1</istype><Table><GeneralID>{gid}</GeneralID><Title>Synced</Title></Table>"));
            string merchant = Site.Unique("mer"), member = Site.Unique("mem");
            Site.Db("insert into ZL_User (UserName, UserPwd, Status) values (@p0, @p1, 0)", merchant, Site.Md5("merpass1"));
            Assert.Equal("添加成功", site.Get($"/API/RegisterApi.aspx?merid={merchant}&merpass=merpass1&username={member}&pass=pw123456"));
            // The registration's content row must be numbered above the synced key.
            Assert.True((int)Site.Db("select GeneralID from ZL_CommonModel where Title=@p0", member + "的黄页信息") > gid);
        }

        [Fact]
        public void AnswerMethodsMarkTheEntry()
        {
            int go = Entry(), child = Entry(), other = Entry();
            Pass(); // answers come from a registered site, ChildGO from the main site
            Call("ChildGO", $"<xml><return>False</return><lid>{go}</lid></xml>");
            Call("ChildAnsWer", $"<xml><return>True</return><lid>{child}</lid></xml>");
            // ChildGO records the returned text in Lresult and leaves both done flags at 0.
            // ChildAnsWer records the text and also sets ChildDone.
            Assert.Equal(new object[] { "False", 0, 0 }, new[] { Col("Lresult", go), Col("MainDone", go), Col("ChildDone", go) });
            Assert.Equal(new object[] { "True", 0, 1 }, new[] { Col("Lresult", child), Col("MainDone", child), Col("ChildDone", child) });
            WithConfig(s => s.Replace("http://127.0.0.1:", "http://127.0.0.2:"), () => Call("ChildGO", $"<xml><return>False</return><lid>{other}</lid></xml>"));
            Assert.Equal(DBNull.Value, Col("Lresult", other));
        }

        [Fact]
        public void RefusedCallersAnswerFalse()
        {
            int good = Pass(), old = Pass("-1 day"), gid = Id();
            string body = $"<InfoClass>1</InfoClass><ServerType>Server</ServerType><istype>1</istype><Table><GeneralID>{gid}</GeneralID></Table>";
            // A wrong password and an expired pass both get False, and nothing is stored under
            // gid.
            Assert.Equal("False", Info(good, body, "wrong"));
            Assert.Equal("False", Info(old, body));
            Assert.Equal(0L, Site.Db("select count(*) from ZL_CommonModel where GeneralID=@p0", gid));
            // a child site takes calls only from the address in ServerApiUrl
            int node = (int)Site.Db("insert into ZL_Node (NodeName) values ('Client') returning NodeID");
            string put = $"<InfoClass>2</InfoClass><istype>2</istype><nodeid>{node}</nodeid>";
            // Builds a config change that turns the site into a Client and sets ServerApiUrl to
            // url.
            Func<string, Func<string, string>> client = url => s => Regex.Replace(s.Replace(">Server<", ">Client<"), "<ServerApiUrl>.*</ServerApiUrl>", "<ServerApiUrl>" + url + "</ServerApiUrl>");
            // With its own address as ServerApiUrl, the request is taken and the node list ends in
            // True; with any other address it gets False.
            WithConfig(client("http://127.0.0.1/API/SitePortApi.aspx"), () => Assert.EndsWith("</nodees>True", Info(0, put)));
            WithConfig(client("http://127.0.0.2/API/SitePortApi.aspx"), () => Assert.Equal("False", Info(0, put)));
        }

        [Fact]
        public void NodeAndModelArePutOut()
        {
            int sid = Pass(), node = (int)Site.Db("insert into ZL_Node (NodeName,ParentID) values ('News',0) returning NodeID");
            // Node put-out gives the node's fields as XML inside nodees, followed by True.
            Assert.Equal($"<nodees><Node><NodeID>{node}</NodeID><NodeName>News</NodeName><ParentID>0</ParentID><OrderID>0</OrderID></Node></nodees>True",
                Info(sid, $"<InfoClass>2</InfoClass><istype>2</istype><nodeid>{node}</nodeid>"));
            // InfoClass 4 puts out the requested model with its ID and name.
            Assert.Contains("<ModelID>1</ModelID><ModelName>黄页</ModelName>", Info(sid, "<InfoClass>4</InfoClass><ServerType>Server</ServerType><istype>2</istype><model>1</model>"));
        }

        [Fact]
        public void ContentIsKeptAsXmlOrQueued()
        {
            int sid = Pass(), lid = Entry(), fid = Id(), gid = Id();
            string table = $"<Table><GeneralID>{gid}</GeneralID><Title>Kept</Title></Table>";
            // istype 0 keeps the Table XML as text under GID and FID, adds a ZL_UnionInfo row with
            // FType 1, and still marks MainDone on the lid row.
            Assert.Equal("True", Info(sid, $"<InfoClass>1</InfoClass><ServerType>Server</ServerType><istype>0</istype><GID>7</GID><FID>{fid}</FID><lid>{lid}</lid>{table}"));
            Assert.Equal(table, Site.Db("select Xcontent from ZL_SiteInfoXMl where GID=7 and FID=@p0", fid));
            Assert.Equal(1L, Site.Db("select count(*) from ZL_UnionInfo where GFID=@p0 and FType=1", fid));
            Assert.Equal(1, Col("MainDone", lid));
            // Without ServerType, the same Table is queued once into ZL_SendList instead of being
            // stored.
            Info(sid, $"<InfoClass>1</InfoClass><istype>1</istype>{table}");
            Assert.Equal(1L, Site.Db("select count(*) from ZL_SendList where Lcontent=@p0", table));
        }

        [Fact]
        public void ChildStoresNodesAndContentAndAnswers()
        {
            int sid = Pass(), l14 = Entry(), l15 = Entry(), node = Id(), gid = Id();
            // InfoClass 14 stores the listed nodes under their given IDs and sets ChildDone on the
            // lid row.
            Info(sid, $"<InfoClass>14</InfoClass><lid>{l14}</lid><nodees><Node><NodeID>{node}</NodeID><NodeName>Sport</NodeName></Node></nodees>");
            Assert.Equal("Sport", Site.Db("select NodeName from ZL_Node where NodeID=@p0", node));
            Assert.Equal(1, Col("ChildDone", l14));
            // InfoClass 15 stores the content and sets Lresult to True on its lid row.
            Info(sid, $"<InfoClass>15</InfoClass><SID>{sid}</SID><lid>{l15}</lid><Table><GeneralID>{gid}</GeneralID><NodeID>{node}</NodeID><Title>Main</Title></Table>");
            Assert.Equal("Main", Site.Db("select Title from ZL_CommonModel where GeneralID=@p0", gid));
            Assert.Equal("True", Col("Lresult", l15));
            // InfoClass 13 with istype 2 lists the content under node FID, up to pagesize items.
            Assert.Contains($"<GeneralID>{gid}</GeneralID>", Info(sid, $"<InfoClass>13</InfoClass><istype>2</istype><FID>{node}</FID><pagesize>5</pagesize>"));
        }

        [Fact]
        public void ProgramsArePutOutAndQueued()
        {
            int sid = Pass(), fid = (int)Site.Db("insert into ZL_Program (SID,Type,ArticleS,orderid) values (@p0,2,'a1',4) returning F_ID", sid);
            // istype 1 lists the programs of SID with their fields as XML.
            Assert.Contains($"<F_ID>{fid}</F_ID><SID>{sid}</SID><Type>2</Type><ArticleS>a1</ArticleS>", Info(sid, $"<InfoClass>13</InfoClass><istype>1</istype><SID>{sid}</SID><pagesize>5</pagesize>"));
            // istype 4 queues the programs named in FIDs. The queued row carries the program's
            // ArticleS, its F_ID, the SID as text and Lclass 7.
            Info(sid, $"<InfoClass>13</InfoClass><istype>4</istype><SID>{sid}</SID><Ftype>0</Ftype><FIDs>{fid}</FIDs>");
            Assert.Equal(7, Site.Db("select Lclass from ZL_SendList where FID=@p0 and Lcontent='a1' and SID=@p1", fid, sid.ToString()));
        }

        /// <summary>
        /// The password travels as plain Base64 of its UTF-8 bytes, not in the XOR encoding. more
        /// is placed before UserInfo, for example a SendID.
        /// </summary>
        static string Member(string name, string pwd, string more = "") =>
            $"<InfoClass>16</InfoClass><UserType>1</UserType>{more}<UserInfo><UserName>{name}</UserName><UserPwd>{Convert.ToBase64String(Encoding.UTF8.GetBytes(pwd))}</UserPwd><Email>{name}@example.com</Email><TrueName>T{name}</TrueName></UserInfo>";

        [Fact]
        public void MemberRegistersWithFriendAndLogsIn()
        {
            int sid = Pass();
            string sender = Site.Unique("snd"), name = Site.Unique("mem");
            // Registers a sender first and reads its UserID out of the answer.
            int sendId = int.Parse(Regex.Match(Info(sid, Member(sender, "pw1")), "<UserID>(\\d+)</UserID>").Groups[1].Value);
            string answer = Info(sid, Member(name, "pass123", $"<SendID>{sendId}</SendID>"));
            var user = Site.Row("select * from ZL_User where UserName=@p0", name);
            int id = (int)user["userid"];
            // Registration answers with state 0 and the new UserID, followed by True.
            Assert.Equal($"<state>0</state><UserID>{id}</UserID>True", answer);
            Assert.Equal(0, user["status"]);
            // The plain password must not appear in the remark column.
            Assert.DoesNotContain("pass123", (string)user["remark"]);
            Assert.Equal("T" + name, Site.Db("select TrueName from ZL_UserBase where UserId=@p0", id));
            // Registration creates two friend groups, listed here in BlackGroup order.
            Assert.Equal("黑名单,默认分组", Site.Db("select string_agg(GroupName, ',' order by BlackGroup) from ZL_UserFriendGroup where UserID=@p0", id));
            string group = "select ID from ZL_UserFriendGroup where BlackGroup=2 and UserID=";
            // The friendship is written both ways, each side in its own group with BlackGroup 2.
            Assert.Equal(1L, Site.Db($"select count(*) from ZL_UserFriend where UserID=@p0 and FriendID=@p1 and GroupID=({group}@p0)", id, sendId));
            Assert.Equal(1L, Site.Db($"select count(*) from ZL_UserFriend where UserID=@p1 and FriendID=@p0 and GroupID=({group}@p1)", id, sendId));
            // Login uses UserType 3 and takes the password as plain text, not Base64. A match
            // lists the user, and a wrong password gives False.
            string login = $"<InfoClass>16</InfoClass><UserType>3</UserType><UserInfo><UserName>{name}</UserName><UserPwd>";
            Assert.Contains($"<UserID>{id}</UserID><UserName>{name}</UserName>", Info(sid, login + "pass123</UserPwd></UserInfo>"));
            Assert.Equal("False", Info(sid, login + "wrong</UserPwd></UserInfo>"));
        }

        [Fact]
        public void RegistrationFollowsNamesAndSettings()
        {
            int sid = Pass();
            string taken = Site.Unique("tk"), mail = Site.Unique("ml"), admin = Site.Unique("ad");
            Info(sid, Member(taken, "pw"));
            string check = "<InfoClass>16</InfoClass><UserType>2</UserType><UserInfo><UserName>{0}</UserName></UserInfo>";
            // UserType 2 only checks a name: 5 means taken, 0 means free and 6 is returned for
            // admin.
            Assert.Equal("5True", Info(sid, string.Format(check, taken)));
            Assert.Equal("0True", Info(sid, string.Format(check, mail)));
            Assert.Equal("6True", Info(sid, string.Format(check, "admin")));
            // Registering such names returns the same codes, with True appended.
            Assert.Equal("5True", Info(sid, Member(taken, "pw")));
            Assert.Equal("6True", Info(sid, Member("admin", "pw")));
            // With EmailCheckReg on, a sign-up answers state 3, stores Status 3 and sends mail to
            // the address.
            WithConfig(s => s.Replace("<EmailCheckReg>false", "<EmailCheckReg>true"), () => Assert.Equal("<state>3</state>True", Info(sid, Member(mail, "pw"))));
            Assert.Equal(3, Site.Db("select Status from ZL_User where UserName=@p0", mail));
            Assert.Contains($"To: {mail}@example.com", Site.MailLog());
            // With AdminCheckReg on, the answered state and the stored Status are 2 instead.
            WithConfig(s => s.Replace("<AdminCheckReg>false", "<AdminCheckReg>true"), () => Assert.Equal("<state>2</state>True", Info(sid, Member(admin, "pw"))));
            Assert.Equal(2, Site.Db("select Status from ZL_User where UserName=@p0", admin));
        }
    }
}
