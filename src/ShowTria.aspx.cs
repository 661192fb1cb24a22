/*
 * Returns a page of products as XML for a node, its child nodes and their child nodes, once the
 * apiKey matches the configured FlexKey. A missing or wrong key writes "key_error". Nine products
 * form a page, and a Pageinfo block reports the totals and the bounds of the page.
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

public partial class API_ShowTria : System.Web.UI.Page
{
    protected B_Products ProductBll = new B_Products();
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.QueryString["apiKey"] != null)
        {
            string userkey = BaseClass.CheckInjection(Request.QueryString["apiKey"]);
            string flexkey = SiteConfig.SiteOption.FlexKey;
            if (userkey == flexkey)
            {
                // NodeID is converted to a number before it is placed in the SQL text, so only
                // digits reach the subquery. The query covers three levels: the node itself, its
                // children and its grandchildren.
                int nodeid = DataConverter.CLng(Request.QueryString["NodeID"]);
                DataTable dt = ProductBll.GetWheres("Nodeid in (select Nodeid from ZL_Node where NodeID=" + nodeid.ToString() + " or ParentID=" + nodeid.ToString() + " or ParentID in (select Nodeid from ZL_Node where  ParentID=" + nodeid.ToString() + " ))");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                sb.AppendLine("<Prolist>");
                if (dt != null)
                {
                    int allnum = dt.Rows.Count;
                    // A missing CurrentPage converts to 0 and is treated as page 1; non-numeric
                    // text throws a FormatException.
                    int nowpage = Convert.ToInt32(Request.QueryString["CurrentPage"]);
                    int cp = nowpage;
                    if (nowpage <= 0) { cp = 1; }
                    int pagesize = 9;
                    double a = (double)allnum / pagesize;
                    double b = allnum % pagesize;
                    // The page count rounds up, for example 20 products give Floor(20/9)=2 plus 1
                    // for the remainder 2, which is 3 pages.
                    int pagenum = DataConverter.CLng(Math.Floor(a));
                    if (b > 0) { pagenum++; }
                    int topn = (cp - 1) * pagesize;
                    int endnum = cp * pagesize;
                    // Both bounds are clamped to the row count. Page 3 of 20 rows gives rows 18
                    // and 19, and page 5 gives topn=endnum=20, so no product is written.
                    if (endnum > allnum) { endnum = allnum; }
                    if (topn > allnum) { topn = allnum; }
                    if (dt.Rows.Count > 0)
                    {
                        for (int j = topn; j < endnum; j++)
                        {
                            sb.AppendLine("<product>");
                            sb.AppendLine("<ID>" + dt.Rows[j]["ID"] + "</ID>");
                            sb.AppendLine("<Proname>" + SecurityElement.Escape(dt.Rows[j]["Proname"].ToString()) + "</Proname>");
                            sb.AppendLine("<Thumbnails>" + SecurityElement.Escape(dt.Rows[j]["Thumbnails"].ToString()) + "</Thumbnails>");
                            sb.AppendLine("<Clearimg>" + SecurityElement.Escape(dt.Rows[j]["Clearimg"].ToString()) + "</Clearimg>");
                            double price = DataConverter.CDouble(dt.Rows[j]["LinPrice"]);
                            // The price is always written with two decimals.
                            sb.AppendLine("<LinPrice>" + price.ToString("F2") + "</LinPrice>");
                            sb.AppendLine("</product>");
                        }
                    }
                    sb.AppendLine("<Pageinfo>");
                    sb.AppendLine("<allnum>");
                    sb.AppendLine(allnum.ToString());
                    sb.AppendLine("</allnum>");
                    sb.AppendLine("<nowpage>");
                    // The reported page is the corrected value cp, not the raw query value, so 0
                    // or a negative number reports as 1.
                    sb.AppendLine(cp.ToString());
                    sb.AppendLine("</nowpage>");
                    sb.AppendLine("<PageSize>");
                    sb.AppendLine(pagesize.ToString());
                    sb.AppendLine("</PageSize>");
                    sb.AppendLine("<topnum>");
                    sb.AppendLine(topn.ToString());
                    sb.AppendLine("</topnum>");
                    sb.AppendLine("<nowpagenum>");
                    sb.AppendLine(endnum.ToString());
                    sb.AppendLine("</nowpagenum>");
                    sb.AppendLine("<pagenum>");
                    sb.AppendLine(pagenum.ToString());
                    sb.AppendLine("</pagenum>");
                    sb.AppendLine("</Pageinfo>");
                    dt.Dispose();
                }
                sb.AppendLine("</Prolist>");
                Response.Write(sb.ToString());
            }
            else
            {
                Response.Write("key_error");
            }
        }
        else
        {
            Response.Write("key_error");
        }
    }
}
