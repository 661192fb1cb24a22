/*
 * Redirects a visitor to a decrypted target address. sus is decrypted and cut at the first '_'
 * (for example "abc_123" becomes "abc"), and sur is decrypted into the redirect URL. The code and
 * the referrer are then re-encrypted and appended as sus and refurl, joined with '&' rather than
 * '?'. If either parameter is missing or empty, an alert is shown and no redirect happens.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using EvreTix.BLL;
using EvreTix.Common;

public partial class API_ShopSource : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {

        Security sll = new Security();
        string code = Request["sus"];
        string redirect = Request["sur"];
        if (code != null && code != "" && redirect != null && redirect != "")
        {
            string tkr = sll.DecryptQueryString(code);
            code = tkr.Split('_')[0];
            redirect = sll.DecryptQueryString(redirect);
            Response.Redirect(redirect + "&sus=" + sll.EncryptQueryString(code) + "&refurl=" + sll.EncryptQueryString((Request.UrlReferrer != null ? Request.UrlReferrer.ToString() : "")));
        }
        else
        {
            function.Alert("禁止非法闯入！");
            return;
        }
    }
}
