/*
 * Keeps a per-session list of viewed product ids and returns it as XML. With a valid apiKey, a
 * positive pid is added to Session["ProductList"] if not already present, and then each listed id
 * that still resolves to a product is written as a <newline> entry. Without apiKey the page writes
 * nothing, and a wrong key gets "key_error".
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Security;
using System.Text;
using EvreTix.BLL;
using EvreTix.Model;
using EvreTix.Common;
using EvreTix.Components;

public partial class API_TryList : System.Web.UI.Page
{
    protected B_Products ProductBll = new B_Products();
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.QueryString["apiKey"] != null)
        {
            string key = Request.QueryString["apiKey"];
            string SeKey = SiteConfig.SiteOption.FlexKey;
            if (key == SeKey)
            {
                int pid = DataConverter.CLng(Request.QueryString["pid"]);
                // A pid of zero or less adds nothing but still returns the current list.
                if (pid > 0)
                {
                    if (Session["ProductList"] != null)
                    {
                        string PL = Session["ProductList"].ToString();
                        // The stored list is comma-terminated, for example "3,12,". Prefixing a
                        // comma gives ",3,12,", so every id has a comma on both sides. A search
                        // for ",2," then misses instead of matching inside "12", and 2 is appended
                        // to make "3,12,2,".
                        PL = "," + PL;
                        if (PL.IndexOf("," + pid.ToString() + ",") == -1)
                        {
                            Session["ProductList"] += pid.ToString() + ",";
                        }
                    }
                    else
                    {
                        // On the first visit the session value is null. Object-plus-string
                        // concatenation treats null as empty, so the list starts as "5," for pid
                        // 5.
                        Session["ProductList"] += pid.ToString() + ",";
                    }
                }
                StringBuilder strXML = new StringBuilder();
                strXML.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                strXML.AppendLine("<showlist>");
                if (Session["ProductList"] != null)
                {
                    string LvList = Session["ProductList"].ToString();
                    // RemoveEmptyEntries drops the empty piece after the trailing comma.
                    string[] LvArr = LvList.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < LvArr.Length; i++)
                    {
                        M_Products pmodel = ProductBll.GetproductByid(DataConverter.CLng(LvArr[i]));
                        // Ids whose product no longer loads with a positive ID are skipped, but
                        // they stay in the session list.
                        if (pmodel.ID > 0)
                        {
                            strXML.AppendLine("<newline>");
                            strXML.AppendLine("<ID>" + pmodel.ID + "</ID>");
                            strXML.AppendLine("<Proname>" + SecurityElement.Escape(pmodel.Proname) + "</Proname>");
                            strXML.AppendLine("<Thumbnails>" + SecurityElement.Escape(pmodel.Thumbnails) + "</Thumbnails>");
                            strXML.AppendLine("<Clearimg>" + SecurityElement.Escape(pmodel.Clearimg) + "</Clearimg>");
                            strXML.AppendLine("</newline>");
                        }
                    }
                }
                strXML.AppendLine("</showlist>");
                Response.Write(strXML);
            }
            else
            {
                Response.Write("key_error");
            }
        }
    }
}
