/*
 * Business classes for models, model fields, content, pages, URL rewrite rules, forum users,
 * nodes, products, panoramas, rebate orders and shops, each a thin layer over DBHelper. Single-row
 * reads go through DBHelper.Get, which gives a blank model when nothing matches. AddContent is a
 * two-step write: it first inserts field values into the model's own table, then stores that new
 * ID in the common content row. Security encrypts query strings with a fixed TripleDES key and a
 * URL-safe Base64 alphabet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EvreTix.Common;
using EvreTix.Model;

namespace EvreTix.BLL
{
    public class B_Model
    {
        /// <summary>
        /// 黄页模型（ModelType 3）
        /// </summary>
        public DataTable GetListPage()
        {
            // Only rows with ModelType 3 are returned, ordered by ModelID.
            return DBHelper.Query("select * from ZL_Model where ModelType=3 order by ModelID");
        }
    }

    public class B_ModelField
    {
        /// <summary>
        /// 表名与 where 子句（调用方给出）查询
        /// </summary>
        public DataTable SelectTableName(string table, string where)
        {
            // Nothing is added between the table and the fragment, so the caller must include the
            // "where" keyword, as in "where ID=1".
            return DBHelper.Query("select * from " + table + " " + where);
        }

        public DataSet GetModelFieldList(int modelId)
        {
            DataSet ds = new DataSet();
            // A single result table is wrapped in a DataSet, with rows sorted by OrderID.
            ds.Tables.Add(DBHelper.Query("select * from ZL_ModelField where ModelID=@p0 order by OrderID", modelId));
            return ds;
        }
    }

    public class B_Content
    {
        /// <summary>
        /// 字段值写入模型自身的表，再写公共内容行；返回内容 ID
        /// </summary>
        public int AddContent(DataTable fields, M_CommonData data)
        {
            // Each row describes one column and must carry FieldName, FieldType and FieldValue.
            List<DataRow> rows = fields.Rows.Cast<DataRow>().ToList();
            // Placeholders follow row order. For rows Title and Hits this builds "insert into T
            // (Title,Hits) values (@p0,@p1) returning ID".
            string sql = "insert into " + data.TableName + " (" + string.Join(",", rows.Select(r => r["FieldName"].ToString())) + ") values ("
                + string.Join(",", rows.Select((r, i) => "@p" + i)) + ") returning ID";
            // Rows typed "int" are sent as integers, and a non-numeric value becomes 0. Every
            // other type is sent as text.
            object[] args = rows.Select(r => r["FieldType"].ToString() == "int" ? (object)DataConverter.CLng(r["FieldValue"]) : r["FieldValue"].ToString()).ToArray();
            // ItemID must be set before the common row is inserted, because that row links back to
            // the model-table row.
            data.ItemID = Convert.ToInt32(DBHelper.Scalar(sql, args));
            // The generated GeneralID is stored back on data and also returned.
            data.GeneralID = DBHelper.Insert("ZL_CommonModel", data, "GeneralID");
            return data.GeneralID;
        }

        public M_CommonData GetCommonData(int id)
        {
            return DBHelper.Get<M_CommonData>("select * from ZL_CommonModel where GeneralID=@p0", id);
        }
    }

    public class B_Page
    {
        public int GetInsert(M_Page page)
        {
            return DBHelper.Insert("ZL_Page", page, "ID");
        }

        public M_Page GetSelect(int id)
        {
            return DBHelper.Get<M_Page>("select * from ZL_Page where ID=@p0", id);
        }

        /// <summary>
        /// 按会员 PageId 所存的黄页 ID 取黄页
        /// </summary>
        public M_Page GetSelectByGID(int gid)
        {
            // The gid is treated directly as a ZL_Page ID.
            return GetSelect(gid);
        }

        public M_Page GetSelectByUserID(int userId)
        {
            // If a member has several pages, the first row the query returns is used.
            return DBHelper.Get<M_Page>("select * from ZL_Page where UserID=@p0", userId);
        }
    }

    public class B_URLRewriter
    {
        /// <summary>
        /// 会员黄页的 URL 重写规则
        /// </summary>
        public bool inserturl(M_UserInfo user, string contentId, string name)
        {
            // The UserName column receives the name argument, not user.UserName. For name "shop1"
            // and contentId "5", "~/shop1" is mapped to "~/Page/Default.aspx?ID=5". The result is
            // true when a row was inserted.
            return DBHelper.Exec("insert into ZL_URLRewriter (UserID, UserName, LookFor, SendTo) values (@p0, @p1, @p2, @p3)",
                user.UserID, name, "~/" + name, "~/Page/Default.aspx?ID=" + contentId) > 0;
        }
    }

    public class B_BBS_Users
    {
        public int GetInsert(M_BBS_Users model)
        {
            // UserID is excluded from the insert, so the database generates it.
            return DBHelper.Insert("ZL_BBS_Users", model, "UserID");
        }
    }

    public class B_Node
    {
        public DataTable GetCreateAllList()
        {
            return DBHelper.Query("select NodeID, NodeName, ParentID from ZL_Node order by OrderID, NodeID");
        }
    }

    public class B_Products
    {
        public M_Products GetproductByid(int id)
        {
            return DBHelper.Get<M_Products>("select * from ZL_Commodities where ID=@p0", id);
        }

        public DataTable GetWheres(string where)
        {
            // The fragment is inserted verbatim after "where", so it must not be empty.
            return DBHelper.Query("select * from ZL_Commodities where " + where + " order by ID");
        }
    }

    public class B_DPanoramic
    {
        public M_DPanoramic GetSelect(int id)
        {
            return DBHelper.Get<M_DPanoramic>("select * from ZL_DPanoramic where ID=@p0", id);
        }
    }

    /// <summary>
    /// 查询串加解密：TripleDES，URL 安全的 Base64
    /// </summary>
    public class Security
    {
        /// <summary>
        /// 24 ASCII bytes give a 192-bit TripleDES key, and the 8-byte IV matches the 64-bit block
        /// size.
        /// </summary>
        static readonly byte[] Key = Encoding.ASCII.GetBytes("EvreTixQueryStringKey024");
        static readonly byte[] IV = Encoding.ASCII.GetBytes("EvreTix8");

        static byte[] Run(ICryptoTransform t, byte[] data)
        {
            // TransformFinalBlock processes and pads the whole input in one call, and the using
            // block disposes the transform afterwards.
            using (t) return t.TransformFinalBlock(data, 0, data.Length);
        }

        public string EncryptQueryString(string s)
        {
            using (TripleDES des = TripleDES.Create())
            {
                string b = Convert.ToBase64String(Run(des.CreateEncryptor(Key, IV), Encoding.UTF8.GetBytes(s)));
                // '+', '/' and '=' are swapped for URL-safe characters. DecryptQueryString
                // reverses exactly this mapping.
                return b.Replace('+', '-').Replace('/', '_').Replace('=', '.');
            }
        }

        public string DecryptQueryString(string s)
        {
            using (TripleDES des = TripleDES.Create())
            {
                // Input that is not valid Base64 after the mapping throws FormatException. A wrong
                // key or corrupted data fails with CryptographicException during decryption.
                byte[] data = Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').Replace('.', '='));
                return Encoding.UTF8.GetString(Run(des.CreateDecryptor(Key, IV), data));
            }
        }
    }

    public class B_RebateOrder
    {
        public M_RebateOrder GetSelByOrderID(string orderNo)
        {
            // An unknown order number gives a blank model.
            return DBHelper.Get<M_RebateOrder>("select * from ZL_RebateOrder where OrderNo=@p0", orderNo);
        }

        public int GetInsert(M_RebateOrder model)
        {
            return DBHelper.Insert("ZL_RebateOrder", model, "Id");
        }

        public bool GetUpdate(M_RebateOrder model)
        {
            // The where clause reads the property named exactly "Id", so the model's key must be
            // set first.
            return DBHelper.Update("ZL_RebateOrder", model, "Id");
        }
    }

    public class B_Shopsite
    {
        public M_Shopsite GetSelByName(string name)
        {
            return DBHelper.Get<M_Shopsite>("select * from ZL_Shopsite where ShopName=@p0", name);
        }
    }

    // 以下各类页面只构造、不调用
    public class B_IServerReply { }
    public class B_IServer { }
    public class B_Admin { }
    public class B_Allianceinfo { }
    public class B_Label { }
    public class B_Log { }
    public class B_PayPlat { }
}
