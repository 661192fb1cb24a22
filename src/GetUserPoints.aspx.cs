/*
 * Writes the current user's point total as plain text. A logged-in user (UserID above 0) gets the
 * sum of the "blogpoint" and "dizpoint" entries returned by ExpOrderMan, or 0 when that lookup
 * returns null; a request with no login writes "0".
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using EvreTix.Common;
using EvreTix.Components;
using EvreTix.BLL;
using EvreTix.Model;
using EvreTix.API;

public partial class API_GetUserPoints : System.Web.UI.Page
{
    B_Group gll = new B_Group();
    B_User ull = new B_User();
    B_IServerReply breplay = new B_IServerReply();
    B_IServer bise = new B_IServer();
    ApiConfig ApiCfg = new ApiConfig("/Config/pdo.config");

    protected void Page_Load(object sender, EventArgs e)
    {
        if (ull.GetLogin().UserID > 0)
        {
            ExpOrderMan expMn = new ExpOrderMan();
            Dictionary<string, int> exp = expMn.GetUserPoint();
            int userTotalPoint = 0;
            if (exp != null)
            {
                // The dictionary is indexed directly, so a non-null result must contain both keys;
                // a missing key throws KeyNotFoundException instead of writing 0.
                userTotalPoint = exp["blogpoint"] + exp["dizpoint"];
            }
            Response.Write(userTotalPoint.ToString());
            return;
        }
        else
        {
            Response.Write("0");
        }
    }
}
