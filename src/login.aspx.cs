/*
 * Builds an HTML form that posts the username and password from the query string to a forum login
 * script on the UC_API host, and places the form in the postconet element. If UC_API contains
 * /uc_server, that segment is removed and logging.php is used at the root. Otherwise /ucenter is
 * removed and the script is under /bbs. Both values are attribute-encoded before they go into the
 * form.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using EvreTix.Common;

public partial class API_login : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        string postconetvalue = "";
        string url = "";
        // UC_API must be set in appSettings; if the key is missing, IndexOf is called on null and
        // throws.
        if (System.Configuration.ConfigurationManager.AppSettings["UC_API"].IndexOf("/uc_server") > -1)
        {
            // The separator is written as &amp; because the URL is placed inside an HTML
            // attribute, where it decodes back to &.
            url = System.Configuration.ConfigurationManager.AppSettings["UC_API"].Replace("/uc_server", "") + "/logging.php?action=login&amp;loginsubmit=yes";
        }
        else
        {
            url = System.Configuration.ConfigurationManager.AppSettings["UC_API"].Replace("/ucenter", "") + "/bbs/logging.php?action=login&amp;loginsubmit=yes";

        }
        postconetvalue = "<form id=\"bbsaction\" name=\"bbsaction\" action=\"" + url + "\" method=\"post\">";
        postconetvalue = postconetvalue + "<input name=\"username\" value=\"" + HttpUtility.HtmlAttributeEncode(Request.QueryString["username"]) + "\" type=\"text\" />";
        postconetvalue = postconetvalue + "<input name=\"password\" value=\"" + HttpUtility.HtmlAttributeEncode(Request.QueryString["password"]) + "\" type=\"password\" />";
        postconetvalue += "<input type=\"submit\" name=\"submit\" id=\"submit\" value=\"Button\" />";
        postconetvalue += "</form>";
        postconet.InnerHtml = postconetvalue;
    }
}
