/*
 * Records an order report sent in the query string and pays out rebates for it. Page_Load loads
 * any stored rebate order with the same orderid and fills it from the parameters; money values
 * arrive in hundredths and are divided by 100. The member's rebate comes from their group's rate,
 * and two upline rebates come from the shop's page rates. When stat is 1, the member and up to two
 * upline users are credited, and OrderState 1 marks the order as already paid. The record is then
 * updated or inserted. "[success]" is written only when the record was stored and the date, order
 * ID and a positive total are present.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using EvreTix.BLL;
using EvreTix.Common;
using EvreTix.Model;

public partial class API_Weiyi_data : System.Web.UI.Page
{
    B_RebateOrder brebate = new B_RebateOrder();
    B_User buser = new B_User();
    B_Shopsite bshop = new B_Shopsite();
    B_Group bgroup = new B_Group();
    B_Allianceinfo balli = new B_Allianceinfo();
    B_Page bpage = new B_Page();
    protected void Page_Load(object sender, EventArgs e)
    {
        string cdate = Request.QueryString["cdate"];//成交日期
        string websiteid = Request.QueryString["websitid"];//效果网站联盟id 
        string uid = Request.QueryString["uid"];//效果推广联盟id
        string merchantid = Request.QueryString["merchantid"];//商家网站id
        string orderid = Request.QueryString["orderid"];//订单号
        string pid = Request.QueryString["pid"];//商品id
        string pnum = Request.QueryString["pnum"];//商品数量
        string price = Request.QueryString["price"];//单价
        string sumprice = Request.QueryString["sumprice"];//总价
        string unit = Request.QueryString["unit"];//商品单位
        string mperd = Request.QueryString["mper"];//每瓶数量
        string commission = Request.QueryString["commission"];//效果广告位分成的商业佣金
        string stat = Request.QueryString["stat"];//状态

        // The loaded model's Id decides below whether the record is updated or inserted. Its
        // stored OrderState is what prevents a second payout.
        M_RebateOrder model = brebate.GetSelByOrderID(orderid);
        model.UnionId = "唯一";
        model.OrderNo = orderid;
        model.OrderData = DataConverter.CDate(cdate);
        model.UserId = uid;
        M_UserInfo muser = buser.GetUserByUserID(DataConverter.CLng(uid));
        // commission is in hundredths, so 1250 becomes 12.5.
        model.Commision = DataConverter.CDouble(commission) / 100;//单笔订单佣金
        model.WebsiteId = websiteid;
        //现在返利商家定义为公司
        M_Shopsite mshop = bshop.GetSelByName(merchantid);
        if (mshop != null && mshop.id > 0)
        {
            model.Shopsite = mshop.id.ToString();
        }
        else
        {
            model.Shopsite = websiteid;
        }
        if (muser != null && muser.UserID > 0)
        {
            M_Group mgroup = bgroup.GetByID(muser.GroupID);
            if (mgroup.GroupID > 0)
            {
                model.ProfileMoney = model.Commision * mgroup.RebateRate;//会员返利现金
                if (mshop != null && mshop.id > 0)
                {
                    // Worked example: commission 12.5 with group RebateRate 0.4 gives a member
                    // amount of 5. With PageRebateRate 0.1 and PrantPageRebate 0.05, the upline
                    // gets (12.5 - 5) * 0.1 = 0.75 and the next level gets 0.375.
                    model.ParentRebate = (model.Commision - model.ProfileMoney) * mshop.PageRebateRate;//上级返利金额
                    model.ParentPRebate = (model.Commision - model.ProfileMoney) * mshop.PrantPageRebate;//上上级返利金额
                    // For group 2 with a positive shop RebateRate, the member amount is replaced
                    // here. The two upline amounts have already been computed from the group-based
                    // amount and are not changed.
                    if (mshop.RebateRate > 0 && mgroup.GroupID == 2)
                    {
                        model.ProfileMoney = model.Commision * mshop.RebateRate;//会员返利
                    }
                }
            }
        }
        model.OrderFbackData = DateTime.Now;//订单时间
        model.MerSumPrice = DataConverter.CDouble(sumprice) / 100;//商品总价
        model.MerNum = DataConverter.CLng(pnum);//商品数量
        model.MerPrice = DataConverter.CDouble(price) / 100;//商品单价
        // OrderMoney is quantity times unit price, not sumprice; 3 items at a price of 1999
        // (19.99) give 59.97.
        model.OrderMoney = model.MerNum * model.MerPrice;

        if (DataConverter.CLng(stat) == 1)//订单成功状态
        {
            // paid is read before OrderState is overwritten, so a repeated stat=1 report for an
            // order already at state 1 credits nobody a second time.
            bool paid = model.OrderState == 1;//已返利的订单不再返利
            model.OrderState = 1;//已返利
            if (!paid && muser != null && muser.UserID > 0)
            {
                // The new balance is written as the value read plus the rebate.
                buser.UpdateRebatesBalance(muser.UserID, muser.RebatesBalance + model.ProfileMoney);
                // The member's PageId leads to a page whose UserID is the direct upline and whose
                // ParentUserID is the level above. Each of these users is credited only if found.
                M_Page mpage = bpage.GetSelect(muser.PageId);
                if (mpage != null && mpage.ID > 0)
                {
                    M_UserInfo parentuser = buser.GetUserByUserID(mpage.UserID);
                    if (parentuser != null && parentuser.UserID > 0)
                    {
                        model.ParentUser = parentuser.UserID.ToString();
                        buser.UpdateSiteRebatesBalance(mpage.UserID, parentuser.SiteRebateBalance + model.ParentRebate);
                    }
                    M_UserInfo pparentuser = buser.GetUserByUserID(mpage.ParentUserID);
                    if (pparentuser != null && pparentuser.UserID > 0)
                    {
                        model.ParentPUser = pparentuser.UserID.ToString();
                        buser.UpdateSiteRebatesBalance(mpage.ParentUserID, pparentuser.SiteRebateBalance + model.ParentPRebate);
                    }
                }
            }
        }
        else if (DataConverter.CLng(stat) == 2)
        {
            model.OrderState = 2;//失效
        }
        else
        {
            // Any other stat value sets the state to 0.
            model.OrderState = 0;
        }

        int isAdd = 0;
        bool isUpd = false;

        if (model.Id > 0)
        {
            isUpd = brebate.GetUpdate(model);
        }
        else
        {
            isAdd = brebate.GetInsert(model);
        }
        // The record is saved whether or not this check passes; the check decides only whether
        // "[success]" is written.
        if (!string.IsNullOrEmpty(cdate) && !string.IsNullOrEmpty(orderid) && DataConverter.CDouble(sumprice) > 0)
        {
            if (isAdd > 0 || isUpd == true)
                Response.Write("[success]");
        }
    }
}
