/*
 * Records a rebate order from an order notification passed in the query string. It loads any
 * existing record for the order code and fills in the order date, commission, shop and user. It
 * computes the member's share and the parent rebates from the user's group rate and the shop's
 * rates. It updates the record when one was found and inserts it otherwise, and writes no response
 * body.
 */
using System;
using EvreTix.BLL;
using EvreTix.Common;
using EvreTix.Model;

public partial class API_linktech_data : System.Web.UI.Page
{
    B_RebateOrder brebate = new B_RebateOrder();
    B_Shopsite bshop = new B_Shopsite();
    B_User buser = new B_User();
    B_Group bgroup = new B_Group();
    B_Allianceinfo balli = new B_Allianceinfo();
    B_Page bpage = new B_Page();
    protected void Page_Load(object sender, EventArgs e)
    {       
        // Every parameter passes through CheckInjection before use.
        string yyyymmdd = EvreTix.Common.BaseClass.CheckInjection(Request.QueryString["yyyymmdd"]);
        string hhmiss = EvreTix.Common.BaseClass.CheckInjection(Request.QueryString["hhmiss"]);
        string o_cd = EvreTix.Common.BaseClass.CheckInjection(Request.QueryString["o_cd"]);
        string m_id = EvreTix.Common.BaseClass.CheckInjection(Request.QueryString["m_id"]);
        string mbr_id = EvreTix.Common.BaseClass.CheckInjection(Request.QueryString["mbr_id"]);
        string comm = EvreTix.Common.BaseClass.CheckInjection(Request.QueryString["comm"]);
        string u_id = EvreTix.Common.BaseClass.CheckInjection(Request.QueryString["u_id"]);
        string p_cd = EvreTix.Common.BaseClass.CheckInjection(Request.QueryString["p_cd"]);
        string it_cnt = EvreTix.Common.BaseClass.CheckInjection(Request.QueryString["it_cnt"]);
        string price = EvreTix.Common.BaseClass.CheckInjection(Request.QueryString["price"]);
        string c_cd =EvreTix.Common.BaseClass.CheckInjection(Request.QueryString["c_cd"]);
        // The lookup result is reused, and its Id at the end decides between update and insert.
        M_RebateOrder modelReOrder = brebate.GetSelByOrderID(o_cd);

        modelReOrder.UnionId = "领克特";
        modelReOrder.OrderNo = o_cd;
        // Reorders a yyyymmdd value into yyyy/mm/dd for CDate, so the parameter must hold at least
        // eight characters.
        modelReOrder.OrderData= DataConverter.CDate(yyyymmdd.Substring(0, 4) + "/" + yyyymmdd.Substring(4, 2) + "/" + yyyymmdd.Substring(6, 2));
        modelReOrder.Commision =DataConverter.CDouble(comm);
        // The shop is stored by id when a shop with that name exists, and by the raw m_id
        // otherwise.
        M_Shopsite modelShop = bshop.GetSelByName(m_id);
        if (modelShop != null && modelShop.id > 0)
        {
            modelReOrder.Shopsite = modelShop.id.ToString();
        }
        else 
        {
            modelReOrder.Shopsite = m_id; 
        }
        
        modelReOrder.UserId = u_id;
        M_UserInfo modelUser = buser.GetUserByUserID(DataConverter.CLng(u_id));
        if (modelUser != null && modelUser.UserID > 0)
        {
            M_Group modelGroup = bgroup.GetByID(modelUser.GroupID);
            if (modelGroup.GroupID > 0)
            {
                // The member's share is the commission times the group rate. For example, with a
                // commission of 100 and a rate of 0.5 the share is 50, and a shop PageRebateRate
                // of 0.2 then gives a parent rebate of (100 − 50) × 0.2 = 10.
                modelReOrder.ProfileMoney = DataConverter.CDouble(comm) * modelGroup.RebateRate;
                if (modelShop != null && modelShop.id > 0)
                {
                    modelReOrder.ParentRebate = (modelReOrder.Commision - modelReOrder.ProfileMoney) * modelShop.PageRebateRate;
                    modelReOrder.ParentPRebate = (modelReOrder.Commision - modelReOrder.ProfileMoney) * modelShop.PrantPageRebate;

                    // For group 2 with a positive shop rate, the share is replaced by commission ×
                    // shop rate, after the parent rebates were already computed from the
                    // group-based share.
                    if (modelShop.RebateRate > 0 && modelGroup.GroupID == 2)
                    {
                        modelReOrder.ProfileMoney = modelReOrder.Commision * modelShop.RebateRate;
                    }
                }
               
            }
        }

        modelReOrder.OrderFbackData = System.DateTime.Now;
        modelReOrder.OrderState = 0;
        // OrderMoney keeps the fractional product of count and price, while MerNum and MerPrice go
        // through CLng before MerSumPrice is multiplied from them.
        modelReOrder.OrderMoney = DataConverter.CDouble(it_cnt) * DataConverter.CDouble(price);
        modelReOrder.MerNum = DataConverter.CLng(it_cnt);
        modelReOrder.MerPrice = DataConverter.CLng(price);
        modelReOrder.MerSumPrice=modelReOrder.MerNum * modelReOrder.MerPrice;
        
        // A positive Id means an existing record was loaded for this order code, so it is updated
        // rather than inserted again.
        if (modelReOrder != null && modelReOrder.Id > 0) {
            brebate.GetUpdate(modelReOrder);
        } else {
            brebate.GetInsert(modelReOrder);
        }
    }
}
