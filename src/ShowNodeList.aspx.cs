/*
 * Returns every node as flat XML (label, value, ParentID), but only when the apiKey query value
 * equals the configured FlexKey. A missing or wrong key produces an empty response.
 */
using System;
using System.Security;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using EvreTix.Common;
using EvreTix.Components;
using EvreTix.BLL;
using EvreTix.Model;
public partial class API_ShowNodeList : System.Web.UI.Page
{
    B_Node nll = new B_Node();
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.QueryString["apiKey"] != null)
        {
            string userkey = Request.QueryString["apiKey"];
            string flexkey = SiteConfig.SiteOption.FlexKey;
            if (userkey == flexkey)
            {
                StringBuilder sb = new StringBuilder();
                DataTable dt = nll.GetCreateAllList();
                sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                sb.AppendLine("<Nodelist>");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Only the node name is XML-escaped; the ID and parent ID columns are
                        // written as stored.
                        sb.AppendLine("<Node label=\"" + SecurityElement.Escape(dt.Rows[i]["NodeName"].ToString()) + "\" value=\"" + dt.Rows[i]["NodeID"].ToString() + "\" ParentID=\"" + dt.Rows[i]["ParentID"].ToString() + "\">");
                        sb.AppendLine("</Node>");
                    }
                    dt.Dispose();
                }
                sb.AppendLine("</Nodelist>");
                Response.Write(sb);
            }
     
        }
    }
}
