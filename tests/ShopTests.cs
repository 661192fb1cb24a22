/*
 * Covers the shop pages: node and product lists, a session try list, product and panorama lookups,
 * picture saving, trial licences, a member's upload list and the encrypted shop redirect. Most
 * pages need apiKey=Site.FlexKey (K) and answer key_error or an empty body without it. Pages that
 * act for a member rely on the cookie that Login gets from the partner API's GET form. Tests seed
 * rows through Site.Db and read the answers as text, to pin exact markup. They also parse them
 * with XDocument, to prove that names with &, < and quotes come back escaped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace EvreTix.Tests
{
    public class ShopTests
    {
        readonly Site site = new Site();
        /// <summary>
        /// Query prefix carrying the right key; tests append further parameters with &amp;.
        /// </summary>
        const string K = "?apiKey=" + Site.FlexKey;

        static int Node(string name, int parent) =>
            (int)Site.Db("insert into ZL_Node (NodeName, ParentID) values (@p0, @p1) returning NodeID", name, parent);

        /// <summary>
        /// Thumbnails and Clearimg are built from the name and checked by the TryList tests; brand
        /// and price are fixed.
        /// </summary>
        static int Product(string name, int node) =>
            (int)Site.Db("insert into ZL_Commodities (Proname, Nodeid, Thumbnails, Clearimg, Brand, LinPrice) values (@p0, @p1, @p2, @p3, 'BrandX', 12.5) returning ID",
                name, node, name + "-t.jpg", name + "-c.jpg");

        // A seeded member logged in through the partner API's cookie call.
        string Login()
        {
            // Inserts the member with an MD5-hashed password and logs in with the full-digest GET
            // form, so the shared client carries the login cookie afterwards.
            string name = Site.Unique("shop");
            Site.Db("insert into ZL_User (UserName, UserPwd) values (@p0, @p1)", name, Site.Md5("pw123"));
            string syskey = Site.Md5(name + Site.SysKey);
            site.Get("/API/Api.aspx?syskey=" + syskey + "&username=" + name + "&password=pw123");
            return name;
        }


        // The site's query-string encryption (EvreTix.BLL.Security), undone to read the values.
        static string Decrypt(string s)
        {
            using var des = TripleDES.Create();
            des.Key = Encoding.ASCII.GetBytes("EvreTixQueryStringKey024");
            // Reverses the URL-safe Base64, turning '-', '_' and '.' back into '+', '/' and '='.
            byte[] data = Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').Replace('.', '='));
            // TripleDES in CBC mode with a fixed key and IV; DecryptCbc removes PKCS7 padding by
            // default.
            return Encoding.UTF8.GetString(des.DecryptCbc(data, Encoding.ASCII.GetBytes("EvreTix8")));
        }

        /// <summary>
        /// Returns the value still URL-encoded, or an empty string when the parameter is absent,
        /// since a failed Match has an empty group.
        /// </summary>
        static string Query(string url, string name) => Regex.Match(url, "[?&]" + name + "=([^&]*)").Groups[1].Value;

        /// <summary>
        /// The Host header is replaced, so the page sees another host name while the request still
        /// goes to Site.Url.
        /// </summary>
        string GetOnHost(string path, string host)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, Site.Url + path);
            req.Headers.Host = host;
            return site.Http.SendAsync(req).Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void NodeListAnswersEveryNode()
        {
            string top = Site.Unique("top"), sub = Site.Unique("sub");
            int a = Node(top, 0), b = Node(sub, a);
            string xml = site.Get("/API/ShowNodeList.aspx" + K);
            // A top node has ParentID 0, and the child carries its parent's id.
            Assert.Contains("<Node label=\"" + top + "\" value=\"" + a + "\" ParentID=\"0\">", xml);
            Assert.Contains("<Node label=\"" + sub + "\" value=\"" + b + "\" ParentID=\"" + a + "\">", xml);
            string amp = Site.Unique("R&D \"<x>\"");
            Node(amp, 0);
            // Parsing proves the label with &, quotes and < is escaped, and compares it after
            // unescaping.
            Assert.Contains(XDocument.Parse(site.Get("/API/ShowNodeList.aspx" + K)).Root.Elements(), n => (string)n.Attribute("label") == amp);
            // A wrong key here gives an empty body, not key_error.
            Assert.Equal("", site.Get("/API/ShowNodeList.aspx?apiKey=wrong"));
        }

        [Fact]
        public void ShowTriaListsEveryProductOfTheNodeTreeOnExactlyOnePage()
        {
            int top = Node(Site.Unique("n"), 0), child = Node(Site.Unique("n"), top), grand = Node(Site.Unique("n"), child);
            int other = Node(Site.Unique("n"), 0);
            int[] nodes = { top, child, grand };
            // Twenty products go round-robin to top, child and grandchild, so the page must gather
            // the whole subtree; one more sits in an unrelated node.
            var ids = Enumerable.Range(0, 20).Select(i => Product(Site.Unique("p"), nodes[i % 3])).ToList();
            int outside = Product(Site.Unique("p"), other);

            var seen = new List<int>();
            // pagenum 3 for 20 products fits a page size of 7 to 9; the pages joined must equal
            // ids in insert order, so none is repeated or skipped.
            for (int page = 1; page <= 3; page++)
            {
                string xml = site.Get("/API/ShowTria.aspx" + K + "&NodeID=" + top + "&CurrentPage=" + page);
                seen.AddRange(Regex.Matches(xml, "<ID>(\\d+)</ID>").Select(m => int.Parse(m.Groups[1].Value)));
                Assert.Matches("<allnum>\\s*20\\s*</allnum>", xml);
                Assert.Matches("<pagenum>\\s*3\\s*</pagenum>", xml);
            }
            Assert.Equal(ids, seen);
            Assert.DoesNotContain(outside, seen);

            // Page 4 is past the end: it has no products, yet nowpage echoes 4.
            string past = site.Get("/API/ShowTria.aspx" + K + "&NodeID=" + top + "&CurrentPage=4");
            Assert.DoesNotContain("<product>", past);
            Assert.Matches("<nowpage>\\s*4\\s*</nowpage>", past);
            Assert.Equal("key_error", site.Get("/API/ShowTria.aspx?apiKey=wrong&NodeID=" + top));
            // A missing key is refused like a wrong one.
            Assert.Equal("key_error", site.Get("/API/ShowTria.aspx?NodeID=" + top));

            string amp = Site.Unique("Tea & <Cake>");
            Product(amp, other);
            // The last product of node other is the one just inserted, whose name with & and <
            // must parse back unchanged.
            Assert.Equal(amp, XDocument.Parse(site.Get("/API/ShowTria.aspx" + K + "&NodeID=" + other)).Root.Elements("product").Last().Element("Proname").Value);
        }

        [Fact]
        public void TryListKeepsEachProductOnceInTheSession()
        {
            string na = Site.Unique("p"), nb = Site.Unique("p & <b>");
            int a = Product(na, 0), b = Product(nb, 0);
            // 1000 past the highest id, so no product has it.
            int unknown = (int)Site.Db("select max(ID) + 1000 from ZL_Commodities");
            // a is added twice and unknown once; the list keeps only a and b, in first-seen order.
            foreach (int pid in new[] { a, b, a, unknown })
                site.Get("/API/TryList.aspx" + K + "&pid=" + pid);

            string xml = site.Get("/API/TryList.aspx" + K);
            Assert.Equal(new[] { a, b }, Regex.Matches(xml, "<ID>(\\d+)</ID>").Select(m => int.Parse(m.Groups[1].Value)));
            // \r is dropped so the newline-separated elements match however the page ends its
            // lines.
            Assert.Contains("<Proname>" + na + "</Proname>\n<Thumbnails>" + na + "-t.jpg</Thumbnails>\n<Clearimg>" + na + "-c.jpg</Clearimg>", xml.Replace("\r", ""));
            Assert.Equal(nb + "-t.jpg", XDocument.Parse(xml).Root.Elements("newline").Last().Element("Thumbnails").Value);
            // A fresh client has its own session and sees none of these ids.
            Assert.DoesNotContain("<ID>" + a + "</ID>", new Site().Get("/API/TryList.aspx" + K));
            Assert.Equal("key_error", site.Get("/API/TryList.aspx?apiKey=wrong&pid=" + a));
        }

        [Fact]
        public void TrialsAnswersKeyDomainProductAndPanorama()
        {
            Assert.Equal(Site.FlexKey, site.Get("/API/Trials.aspx?menu=getkey"));
            Assert.Equal("127.0.0.1", site.Get("/API/Trials.aspx?menu=GetDomain"));

            string name = Site.Unique("p & <b>");
            int node = Node(Site.Unique("n"), 0), pid = Product(name, node);
            string xml = site.Get("/API/Trials.aspx" + K + "&pid=" + pid);
            Assert.Contains("<Productinfo>", xml);
            Assert.Equal(name, XDocument.Parse(xml).Root.Element("Proname").Value);
            Assert.Contains("<Brand>BrandX</Brand>", xml);
            Assert.Contains("<LinPrice>12.5</LinPrice>", xml);
            Assert.Contains("<Nodeid>" + node + "</Nodeid>", xml);

            // An unknown pid still gets the product XML, with an empty Proname and Nodeid 0.
            string none = site.Get("/API/Trials.aspx" + K + "&pid=" + (pid + 100000));
            Assert.Contains("<Proname></Proname>", none);
            Assert.Contains("<Nodeid>0</Nodeid>", none);

            string views = "<view id=\"" + Site.Unique("v") + "\" />";
            int pano = (int)Site.Db("insert into ZL_DPanoramic (PanoramicViewList) values (@p0) returning ID", views);
            // getp3dxml reads ZL_DPanoramic by pid and ends the answer with PanoramicViewList
            // inside list, unescaped.
            Assert.EndsWith("<list>" + views + "</list>", site.Get("/API/Trials.aspx" + K + "&type=getp3dxml&pid=" + pano));
            Assert.Equal("key_error", site.Get("/API/Trials.aspx?apiKey=wrong&pid=" + pid));
        }

        [Fact]
        public void SavepicStoresTheBodyInTheMembersAlbumAndGetpicAnswersIt()
        {
            string name = Login();
            int categ = (int)Site.Db("insert into PicCateg (UserID, CategName) select UserID, 'album' from ZL_User where UserName=@p0 returning ID", name);
            // Before any picture exists, getpic answers the literal NULL.
            Assert.Equal("NULL", site.Get("/API/Trials.aspx" + K + "&type=getpic"));

            string body = "JPEG" + Site.Unique("x");
            // The raw POST body becomes the picture, stored in the logged-in member's album.
            site.Post("/API/Trials.aspx" + K + "&type=savepic", body);
            var row = Site.Row("select * from PicTure where PicCategID=@p0", categ);
            string url = (string)row["picurl"];
            // picurl is site-relative, so joined to Site.Root it names the file that the finally
            // block deletes.
            string file = Site.Root + url;
            try
            {
                Assert.StartsWith("/UploadFiles/", url);
                Assert.Equal(body.Length, (int)row["picsize"]);
                Assert.Equal(body, File.ReadAllText(file));
                string xml = site.Get("/API/Trials.aspx" + K + "&type=getpic");
                Assert.Contains("<CategPicInfo>", xml);
                Assert.Contains("<PicUrl>" + url + "</PicUrl>", xml);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void LicenceHostKeepsTrialRecordsAndOtherHostsAnswerEmpty()
        {
            const string host = "www.licensing.example";
            string dir = Path.Combine(Site.Root, "License");
            string fresh = Site.Unique("d") + ".example", old = Site.Unique("d") + ".example";
            try
            {
                // On the licensing host an unknown domain gets none and a domain|time|none record
                // is written under License; asking again answers none.
                Assert.Equal("none", GetOnHost("/API/Trials.aspx?menu=GetLicense&domain=" + fresh, host));
                string[] record = File.ReadAllText(Path.Combine(dir, fresh + ".cer")).Split('|');
                Assert.Equal(new[] { fresh, "none" }, new[] { record[0], record[2] });
                Assert.Equal("none", GetOnHost("/API/Trials.aspx?menu=GetLicense&domain=" + fresh, host));

                File.WriteAllText(Path.Combine(dir, old + ".cer"), old + "|" + DateTime.Now.AddMonths(-2).ToString("yyyy-MM-dd HH:mm:ss") + "|none");
                // A record two months old answers false, and so does a query with no domain.
                Assert.Equal("false", GetOnHost("/API/Trials.aspx?menu=GetLicense&domain=" + old, host));
                Assert.Equal("false", GetOnHost("/API/Trials.aspx?menu=GetLicense", host));
            }
            finally
            {
                File.Delete(Path.Combine(dir, fresh + ".cer"));
                File.Delete(Path.Combine(dir, old + ".cer"));
            }
            // On the default host GetLicense answers an empty body.
            Assert.Equal("", site.Get("/API/Trials.aspx?menu=GetLicense&domain=" + fresh));
        }

        [Fact]
        public void UploadListListsAndDeletesTheMembersFiles()
        {
            string name = Login();
            // The page lists the logged-in member's files under
            // UploadFiles/FlashImgUpload/User/<name>/small.
            string dir = Path.Combine(Site.Root, "UploadFiles", "FlashImgUpload", "User", name, "small");
            Directory.CreateDirectory(dir);
            try
            {
                foreach (string f in new[] { "a.jpg", "b.jpg", "c.jpg" }) File.WriteAllText(Path.Combine(dir, f), f);
                string web = "/UploadFiles/FlashImgUpload/User/" + name + "/small/";
                // The page's order is not fixed, so the urls are sorted only for this comparison;
                // urls keeps the page's order for the delete below.
                var urls = Regex.Matches(site.Get("/API/UploadList.aspx" + K + "&menu=list"), "<url>([^<]*)</url>").Select(m => m.Groups[1].Value).ToList();
                Assert.Equal(new[] { "a.jpg", "b.jpg", "c.jpg" }.Select(f => web + f), urls.OrderBy(u => u));

                // With key ps_1$$x the second listed file (urls[1]) is deleted, and the answer
                // lists the rest in the same order.
                string after = site.Get("/API/UploadList.aspx" + K + "&menu=del&key=ps_1$$x");
                Assert.False(File.Exists(Site.Root + urls[1]));
                Assert.Equal(2, Directory.GetFiles(dir).Length);
                Assert.Equal(urls.Where((u, i) => i != 1), Regex.Matches(after, "<url>([^<]*)</url>").Select(m => m.Groups[1].Value));
                Assert.Equal("", site.Get("/API/UploadList.aspx?apiKey=wrong&menu=list"));
            }
            finally { Directory.Delete(Path.GetDirectoryName(dir), true); }
        }

        [Fact]
        public void ShopUrlEncryptsTheVisitAndShopSourceRedirectsToTheShop()
        {
            const string shop = "http://shop.example/item?id=5";
            // The answer is a ShopSource link whose sus and sur are encrypted; sus is -1_visitor
            // before login and <UserID>_member after it.
            string link = site.Get("/API/ShopUrl.aspx?surl=" + Uri.EscapeDataString(shop));
            Assert.StartsWith(Site.Url + "/api/ShopSource.aspx?sus=", link);
            Assert.Equal("-1_visitor", Decrypt(Query(link, "sus")));
            Assert.Equal(shop, Decrypt(Query(link, "sur")));

            string name = Login();
            int id = (int)Site.Db("select UserID from ZL_User where UserName=@p0", name);
            link = site.Get("/API/ShopUrl.aspx?surl=" + Uri.EscapeDataString(shop));
            Assert.Equal(id + "_member", Decrypt(Query(link, "sus")));

            // ShopSource redirects to the shop URL with &sus= holding the bare UserID and refurl
            // holding the Referer, both encrypted.
            var res = site.Send(HttpMethod.Get, link.Substring(Site.Url.Length), referrer: "http://ref.example/page");
            string to = res.Headers.Location.OriginalString;
            Assert.StartsWith(shop + "&sus=", to);
            Assert.Equal(id.ToString(), Decrypt(Query(to, "sus")));
            Assert.Equal("http://ref.example/page", Decrypt(Query(to, "refurl")));

            // A blank surl, and a ShopSource call that has sus but no sur, both answer with an
            // alert script.
            Assert.Contains("alert(", site.Get("/API/ShopUrl.aspx?surl=%20"));
            Assert.Contains("alert(", site.Get("/API/ShopSource.aspx?sus=" + Query(link, "sus")));
        }
    }
}
