/*
 * Records a mobile game payment whose details arrive in the query string. Page_Load first looks
 * for a MobilePay row whose LinkUrl matches the caller: the referrer path, or the client IP from
 * GetClientIP when there is no referrer. It then splits cmd on '<' into a method, an area ID and a
 * user name, and skips any seq that is already stored. Otherwise it inserts a game-pay record,
 * whose hidden flag comes from GetHidden, and a general payment record. Depending on the area's
 * Condition, it may then queue the area's SQL text. GetHidden reads its XML rules through
 * GetSingleNodefordb (the area's own Rules) or GetSingleNode (a config file). Replies are plain
 * "ok" or "Error".
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Xml;
using EvreTix.Common;
using EvreTix.BLL;
using EvreTix.Model;
using EvreTix.API;

public partial class API_MobileApi : System.Web.UI.Page
{
    B_PayPlat bll = new B_PayPlat();
    B_Payment payll = new B_Payment();
    M_PayPlat plat = new M_PayPlat();

    B_GM_Pay b_GM_Pay = new B_GM_Pay();
    B_Game_Area b_Game_Area = new B_Game_Area();
    M_GM_Pay m_GM_Pay = new M_GM_Pay();
    B_Game gll = new B_Game();

    B_MobilePay mp = new B_MobilePay();

    /// <summary>
    /// Checks X-Forwarded-For, then REMOTE_ADDR, then UserHostAddress, and returns the first value
    /// that is neither null nor empty. The header value is returned exactly as received.
    /// </summary>
    private string GetClientIP() 
    { 
         string ip = System.Web.HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"]; 
         if (ip == null || ip == string.Empty) 
         { 
              ip = System.Web.HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"]; 
         } 
         if (ip == null || ip == string.Empty) 
         { 
              ip = System.Web.HttpContext.Current.Request.UserHostAddress; 
         } 
         return ip; 
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        // Every parameter goes through CheckInjection first. cmd is tested again against the raw
        // query string below, which separates a missing cmd from an empty one.
        string post_x = BaseClass.CheckInjection(Request.QueryString["post_x"]);
        string mobile = BaseClass.CheckInjection(Request.QueryString["mobile"]);
        string cmd = BaseClass.CheckInjection(Request.QueryString["cmd"]);
        string xMoney = BaseClass.CheckInjection(Request.QueryString["xMoney"]);
        string seq = BaseClass.CheckInjection(Request.QueryString["seq"]);
        string linkUrl = "";
        // Only the referrer's path is matched, without host or query; a referrer ending in
        // /pay/notify.aspx?x=1 matches a LinkUrl of /pay/notify.aspx. With no referrer, the client
        // IP is matched against LinkUrl instead.
        if (Request.UrlReferrer != null)
        {
            linkUrl = Request.UrlReferrer.AbsolutePath;
        }
        else
        {
            linkUrl = GetClientIP();
        }

        // Single quotes are doubled so the value stays inside the SQL string literal. The request
        // goes on only if at least one MobilePay row has this LinkUrl.
        DataTable MobilePayDT = mp.Select_Where("LinkUrl='" + (linkUrl ?? "").Replace("'", "''") + "'", "*", "");
        // A null table and an empty table both reject the caller with Error.
        if (MobilePayDT == null)
        {
            Response.Write("Error");
            Response.End();
            return;
        }
        if (MobilePayDT.Rows.Count <= 0)
        {
            Response.Write("Error");
            Response.End();
            return;
        }


        if (Request.QueryString["cmd"] != null)
        {
            // An empty cmd writes no reply at all before the final Response.End. Only a cmd
            // missing from the query string writes Error.
            if (cmd != "")
            {
                // cmd needs at least three parts. For example, "pay<12<player1" gives method
                // "pay", area 12 and user "player1"; any parts after the third are ignored. Fewer
                // than three parts write Error.
                if (cmd.Split('<').Length > 2)
                {
                    string[] cmdArr = cmd.Split('<');
                    // If a record with this seq already exists, the reply is "ok" and nothing is
                    // inserted. A repeated notification for the same seq is therefore acknowledged
                    // without creating a second record.
                    if (b_GM_Pay.GetPayBypmn(seq).paymentNum != null)//同一流水号已记录
                    {
                        Response.Write("ok");
                        Response.End();
                        return;
                    }
                    string pagemethon = cmdArr[0];
                    string gm_areaid = cmdArr[1];
                    string gm_username = cmdArr[2];
                    int areaID = DataConverter.CLng(gm_areaid);

                    B_GM_Pay b_gm_pay = new B_GM_Pay();
                    M_GM_Pay model = new M_GM_Pay();
                    B_Game b_game = new B_Game();
                    B_Game_Area b_gameArea = new B_Game_Area();
                    int gameID = 0;

                    // The area record supplies the game ID, GM ID, server IP, port and exchange
                    // scale for the new payment.
                    M_Game_Area m_gameArea = b_gameArea.searchGArea(areaID);
                    gameID = m_gameArea.gID;
                    int gmID = m_gameArea.GMID;

                    model.AreaID = areaID;
                    model.CardNum = "";
                    model.GameID = gameID;
                    model.GameIP = m_gameArea.ServerIP;
                    model.GamePort = DataConverter.CLng(m_gameArea.CommPort);
                    model.GameUser = gm_username;
                    model.IsChange = 0;
                    // GetHidden runs before the insert, so the earlier payments it counts for this
                    // area and GM do not include this one.
                    model.IsHidden = GetHidden(areaID, gmID);
                    model.IsSend = 0;
                    model.Money = DataConverter.CDouble(xMoney);
                    model.paymentNum = seq;
                    model.payPlatID = 0;
                    model.PayTime = System.DateTime.Now;
                    double exchangeMoney = DataConverter.CDouble(xMoney);
                    int scale = m_gameArea.ExchangeScale;
                    // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
                    // number, before the scale is applied. With scale 100, an xMoney of 10.5 gives
                    // 10 * 100 = 1000 points, and 11.5 gives 12 * 100 = 1200.
                    model.Points = Convert.ToInt32(exchangeMoney) * scale;
                    model.Status = 1;

                    model.Ismobile = 1;
                    model.Mobile = mobile;
                    model.Post_x = post_x;

                    b_gm_pay.GetInsert(model);

                    // A second, general payment record is stored with the same seq and amount,
                    // user ID 0 and payment platform 0.
                    M_Payment payment = new M_Payment();
                    payment.UserID = 0;
                    payment.SuccessTime = System.DateTime.Now;
                    payment.Status = 1;//支付状态
                    payment.Remark = "游戏手机支付";
                    payment.PlatformInfo = "";
                    payment.PayTime = System.DateTime.Now;
                    payment.PayPlatID = 0;
                    payment.PaymentNum = seq;
                    payment.PaymentID = 0;
                    payment.MoneyTrue = DataConverter.CDecimal(xMoney);
                    payment.MoneyPay = DataConverter.CDecimal(xMoney);

                    payll.Add(payment);
                    if (model.Status == 1)
                    {
                        B_Game_Area b_gameArea2 = new B_Game_Area();
                        int PointMax, Condition;
                        // The area is read again for PointMax (the threshold), Condition (which
                        // value is compared with the threshold) and Sqlstr (the SQL text to
                        // queue).
                        M_Game_Area ems = b_gameArea2.searchGArea(areaID);
                        PointMax = ems.PointMax;
                        Condition = ems.Condition;
                        switch (Condition)
                        {
                            // Condition 0 compares the payment amount, converted by CLng, with
                            // PointMax; reaching or passing the threshold queues the SQL.
                            case 0:
                                if (DataConverter.CLng(model.Money) >= PointMax)
                                {
                                    B_GmSql gsBll = new B_GmSql();
                                    M_GmSql gs_model = new M_GmSql();
                                    gs_model.ExecuteGid = areaID;
                                    gs_model.ExecuteSql = ems.Sqlstr;
                                    gs_model.IsExecute = 0;
                                    // The SQL is only stored, with IsExecute 0, for later
                                    // execution; nothing here runs it.
                                    gsBll.GetInsert(gs_model);
                                }
                                break;
                            // Condition 1 reads the just-inserted record back by seq and compares
                            // its points (money times ExchangeScale) with PointMax. Any other
                            // Condition value queues nothing.
                            case 1:

                                M_GM_Pay ems2 = b_GM_Pay.GetPayBypmn(seq);

                                int tempPoint = ems2.Points;
                                if (tempPoint >= PointMax)
                                {
                                    B_GmSql gsBll = new B_GmSql();
                                    M_GmSql gs_model = new M_GmSql();
                                    gs_model.ExecuteGid = areaID;
                                    gs_model.ExecuteSql = ems.Sqlstr;
                                    gs_model.IsExecute = 0;
                                    gsBll.GetInsert(gs_model);
                                }
                                break;
                        }
                    }
                }
                else
                {
                    Response.Write("Error");
                    Response.End();
                    return;
                }
                // "ok" is written only after both inserts and any queuing have finished.
                Response.Write("ok");
            }
        }
        else
        {
            Response.Write("Error");
        }

        Response.End();
    }

    /// <summary>
    /// Returns 1 (hide the payment) only when all of these hold: the game's Doff is "1"; the rules
    /// have isopen "open"; the time since this area's last visible payment exceeds doff units;
    /// visible payments in that window total more than money; fewer than degree hidden payments
    /// fall in the last distance days; and the hidden share is below ratio percent. Every other
    /// path returns 0.
    /// </summary>
    private int GetHidden(int areaID, int GMID)
    {
        int gameID = this.b_Game_Area.searchGArea(areaID).gID;//得到游戏ID
        DataTable dtGame = this.gll.searchGame(gameID);

        if (dtGame != null)
        {
            if (dtGame.Rows.Count > 0)
            {
                if (dtGame.Rows[0]["Doff"].ToString() == "1")//判断是否开启屏蔽
                {
                    string ruleCfg = this.b_Game_Area.searchGArea(areaID).Rules;//得到游戏区屏蔽规则配置

                    bool exe = false;
                    //读取配置文件
                    string isOpen = "";
                    string ratio = "";
                    string doff = "";
                    string unit = "";
                    string distance = "";
                    string type = "";
                    string degree = "";
                    string money = "";

                    // Rules stored as XML on the area take priority; the config file is read only
                    // when the area's Rules is empty. In both cases the other settings are read
                    // only when isopen is "open".
                    if (ruleCfg != "")
                    {
                        isOpen = GetSingleNodefordb(ruleCfg, "isopen");
                        if (isOpen == "open")
                        {
                            exe = true;
                            ratio = GetSingleNodefordb(ruleCfg, "ratio");
                            doff = GetSingleNodefordb(ruleCfg, "doff");
                            unit = GetSingleNodefordb(ruleCfg, "unit");
                            distance = GetSingleNodefordb(ruleCfg, "distance");
                            type = GetSingleNodefordb(ruleCfg, "type");
                            degree = GetSingleNodefordb(ruleCfg, "degree");
                            money = GetSingleNodefordb(ruleCfg, "money");
                        }
                    }
                    else
                    {
                        isOpen = this.GetSingleNode("isopen");
                        if (isOpen == "open")
                        {
                            exe = true;
                            ratio = this.GetSingleNode("ratio");
                            doff = this.GetSingleNode("doff");
                            unit = this.GetSingleNode("unit");
                            distance = this.GetSingleNode("distance");
                            type = this.GetSingleNode("type");
                            degree = this.GetSingleNode("degree");
                            money = this.GetSingleNode("money");
                        }
                    }
                    if (exe)
                    {
                        // Only visible, successful payments for this area and GM are counted. The
                        // view is sorted newest first, so its row 0 is the last payment. With no
                        // such payment, lastTime stays DateTime.MinValue, which makes the elapsed
                        // interval very large.
                        DataTable dtPay = b_GM_Pay.Select_Where("ishidden=0 and Status=1 and AreaID=" + areaID + " and GMID=" + GMID + "", "*", "");

                        DateTime lastTime = DateTime.MinValue;
                        if (dtPay != null)
                        {
                            dtPay.DefaultView.Sort = "PayTime desc";
                            if (dtPay.Rows.Count >= 1)
                            {
                                //在此区最后一次充值的时间
                                lastTime = DataConverter.CDate(dtPay.DefaultView[0]["PayTime"]);
                            }
                        }
                        // doff must be an integer; int.Parse throws on empty or non-numeric text,
                        // and nothing in this method catches the exception.
                        int Value1 = int.Parse(doff); //设定的间隔
                        long Value2 = 0; //现实的间隔
                        // Time1 is negative, so each Add call moves back in time. For example,
                        // doff 2 with unit "hour" sets Time2 to two hours ago; 3 whole hours since
                        // the last payment passes the test below, while exactly 2 does not.
                        double Time1 = 0 - Value1; //设置反向的时间精度
                        DateTime Time2 = DateTime.MinValue;

                        //如果读取出时间精度
                        if (unit != "")
                        {
                            switch (unit)
                            {
                                case "day":
                                    Time2 = DateTime.Now.AddDays(Time1);
                                    Value2 = DateTime.Now.Subtract(lastTime).Days;
                                    break;
                                case "hour":
                                    Time2 = DateTime.Now.AddHours(Time1);
                                    Value2 = (long)DateTime.Now.Subtract(lastTime).TotalHours;
                                    break;
                                case "minute":
                                    Time2 = DateTime.Now.AddMinutes(Time1);
                                    Value2 = (long)DateTime.Now.Subtract(lastTime).TotalMinutes;
                                    break;
                                case "sec":
                                    Time2 = DateTime.Now.AddSeconds(Time1);
                                    Value2 = (long)DateTime.Now.Subtract(lastTime).TotalSeconds;
                                    break;
                            }
                        }

                        if (Value2 > Value1)//如果现实间隔大于设定间隔
                        {
                            // Sums Money over visible payments made between Time2 and now. The
                            // (double) cast requires the Money column to hold double values.
                            DataTable dtPay2 = b_GM_Pay.Select_Where("PayTime < '" + DateTime.Now.ToString() + "' and PayTime > '" + Time2.ToString() + "' and ishidden=0 and Status=1 and AreaID=" + areaID + " and GMID=" + GMID + "", "Money", "");

                            double paidMoney = 0;

                            if (dtPay2 != null)
                            {
                                if (dtPay2.Rows.Count > 0)
                                {
                                    for (int i = 0; i < dtPay2.Rows.Count; i++)
                                    {
                                        paidMoney += (double)dtPay2.Rows[i]["Money"];
                                    }
                                }
                            }

                            double currentMoney = DataConverter.CDouble(money);
                            // The method continues only when the windowed total exceeds the
                            // configured money. For example, with money 500, a total of 600
                            // continues and a total of 500 returns 0.
                            if (currentMoney < paidMoney)
                            {
                                DataTable dt = b_GM_Pay.Select_Where("ishidden=1 and Status=1 and AreaID=" + areaID + " and GMID=" + GMID + "", "*", "");

                                // distance is always counted in days, whatever unit is set. Hidden
                                // payments inside that window must number fewer than degree.
                                double tempDistance = 0 - DataConverter.CDouble(distance);
                                DateTime tempTime = DateTime.Now.AddDays(tempDistance);

                                DataRow[] rows = dt.Select("PayTime<'" + DateTime.Now.ToString() + "' and PayTime>'" + tempTime.ToString() + "'");
                                if (rows.Length < int.Parse(degree))
                                {
                                    // ratio is a percentage. With ratio 10, ratios is 0.10; hidden
                                    // 50 against success 1000 gives p = 0.05, so the payment is
                                    // hidden. A success total of 0 makes p infinite or NaN, and
                                    // either one returns 0.
                                    double ratios = DataConverter.CDouble(ratio) / 100;

                                    double hiddenPay = DataConverter.CDouble(b_GM_Pay.isHidden(GMID, areaID));
                                    double success = DataConverter.CDouble(b_GM_Pay.success(GMID, areaID));
                                    double p = hiddenPay / success;

                                    if (ratios > p)
                                    {
                                        return 1;
                                    }
                                    else
                                    {
                                        return 0;
                                    }
                                }
                                else
                                {
                                    return 0;
                                }
                            }
                            else
                            {
                                return 0;
                            }
                        }
                        else
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return 0;
                }
            }
            // This line is reached only when the game table has no rows, because every branch
            // inside returns first.
            dtGame.Dispose();
        }
        return 0;

    }
    /// <summary>
    /// Reads one child of the GameConfig root from ../config/GameConfig.config, resolved relative
    /// to this page. An empty file, a missing node, or any read or parse exception returns an empty
    /// string.
    /// </summary>
    private string GetSingleNode(string Nodetree)
    {
        try
        {
            string filename = System.Web.HttpContext.Current.Server.MapPath("../config/GameConfig.config");
            string hiddenConfig = FileSystemObject.ReadFile(filename);
            if (hiddenConfig != "")
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(hiddenConfig);
                XmlNode root = doc.SelectSingleNode("GameConfig");
                return root.SelectSingleNode(Nodetree).InnerText;
            }
            else
            {
                return "";
            }
        }
        catch (Exception ex)
        {
            return "";
        }
    }
    /// <summary>
    /// Works the same way as GetSingleNode but parses the XML text it is given. A missing node or
    /// invalid XML is caught and returns an empty string.
    /// </summary>
    private string GetSingleNodefordb(string XmlContent, string Nodetree)
    {
        try
        {
            string hiddenConfig = XmlContent;
            if (hiddenConfig != "")
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(hiddenConfig);
                XmlNode root = doc.SelectSingleNode("GameConfig");
                return root.SelectSingleNode(Nodetree).InnerText;
            }
            else
            {
                return "";
            }
        }
        catch (Exception ex)
        {
            return "";
        }
    }
}
