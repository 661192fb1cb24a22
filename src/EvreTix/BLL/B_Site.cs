/*
 * Wrappers for the site-group tables: authorized sub-sites, received info messages, union records,
 * the send queue and publishing schemes. IsSiteIP decides whether an address belongs to a
 * registered sub-site, with or without a port. B_SendList builds a queue entry stamped with the
 * current time before inserting it.
 */
using System;
using System.Data;
using EvreTix.Common;
using EvreTix.Model;

namespace EvreTix.BLL
{
    /// <summary>
    /// 站群子站授权（ZL_SitePas）
    /// </summary>
    public class B_SitePas
    {
        public DataTable Select_Where(string where, string fields, string order)
        {
            // The where, field and order fragments are spliced into the SQL as given.
            return DBHelper.Select_Where("ZL_SitePas", where, fields, order);
        }

        public M_SitePas GetSelectSID(int sid)
        {
            // An unknown S_ID gives a blank model.
            return DBHelper.Get<M_SitePas>("select * from ZL_SitePas where S_ID=@p0", sid);
        }

        /// <summary>
        /// 地址是否为已登记的子站（SiteIP 可带端口）
        /// </summary>
        public bool IsSiteIP(string ip)
        {
            return DataConverter.CLng(DBHelper.Scalar("select count(*) from ZL_SitePas where SiteIP=@p0 or SiteIP like @p1", ip, ip + ":%")) > 0;
        }
    }

    /// <summary>
    /// 站群收到的信息（ZL_SiteInfoXMl）
    /// </summary>
    public class B_SiteInfoXMl
    {
        public M_SiteInfoXMl GetSelect(int gid, int type, int fid)
        {
            // All three values must match, and only the first matching row is used.
            return DBHelper.Get<M_SiteInfoXMl>("select * from ZL_SiteInfoXMl where GID=@p0 and Xtype=@p1 and FID=@p2", gid, type, fid);
        }

        public int GetInsert(M_SiteInfoXMl model)
        {
            return DBHelper.Insert("ZL_SiteInfoXMl", model, "X_ID");
        }

        public bool GetUpdate(M_SiteInfoXMl model)
        {
            // X_ID must be set on the model. The result is false when no row has that key.
            return DBHelper.Update("ZL_SiteInfoXMl", model, "X_ID");
        }
    }

    public class B_UnionInfo
    {
        public bool isExist(int type, int fid)
        {
            // The result is true when at least one row has this type and GFID.
            return DataConverter.CLng(DBHelper.Scalar("select count(*) from ZL_UnionInfo where FType=@p0 and GFID=@p1", type, fid)) > 0;
        }

        public int GetInsert(M_UnionInfo model)
        {
            return DBHelper.Insert("ZL_UnionInfo", model, "U_ID");
        }
    }

    /// <summary>
    /// 站群发送队列（ZL_SendList）
    /// </summary>
    public class B_SendList
    {
        public int GetInsert(string content, int type, int state, string sid, int fid)
        {
            // addtime is the server's local time at the moment of the call.
            M_SendList model = new M_SendList { Lcontent = content, Ltype = type, Lstate = state, SID = sid, FID = fid, addtime = DateTime.Now };
            return GetInsert(model);
        }

        public int GetInsert(M_SendList model)
        {
            // L_ID is generated by the database and returned.
            return DBHelper.Insert("ZL_SendList", model, "L_ID");
        }
    }

    /// <summary>
    /// 站群发布方案（ZL_Program）
    /// </summary>
    public class B_Program
    {
        public M_Program GetSelect(int fid)
        {
            // An unknown F_ID gives a blank model.
            return DBHelper.Get<M_Program>("select * from ZL_Program where F_ID=@p0", fid);
        }
    }
}
