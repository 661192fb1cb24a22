/*
 * Loads integration settings from an XML file under the web root into string properties, and
 * reports the logged-in member's site and forum points. Both classes read HttpContext.Current, so
 * they only work inside a web request.
 */
using System.Collections.Generic;
using System.Web;
using System.Xml;
using EvreTix.BLL;
using EvreTix.Common;
using EvreTix.Model;

namespace EvreTix.API
{
    /// <summary>
    /// 整合接口设置（Config/pdo.config）
    /// </summary>
    public class ApiConfig
    {
        public ApiConfig(string path)
        {
            XmlDocument doc = new XmlDocument();
            // MapPath resolves the virtual path, for example "~/Config/pdo.config", against the
            // application root.
            doc.Load(HttpContext.Current.Server.MapPath(path));
            SysKey = Read(doc, "SysKey");
            AppID = Read(doc, "AppID");
            ApiEnable = Read(doc, "ApiEnable");
            DisCuzz = Read(doc, "DisCuzz");
            Discuz = Read(doc, "Discuz");
        }

        static string Read(XmlDocument doc, string name)
        {
            // The name is an XPath relative to the root element, and only the first matching child
            // is read.
            XmlNode n = doc.DocumentElement.SelectSingleNode(name);
            // A missing element yields "" rather than null, so each property is always a string.
            return n == null ? "" : n.InnerText.Trim();
        }

        public string SysKey { get; set; }
        public string AppID { get; set; }
        public string ApiEnable { get; set; }
        public string DisCuzz { get; set; }
        public string Discuz { get; set; }
    }

    public class ExpOrderMan
    {
        /// <summary>
        /// 登录会员的积分：blogpoint 本站积分，dizpoint 论坛积分；未登录时为 null
        /// </summary>
        public Dictionary<string, int> GetUserPoint()
        {
            M_UserInfo user = new B_User().GetLogin();
            // GetLogin returns a blank model with UserID 0 when the cookie is absent or no longer
            // valid.
            if (user.UserID == 0)
            {
                return null;
            }
            Dictionary<string, int> points = new Dictionary<string, int>();
            points["blogpoint"] = DataConverter.CLng(user.UserPoint);
            // Forum credits are looked up by user name. When no forum row exists the scalar is
            // null, and CLng turns it into 0.
            points["dizpoint"] = DataConverter.CLng(DBHelper.Scalar("select credits from DZ_Members where username=@p0", user.UserName));
            return points;
        }
    }
}
