/*
 * Exchanges content between sites of a site group as small XML messages. Outgoing XML is built by
 * SiteXml.Rows, which turns database rows into repeated elements. Incoming XML is parsed with
 * SiteXml.Load, mapped onto model objects with DBHelper.FillXml, and written back with
 * SiteXml.Save's update-or-insert. SiteHelper posts an encoded message to another site, and
 * SendList records the results and completion flags of queued sends.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using EvreTix.BLL;
using EvreTix.Common;
using EvreTix.Components;
using EvreTix.Model;

namespace EvreTix.SiteServer
{
    /// <summary>
    /// 站群报文：一行数据为 &lt;Table&gt; 下的同名元素，节点与模型在 &lt;nodees&gt; 下的 &lt;Node&gt;、&lt;Model&gt; 中
    /// </summary>
    static class SiteXml
    {
        /// <summary>
        /// With no resolver set, external resources referenced by the document are not fetched
        /// while loading. Malformed XML makes LoadXml throw, and the exception reaches the caller.
        /// </summary>
        public static XmlDocument Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// Each row from the query becomes one element named tag, wrapping DBHelper.ToXml of that
        /// row, and the elements are joined with no separator. For example, two node rows under the
        /// tag Node give a Node element followed by another, and the caller wraps them in nodees.
        /// No rows give an empty string.
        /// </summary>
        public static string Rows<T>(string tag, string sql, params object[] args) where T : new()
        {
            StringBuilder sb = new StringBuilder();
            foreach (T row in DBHelper.List<T>(sql, args))
            {
                sb.Append("<" + tag + ">" + DBHelper.ToXml(row) + "</" + tag + ">");
            }
            return sb.ToString();
        }

        /// <summary>
        /// 按主键有则更新、无则插入
        /// </summary>
        public static void Save(string table, object model, string key, int id)
        {
            // The table and key names are spliced into the SQL, and only the id is a parameter. A
            // count above 0 chooses Update. For example, if NodeID 5 already exists it is updated,
            // otherwise it is inserted.
            if (DataConverter.CLng(DBHelper.Scalar("select count(*) from " + table + " where " + key + "=@p0", id)) > 0)
            {
                DBHelper.Update(table, model, key);
            }
            else
            {
                DBHelper.Insert(table, model, key, true);
            }
        }
    }

    public class SiteUser
    {
        /// <summary>
        /// 授权串 "S_ID|编码后的 帐号|密码" 中的 S_ID
        /// </summary>
        public string GetID(string licence)
        {
            // Takes the text before the first '|'. For example, "7|abc" gives "7", and a string
            // with no '|' is returned whole.
            return licence.Split('|')[0];
        }

        /// <summary>
        /// 以授权行的 Pas 为密钥解出 {帐号, 密码}；解不出时为空数组
        /// </summary>
        public string[] GetLicenseList(string licence, string pasType, string pas)
        {
            try
            {
                // The second '|' piece of the licence is decoded with pas as the key. The decoded
                // text must split into exactly two pieces, so "name|pwd" works while "a|b|c" gives
                // an empty array.
                string[] parts = BaseClass.Decode(licence.Split('|')[1], pas).Split('|');
                return parts.Length == 2 ? parts : new string[0];
            }
            catch (Exception)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// &lt;Table&gt; 中的会员与基本资料，UserPwd 为 Base64
        /// </summary>
        public M_UserInfo GetUserInfo(string xml)
        {
            // The document element is the Table element. Both the member and its base profile are
            // filled from that same element.
            XmlNode table = SiteXml.Load(xml).DocumentElement;
            M_UserInfo user = DBHelper.FillXml<M_UserInfo>(table);
            user.UserBase = DBHelper.FillXml<M_Uinfo>(table);
            // Registration and the three last-activity times are set to the current time, ignoring
            // any values that came in the XML.
            user.RegTime = DateTime.Now;
            user.LastLockTime = user.LastLoginTimes = user.LastPwdChangeTime = DateTime.Now;
            if (user.GroupID == 0)
            {
                user.GroupID = new B_Group().DefaultGroupID();
            }
            if (string.IsNullOrEmpty(user.CheckNum))
            {
                // Ten characters from a 36-character alphabet are used, and only when the incoming
                // CheckNum is null or empty.
                user.CheckNum = DataSecurity.MakeRandomString("abcdefghijklmnopqrstuvwxyz0123456789", 10);
            }
            return user;
        }

        public string GetUinfo(M_UserInfo user, string a, string b)
        {
            // Wraps the serialized member in a Table element, the same shape GetUserInfo reads.
            return "<Table>" + DBHelper.ToXml(user) + "</Table>";
        }
    }

    public class SiteContent
    {
        /// <summary>
        /// 保存 &lt;Table&gt; 所带的公共内容行（GeneralID 有则更新）
        /// </summary>
        public bool mustChange(string xml, int sid)
        {
            // The fields come from the document's root Table element, and only GeneralID decides
            // whether anything is written.
            M_CommonData data = DBHelper.FillXml<M_CommonData>(SiteXml.Load(xml).DocumentElement);
            if (data.GeneralID <= 0)
            {
                return false;
            }
            SiteXml.Save("ZL_CommonModel", data, "GeneralID", data.GeneralID);
            return true;
        }

        /// <summary>
        /// Same behaviour as mustChange.
        /// </summary>
        public bool ChildmustChange(string xml, int sid)
        {
            return mustChange(xml, sid);
        }

        /// <summary>
        /// Same behaviour as mustChange.
        /// </summary>
        public bool SendContentID(string xml, int sid)
        {
            return mustChange(xml, sid);
        }

        public string MainPleaseChild(int pagesize, int nodeid)
        {
            // Returns up to pagesize content rows of one node, ordered by GeneralID, each wrapped
            // in a Table element. The result is an empty string when the node has none.
            return SiteXml.Rows<M_CommonData>("Table", "select * from ZL_CommonModel where NodeID=@p0 order by GeneralID limit @p1", nodeid, pagesize);
        }

        public string ChildPleaseMain(int sid, int fid, int pagesize)
        {
            // The fid argument is used as the node id.
            return MainPleaseChild(pagesize, fid);
        }
    }

    public class SiteNode
    {
        /// <summary>
        /// 保存 &lt;nodees&gt; 所带的节点与模型
        /// </summary>
        public bool sendNandM(string xml)
        {
            XmlDocument doc = SiteXml.Load(xml);
            // "//Node" matches Node elements at any depth. All nodes are saved before any model.
            // The method returns true once both loops finish, and a failing save throws instead of
            // returning false.
            foreach (XmlNode n in doc.SelectNodes("//Node"))
            {
                M_Node node = DBHelper.FillXml<M_Node>(n);
                SiteXml.Save("ZL_Node", node, "NodeID", node.NodeID);
            }
            foreach (XmlNode n in doc.SelectNodes("//Model"))
            {
                M_ModelInfo m = DBHelper.FillXml<M_ModelInfo>(n);
                SiteXml.Save("ZL_Model", m, "ModelID", m.ModelID);
            }
            return true;
        }

        public string xmlNode(int sid)
        {
            // With no nodes, the result is just the empty nodees wrapper, which sendNandM accepts
            // and saves nothing from.
            return "<nodees>" + SiteXml.Rows<M_Node>("Node", "select * from ZL_Node order by NodeID") + "</nodees>";
        }

        public string OutNode(int nodeid)
        {
            return "<nodees>" + SiteXml.Rows<M_Node>("Node", "select * from ZL_Node where NodeID=@p0", nodeid) + "</nodees>";
        }

        public string ChildPleaseMain(int sid, int fid, int pagesize)
        {
            // Lists up to pagesize direct children of node fid, ordered by NodeID.
            return "<nodees>" + SiteXml.Rows<M_Node>("Node", "select * from ZL_Node where ParentID=@p0 order by NodeID limit @p1", fid, pagesize) + "</nodees>";
        }
    }

    public class SiteModel
    {
        public string OutModel(int modelId)
        {
            // Uses the same nodees wrapper as the node exports, so sendNandM can read the result.
            return "<nodees>" + SiteXml.Rows<M_ModelInfo>("Model", "select * from ZL_Model where ModelID=@p0", modelId) + "</nodees>";
        }
    }

    public class SiteProgram
    {
        public string outProgramXml(int sid, int pagesize)
        {
            // Returns up to pagesize rows for one SID, each in a Table element.
            return SiteXml.Rows<M_Program>("Table", "select * from ZL_Program where SID=@p0 order by F_ID limit @p1", sid, pagesize);
        }
    }

    public class SiteHelper
    {
        /// <summary>
        /// 以站群编码（密钥为 Site.config 的 SiteKey）POST 报文，返回对方的回答
        /// </summary>
        public string Sendinfo(string url, string xml)
        {
            try
            {
                // SiteKey is read through SiteConfig on every call, so a changed Site.config takes
                // effect on the next send. The body is sent as UTF-8 and the reply is returned as
                // a string.
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    return client.UploadString(url, BaseClass.Encode(xml, SiteConfig.SiteOption.SiteKey));
                }
            }
            catch (WebException)
            {
                return "";
            }
        }
    }

    /// <summary>
    /// 发送队列的结果与完成标记
    /// </summary>
    public class SendList
    {
        public bool UpList(int lid, string result)
        {
            // Returns true when a row with that L_ID exists to update.
            return DBHelper.Exec("update ZL_SendList set Lresult=@p0 where L_ID=@p1", result, lid) > 0;
        }

        public bool ApiSetList(string lid)
        {
            // The string id is converted with DataConverter.CLng before it is used as the
            // parameter.
            return DBHelper.Exec("update ZL_SendList set MainDone=1 where L_ID=@p0", DataConverter.CLng(lid)) > 0;
        }

        public bool ApiSetListChild(string lid)
        {
            return DBHelper.Exec("update ZL_SendList set ChildDone=1 where L_ID=@p0", DataConverter.CLng(lid)) > 0;
        }

        public int SetListClass(string content, int type, int orderid, string sid, int fid, int lclass, string xml)
        {
            // The record's addtime is the current time, and the method returns what
            // B_SendList.GetInsert returns.
            return new B_SendList().GetInsert(new M_SendList { Lcontent = content, Ltype = type, orderid = orderid, SID = sid, FID = fid, Lclass = lclass, addtime = DateTime.Now });
        }

        public int SetNListClass(string content, int type, int orderid, string sid, int fid, int lclass, string xml)
        {
            // Same behaviour as SetListClass.
            return SetListClass(content, type, orderid, sid, fid, lclass, xml);
        }
    }

    // 以下各类 SendSite 只构造、不调用
    public class SiteLabel { }
    public class SiteConfigInfo { }
    public class SiteMoney { }
    public class SiteAction { }
    public class SiteClientReturn { }
}
