/*
 * Writes a link to /api/ShopSource.aspx on the current host. The surl value is encrypted into sur,
 * and a user tag is encrypted into sus: "<UserID>_member" when logged in, otherwise "-1_visitor".
 * A missing or blank surl only raises an alert and writes no link.
 */
using System;
using System.Web.UI.WebControls;
using System.Web.Security;
using EvreTix.Common;
using EvreTix.BLL;
using EvreTix.Model;

public partial class API_ShopUrl : System.Web.UI.Page
{
    B_User bu = new B_User();
    B_Admin ba = new B_Admin();
    protected void Page_Load(object sender, EventArgs e)
    {
        string url = "";
        string surl = Request["surl"];
        if (surl == null || surl.Trim() == "")
        {
            function.Alert("禁止非法进入!");
            return;
        }
        EvreTix.BLL.Security sec = new EvreTix.BLL.Security();
        string sur = sec.EncryptQueryString(surl);
        string sus = "";
        if (bu.CheckLogin())
        {
            sus = sec.EncryptQueryString(bu.GetLogin().UserID.ToString() + "_member");
        }
        else
        {
            sus = sec.EncryptQueryString("-1_visitor");
        }
        url = "http://" + Request.Url.Authority + "/api/ShopSource.aspx?sus=" + sus + "&sur=" + sur;
        Response.Write(url);
        // Response.End ends the request here, so only the URL text reaches the client and no page
        // markup follows it.
        Response.End();
    }
}
