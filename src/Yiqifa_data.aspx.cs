/*
 * Records an affiliate order callback from query parameters into a rebate order under the union
 * name "亿起发". The existing record for order_no is loaded, or a new one is filled if none exists.
 * Amounts are scaled from cents, and the site and user are resolved. The user's share and two
 * site-owner shares are derived from group and shop rates. Status "A" marks the order paid and
 * credits balances only on its first arrival, "F" and "R" set other states, and the record is then
 * updated or inserted. The reply is a code from "1", "2" or "-1".
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using EvreTix.Common;
using EvreTix.BLL;
using EvreTix.Model;
using System.Web.Security;

public partial class API_Yiqifa_data : System.Web.UI.Page
{
    B_RebateOrder brebate = new B_RebateOrder();
    B_User buser = new B_User();
    B_Shopsite bshop = new B_Shopsite();
    B_Group bgroup = new B_Group();
    B_Allianceinfo balli = new B_Allianceinfo();
    B_Page bpage = new B_Page();
    protected void Page_Load(object sender, EventArgs e)
    {
        string order_time = Request.QueryString["order_time"];
        string wid = Request.QueryString["wid"];
        string order_no = Request.QueryString["order_no"];
        string prod_name = Request.QueryString["prod_name"];
        string prod_count = Request.QueryString["prod_count"];
        string prod_money = Request.QueryString["prod_money"];
        string commision = Request.QueryString["commision"];
        string feed_back = Request.QueryString["feed_back"];
        string status = Request.QueryString["status"];

        // The loaded record decides the final step: a positive Id is updated, any other Id is
        // inserted.
        M_RebateOrder rebate = brebate.GetSelByOrderID(order_no);
        rebate.UnionId = "亿起发";
        rebate.OrderNo = order_no;
        rebate.OrderData = DataConverter.CDate(order_time);
        rebate.WebsiteId = wid;
        rebate.MerNum = DataConverter.CLng(prod_count);
        // Money arrives in cents, so prod_money "1999" becomes 19.99 and commision "1000" becomes
        // 10.00.
        rebate.MerPrice = DataConverter.CDouble(prod_money) / 100;
        // With prod_count 3 and a price of 19.99, MerSumPrice is 59.97.
        rebate.MerSumPrice = rebate.MerNum * rebate.MerPrice;
        M_Shopsite shopmodel = bshop.GetSelByName(wid);
        rebate.Commision = DataConverter.CDouble(commision) / 100;

        if (shopmodel != null && shopmodel.id > 0)
        {
            rebate.Shopsite = shopmodel.id.ToString();
        }
        else
        {
            // When no shop site matches wid, the raw wid is stored in its place.
            rebate.Shopsite = wid;
        }
        M_UserInfo usermodel = buser.GetUserByUserID(DataConverter.CLng(feed_back));
        // The raw feed_back text is stored even when it matches no user.
        rebate.UserId = feed_back;

        if (usermodel != null && usermodel.UserID > 0)
        {
            M_Group guser = bgroup.GetByID(usermodel.GroupID);
            if (guser.GroupID>0)
            {
                // The user's share is commission times the group rate: 10.00 × 0.5 gives 5.00. The
                // owner shares below are taken from the remaining 5.00, so a PageRebateRate of 0.2
                // gives 1.00.
                rebate.ProfileMoney = rebate.Commision * guser.RebateRate;
                if (shopmodel != null && shopmodel.id > 0)
                {
                    //站长佣金
                    rebate.ParentRebate = (rebate.Commision - rebate.ProfileMoney) * shopmodel.PageRebateRate;
                    //站长上级佣金
                    rebate.ParentPRebate = (rebate.Commision - rebate.ProfileMoney) * shopmodel.PrantPageRebate;

                    // For group 2 with a positive shop rate, the user's share is replaced
                    // afterwards. The owner shares already computed from the group-based remainder
                    // are kept.
                    if (shopmodel.RebateRate>0 && guser.GroupID==2)
                    {
                        rebate.ProfileMoney = rebate.Commision * shopmodel.RebateRate;
                    }
                }
            }
        }
        rebate.OrderFbackData = DateTime.Now;
        if (status == "A")
        {
            // The old state is captured before it is overwritten, so a repeated "A" callback for
            // an already paid order credits no balance again.
            bool paid = rebate.OrderState == 1;//已返利的订单不再返利
            rebate.OrderState = 1;
           
            if (!paid && usermodel != null && usermodel.UserID > 0)
            {
                // The new balance is the value read when the user was loaded plus this order's
                // share.
                buser.UpdateRebatesBalance(usermodel.UserID, usermodel.RebatesBalance+rebate.ProfileMoney);
                M_Page pagemodel = bpage.GetSelect(usermodel.PageId);
                if (pagemodel != null && pagemodel.ID > 0)
                {
                    // The owner of the user's page receives ParentRebate, and that page's
                    // ParentUserID receives ParentPRebate. Each is credited only when the user
                    // exists.
                    M_UserInfo parentuser=buser.GetUserByUserID(pagemodel.UserID);
                    if (parentuser!=null&&parentuser.UserID>0)
                    {
                        rebate.ParentUser = parentuser.UserID.ToString();
                        buser.UpdateSiteRebatesBalance(pagemodel.UserID, parentuser.SiteRebateBalance + rebate.ParentRebate);
                    }
                    M_UserInfo pparentuser = buser.GetUserByUserID(pagemodel.ParentUserID);
                    if (pparentuser!=null&&pparentuser.UserID>0)
                    {
                        rebate.ParentPUser = pparentuser.UserID.ToString();
                        buser.UpdateSiteRebatesBalance(pagemodel.ParentUserID, pparentuser.SiteRebateBalance + rebate.ParentPRebate);
                    }
                }
            }
                
               
        }
        if (status == "F")
        {
            rebate.OrderState = 2;
        }
        // Any status other than A, F or R leaves the loaded OrderState unchanged.
        if (status == "R")
        {
            rebate.OrderState = 0;
        }
        // Computed again from the raw text as doubles, for example 3 × 1999 / 100 = 59.97. It does
        // not reuse MerSumPrice.
        rebate.OrderMoney = DataConverter.CDouble(prod_count) * DataConverter.CDouble(prod_money) / 100;

        bool success = false;
        int success1 = 0;
        if (rebate.Id > 0)
        {
            success = brebate.GetUpdate(rebate);
        }
        else
        {
            success1 = brebate.GetInsert(rebate);
        }
        // "1" means saved with order_no, prod_money and prod_count all present. "2" means the
        // update or insert failed. "-1" means the record was saved but one of those parameters was
        // empty.
        if (!string.IsNullOrEmpty(order_no) && !string.IsNullOrEmpty(prod_money) && !string.IsNullOrEmpty(prod_count) && (success1 > 0 || success))
        {
            Response.Write("1");
        }
        else if (success1 <= 0 && !success)
        {
            Response.Write("2");
        }
        else
        {
            Response.Write("-1");
        }
    }
}
