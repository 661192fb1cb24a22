/*
 * Serves as a site-to-site sync endpoint: it reads the raw request body as UTF-8, decodes it with
 * the configured site key and dispatches on the Method query value. ChildGO, ChildAnsWer and
 * MainAnsWer parse a small result XML (return and lid) and update the matching send-list entry.
 * Getinfo copies the children of InfoContent into page fields, checks the caller (a license lookup
 * in Server mode, a URL match otherwise), then runs SiteAll, which dispatches on InfoClass and
 * istype and reads those same fields, so parsing must come first. Many SiteAll branches post a
 * return/lid XML back to a peer's answer method, and Getinfo ends by writing True or False.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Xml;
using EvreTix.Common;
using EvreTix.BLL;
using EvreTix.SiteServer;
using EvreTix.Components;
using EvreTix.Model;
using EvreTix.Sns;
using EvreTix.ZLEnum;
using System.Text;
using System.Net.Mail;
using System.Web.SessionState;

public partial class API_SitePortApi : System.Web.UI.Page
{
    #region 变量声明
    /// <summary>
    /// Read once when the page object is built; SiteAll builds the answer URLs from SiteConfig
    /// directly instead of from this copy.
    /// </summary>
    string ServerApiUrl = SiteConfig.SiteOption.ServerApiUrl;
    B_User ull = new B_User();
    B_Model mll = new B_Model();
    B_Node nll = new B_Node();
    B_Label lall = new B_Label();
    B_ModelField mfll = new B_ModelField();
    B_Content cll = new B_Content();
    B_Program bp = new B_Program();
    B_SitePas bsp = new B_SitePas();
    B_SiteInfoXMl six = new B_SiteInfoXMl();
    SiteUser su = new SiteUser();
    B_SendList blist = new B_SendList();
    B_UnionInfo bu = new B_UnionInfo();
    SendList slo = new SendList();
    /// <summary>
    /// Filled from the ServerType element of a Getinfo request; SiteAll compares it with "Server"
    /// to choose the main-site or child-site behaviour for content and model requests.
    /// </summary>
    string ServerType = "";
    /// <summary>
    /// Page size used by the paging branches; it stays 1 when the request carries no pagesize
    /// element.
    /// </summary>
    int pagesize = 1;
    /// <summary>
    /// -1 means no Ftype element arrived; branch 13/4 only walks FIDs when Ftype was set to
    /// something other than -1.
    /// </summary>
    int Ftype = -1;
    string userinfo = "";
    /// <summary>
    /// Comma-separated program IDs read by branch 13/4.
    /// </summary>
    string FIDs="";
    /// <summary>
    /// Optional user ID of the inviting member; empty means no friendship rows are created for a
    /// new registration.
    /// </summary>
    string SendID = "";
    /// <summary>
    /// Kept as text and matched against "1", "2" and "3" in branch 16; any other value writes
    /// nothing there.
    /// </summary>
    string UserType = "";
    M_LogInfo mlog = new M_LogInfo();
    B_Log blog = new B_Log();
    B_UnionInfo bui = new B_UnionInfo();
    #endregion

    //新闻频道表变量声明
    ///<summary>
    /// 信息类型
    ///</summary>
    private int InfoClass;
    ///<summary>
    /// 父栏目ID
    ///</summary>
    private int FID;
    ///<summary>
    /// 排序ID
    ///</summary>
    private int orderid;
    ///<summary>
    /// 同步关系ID
    ///</summary>
    private int SID;
    ///<summary>
    /// 是标识符或节点ID
    ///</summary>
    private int istype;
    ///<summary>
    /// 组ID
    ///</summary>
    private int GID;
    /// <summary>
    /// Send-list entry ID that is echoed back inside every return/lid reply, so the answer methods
    /// can find the entry again.
    /// </summary>
    private int lid;
    private int nodeid;
    /// <summary>
    /// Backing field of the actionclass property.
    /// </summary>
    private int api_action;
    private int model;

    #region 页面加载
    protected void Page_Load(object sender, EventArgs e)
    {
        // Stays false unless SiteAll runs after the caller passes its check; at the end of Getinfo
        // it decides whether True or False is written.
        bool isvalue = false;
        // Passed to SiteAll as Actionname; only the Putinfo branch sets it to POST, so a Getinfo
        // request always passes GET.
        string mema = "GET";
        string Method = Get("Method");
        // The body is read for every method, not only for the XML-based ones.
        Stream postStream = Request.InputStream;
        StreamReader reader = new StreamReader(postStream, System.Text.Encoding.UTF8);
        string bXml = reader.ReadToEnd();
        // An empty body is left as the empty string and is not decoded.
        if (bXml != "")
        {

            // Both ends must share SiteKey; with a different key the decoded text will not load as
            // XML in the branches below.
            bXml = EvreTix.Common.BaseClass.Decode(bXml, SiteConfig.SiteOption.SiteKey);
        }
        // Putinfo hands off to SendSite and writes no response text of its own.
        if (Method == "Putinfo")
        {
            mema = "POST";
            SendSite(mema);
                
        }
        // Accepted only when the caller's address equals the host part of the configured
        // ServerApiUrl as text, so this matches only when the URL names the server by the same
        // address string that REMOTE_ADDR reports.
        if (Method == "ChildGO" && Request.ServerVariables["REMOTE_ADDR"] == new Uri(SiteConfig.SiteOption.ServerApiUrl.Trim()).Host)
        {
            XmlDocument xd = new XmlDocument();
            // With no resolver, external resources referenced by the document are not fetched
            // while it loads.
            xd.XmlResolver = null;
            xd.LoadXml(bXml);
            // Both elements must exist and have a text child; if either is missing, FirstChild or
            // InnerText is reached through null and a NullReferenceException ends the request.
            XmlNode isgo = xd.SelectSingleNode("//return");
            XmlNode lidn = xd.SelectSingleNode("//lid");
            string isG = isgo.FirstChild.InnerText;
            string LID = lidn.FirstChild.InnerText;
            SendList list = new SendList();
            // Stores the True/False text against send-list entry LID; LID is converted to a number
            // with CLng first.
            list.UpList(EvreTix.Common.DataConverter.CLng(LID), isG);
        }
        // Accepted only from addresses that IsSiteIP recognises as registered sites; after the
        // entry is updated, ApiSetListChild continues with the same LID.
        if (Method == "ChildAnsWer" && bsp.IsSiteIP(Request.ServerVariables["REMOTE_ADDR"]))
        {
            XmlDocument xd = new XmlDocument();
            xd.XmlResolver = null;
            xd.LoadXml(bXml);
            XmlNode isgo = xd.SelectSingleNode("//return");
            XmlNode lidn = xd.SelectSingleNode("//lid");
            string isG = isgo.FirstChild.InnerText;
            string LID = lidn.FirstChild.InnerText;
            SendList list = new SendList();
            list.UpList(EvreTix.Common.DataConverter.CLng(LID), isG);
            list.ApiSetListChild(LID);
        }
        // Same check and update as ChildAnsWer, followed by ApiSetList instead of ApiSetListChild.
        if (Method == "MainAnsWer" && bsp.IsSiteIP(Request.ServerVariables["REMOTE_ADDR"]))
        {
            XmlDocument xd = new XmlDocument();
            xd.XmlResolver = null;
            xd.LoadXml(bXml);
            XmlNode isgo = xd.SelectSingleNode("//return");
            XmlNode lidn = xd.SelectSingleNode("//lid");
            string isG = isgo.FirstChild.InnerText;
            string LID = lidn.FirstChild.InnerText;
            SendList list = new SendList();
            list.UpList(EvreTix.Common.DataConverter.CLng(LID), isG);
            list.ApiSetList(LID);
        }
        // isvalu is never changed below, so SiteAll always receives Power = false from this branch
        // and DataWork is never reached this way.
        if (Method == "Getinfo")
        {
            bool isvalu = false;
            XmlDocument xd = new XmlDocument();
            xd.XmlResolver = null;
            xd.LoadXml(bXml);
            // SiteLicense is read only in Server mode; InfoContent must exist, or ChildNodes is
            // read through null.
            XmlNode siteXml = xd.SelectSingleNode("//SiteLicense");
            XmlNode Sites = xd.SelectSingleNode("//InfoContent");
            XmlNodeList bclasss = Sites.ChildNodes;
            string Slist = "";
            // Each child is matched by element name; unknown names are ignored and a repeated name
            // overwrites the earlier value. Slist is shared by Table, nodees and IDS, so the last
            // of these wins. For example, InfoContent holding InfoClass 11, FID 5 and a Table
            // element sets InfoClass = 11, FID = 5 and Slist = "<Table>…</Table>".
            foreach (XmlNode bClass in bclasss)
            {
                switch (bClass.Name)
                {
                    case "InfoClass": InfoClass = DataConverter.CLng(bClass.FirstChild.InnerText); break;
                    case "FID": FID = DataConverter.CLng(bClass.FirstChild.InnerText); break;
                    case "orderid": orderid = DataConverter.CLng(bClass.FirstChild.InnerText); break;
                    case "SID": SID = DataConverter.CLng(bClass.FirstChild.InnerText); break;
                    case "ServerType": ServerType = bClass.FirstChild.InnerText; break;
                    case "istype": istype = DataConverter.CLng(bClass.FirstChild.InnerText); break;
                    case "GID": GID = DataConverter.CLng(bClass.FirstChild.InnerText); break;
                    case "lid": lid = DataConverter.CLng(bClass.FirstChild.InnerText); break;
                    // Table and nodees keep their inner XML re-wrapped in their own tag, so
                    // SiteAll receives a complete XML fragment instead of text.
                    case "Table": Slist = "<Table>" + bClass.InnerXml + "</Table>"; break;
                    case "pagesize": pagesize = DataConverter.CLng(bClass.FirstChild.InnerText); break;
                    case "nodeid": nodeid = DataConverter.CLng(bClass.FirstChild.InnerText); break;
                    case "model": model = DataConverter.CLng(bClass.FirstChild.InnerText); break;
                    case "nodees": Slist = "<nodees>" + bClass.InnerXml + "</nodees>"; break;
                    case "IDS": Slist =   bClass.FirstChild.InnerText; break;
                    case "Ftype": Ftype = DataConverter.CLng(bClass.FirstChild.InnerText); break;
                    case "FIDs": FIDs = bClass.FirstChild.InnerText; break;
                    case "UserInfo": userinfo = "<Table>" + bClass.InnerXml + "</Table>"; break;
                    // SendID is the only element that may be empty; every other case reads
                    // FirstChild and fails on an empty element.
                    case "SendID": SendID= bClass.FirstChild != null ? bClass.FirstChild.InnerText : ""; break;
                    case "UserType": UserType = bClass.FirstChild.InnerText; break;
                    
              }
            }
            //数据授权
            if (SiteConfig.SiteOption.ServerType == "Server")
            {
                // GetID derives the site record ID from the license text, and CLng turns it into
                // the number used in the S_ID filter.
                string slcs = siteXml.FirstChild.InnerText; string slicevlu = su.GetID(slcs);
                DataTable slicevalue = bsp.Select_Where(" S_ID=" + DataConverter.CLng(slicevlu), " * ", "");
                if (slicevalue.Rows.Count > 0)
                {
                    // The stored PasType and Pas drive GetLicenseList, which yields the account at
                    // index 0 and the password at index 1.
                    string[] sliste = su.GetLicenseList(slcs, slicevalue.Rows[0]["PasType"].ToString(), slicevalue.Rows[0]["Pas"].ToString());
                    if (sliste.Length > 0)
                    {
                        // Both values must equal the stored SiteAccount and SitePas; if the row is
                        // missing or the array is empty, isvalue keeps false.
                        if (sliste[0] == slicevalue.Rows[0]["SiteAccount"].ToString() && sliste[1] == slicevalue.Rows[0]["SitePas"].ToString())
                        {
                            // The license must also not be past endTime and must have states equal
                            // to 1 before SiteAll runs.
                            if (DataConverter.CDate(slicevalue.Rows[0]["endTime"].ToString()) >= System.DateTime.Now && DataConverter.CLng(slicevalue.Rows[0]["states"].ToString()) == 1)
                            {
                                isvalue = SiteAll(isvalu, Slist, mema, InfoClass);

                            }
                            else
                            {
                                isvalue = false;
                            }
                        }
                        else
                        {
                            isvalue = false;
                        }
                        if (slicevalue != null)
                        {
                            slicevalue.Dispose();
                        }
                    }
                }
            }
            else
            {
                String currUrl = ("http://" + Request.ServerVariables["REMOTE_ADDR"] + Request.ServerVariables["URL"]).Trim();
                if (currUrl.Equals(SiteConfig.SiteOption.ServerApiUrl.Trim()))
                {
                    isvalue = SiteAll(isvalu, Slist, mema, InfoClass);
                }
                else
                {
                    isvalue = false;
                }
            }
            // Anything SiteAll already wrote comes before this word; for example, a successful
            // UserType "2" check on a free name gives the body "0True", and a failed login in
            // UserType "3" gives "False".
            if (isvalue)
            {
                Response.Write("True");
                Response.End();
                return;
            }
            else
            {
                Response.Write("False");
                Response.End();
                return;
            }
        }
    }
    #endregion

    #region 开始请求访问
    /// <summary>
    /// 开始请求访问
    /// </summary>
    /// <param name="Actionname"></param>
    /// <returns></returns>
    private bool SendSite(string Actionname)
    {
        // The InfoClass query value shadows the field and is used only here; the method returns
        // true for every value.
        int InfoClass = DataConverter.CLng(Get("InfoClass"));
        switch (InfoClass)
        {
            case (int)Site.SiteUser://会员
                SiteUser Su = new SiteUser();
                break;
            case (int)Site.SiteModel://模型
                SiteModel Sm = new SiteModel();
                break;
            case (int)Site.SiteNode://节点
                SiteNode Sn = new SiteNode();
                break;
            case (int)Site.SiteLabel://标签
                SiteLabel Sl = new SiteLabel();
                break;
            case (int)Site.SiteContent://文章
                SiteContent Sc = new SiteContent();
                break;
            case (int)Site.SiteConfig://全局配置
                SiteConfigInfo Sci = new SiteConfigInfo();
                break;
            case (int)Site.SiteMoney://用户资金
                SiteMoney Smoney = new SiteMoney();
                break;
            case (int)Site.SiteAction://用户行为
                SiteAction Sa = new SiteAction();
                break;
            case (int)Site.SiteClientReturn://客户端取得服务器返回的结果
                SiteClientReturn Scr = new SiteClientReturn();
                break;
            case (int)Site.SiteOnly://全站静态文件替换（无法判断文件以否存在）
                SiteUser Suser = new SiteUser();
                break;
        }
        return true;

    }
    #endregion

    #region 集中响应请求函数
    /// <summary>
    /// 集中响应请求函数
    /// </summary>
    /// <param name="Power"></param>
    /// <param name="SiteContent"></param>
    /// <param name="Actionname"></param>
    /// <param name="InfoClass"></param>
    /// <returns></returns>
    private bool SiteAll(bool Power,string SiteContent, string Actionname, int InfoClass)
    {
        #region 初始化变量
        // soc is shared by the node branches and case 14; trustedGo starts empty and is filled by
        // the branch that stores it.
        SiteNode soc = new SiteNode();
        M_SiteInfoXMl trustedGo = new M_SiteInfoXMl();
        SiteHelper sh = new SiteHelper();
        string str = string.Empty;
        #endregion
        // Switches on the field set during parsing; Page_Load passes that same field as the
        // InfoClass argument, so both hold the same value.
        switch (this.InfoClass)
        {
            case (int)Site.SiteUser://会员
                SiteUser Su = new SiteUser();
                break;
            #region 文章
            case (int)Site.SiteContent://文章
                SiteContent ScC = new SiteContent();
                // The main site applies or stores the content; a child site only queues it in the
                // send list.
                if (ServerType =="Server")
                {
                    switch (istype)
                    {
                        case 1:
                            // mustChange applies the content XML under SID, and the outcome goes
                            // to MainAnsWer on the server. With lid 42 and success, str is
                            // "<xml><return>True</return><lid>42</lid></xml>", which Page_Load's
                            // MainAnsWer branch parses on the receiving side.
                            if (ScC.mustChange(SiteContent, SID))
                            {
                                str = "<xml><return>True</return>";
                                str += "<lid>" + lid + "</lid></xml>";
                            }
                            else {
                                str = "<xml><return>False</return>";
                                str += "<lid>" + lid + "</lid></xml>";
                            }
                            sh.Sendinfo(SiteConfig.SiteOption.ServerApiUrl.Trim() + "?Method=MainAnsWer", str);
                            break;
                        case 0:
                            // Looks for an existing stored record for this GID and FID; a positive
                            // X_ID means it exists and is overwritten, otherwise a new one is
                            // inserted with GID set.
                            trustedGo = six.GetSelect(GID, 1, FID);
                            if (trustedGo.X_ID > 0)
                            {
                                trustedGo.Xaddtime = DateTime.Now;
                                trustedGo.Xcontent = SiteContent;
                                trustedGo.XISGO = 0;
                                trustedGo.Xtype = 1;
                                trustedGo.FID = FID;
                                trustedGo.Xendtime = trustedGo.Xaddtime;
                                trustedGo.orderid = orderid;
                                trustedGo.SID = 0;
                                if (six.GetUpdate(trustedGo))
                                {
                                    // The union record is added only once per content FID, so
                                    // repeated deliveries for the same FID do not create duplicate
                                    // rows.
                                    if (!bui.isExist((int)ModelEnum.Content, FID))
                                    {
                                        M_UnionInfo un = new M_UnionInfo();
                                        un.GFID = FID;
                                        un.FType = (int)ModelEnum.Content;
                                        un.ISTYPE = (int)BackupEnum.Deployment;
                                        un.addtime = DateTime.Now;
                                        un.SID = trustedGo.SID;
                                        bui.GetInsert(un);

                                    }
                                    str = "<xml><return>True</return>";
                                    str += "<lid>" + lid + "</lid></xml>";
                                }
                                else {
                                    str = "<xml><return>False</return>";
                                    str += "<lid>" + lid + "</lid></xml>";
                                }
                                sh.Sendinfo(SiteConfig.SiteOption.ServerApiUrl.Trim() + "?Method=MainAnsWer", str);
                            }
                            else {
                                trustedGo.Xaddtime = DateTime.Now;
                                trustedGo.Xcontent = SiteContent;
                                trustedGo.XISGO = 0;
                                trustedGo.Xtype = 1;
                                trustedGo.FID = FID;
                                trustedGo.Xendtime = trustedGo.Xaddtime;
                                trustedGo.orderid = orderid;
                                trustedGo.SID = 0;
                                trustedGo.GID = GID;
                                if (six.GetInsert(trustedGo) > 0)
                                {
                                    if (!bui.isExist((int)ModelEnum.Content, FID))
                                    {
                                        M_UnionInfo un = new M_UnionInfo();
                                        un.GFID = FID;
                                        un.FType = (int)ModelEnum.Content;
                                        un.ISTYPE = (int)BackupEnum.Deployment;
                                        un.addtime = DateTime.Now;
                                        un.SID = trustedGo.SID;
                                        bui.GetInsert(un);

                                    }
                                    str = "<xml><return>True</return>";
                                    str += "<lid>" + lid + "</lid></xml>";
                                }else {
                                    str = "<xml><return>False</return>";
                                    str += "<lid>" + lid + "</lid></xml>";
                                }
                                sh.Sendinfo(SiteConfig.SiteOption.ServerApiUrl.Trim() + "?Method=MainAnsWer", str);
                            }
                            break;
                        case 2:
                            {
                                //请求分页
                                Response.Write("<xml>");
                                // Returns one page of content for nodeid, wrapped in an xml
                                // element so the caller receives a single root.
                                string re = ScC.MainPleaseChild(pagesize,nodeid);
                                Response.Write(re);
                                Response.Write("</xml>");
                            }
                            break;
                    }
                }
                else {
                    // The child side stores the received content as a send-list entry instead of
                    // applying it.
                    blist.GetInsert(SiteContent, 1, 1, "0", 0);
                }
                break;
            #endregion
            case (int)Site.SiteNode://节点
                if (ServerType == "Server")
                {
                    switch (istype)
                    {
                        case 1:
                            // Both istype 1 and 2 apply the node XML the same way and report to
                            // MainAnsWer.
                            if (soc.sendNandM(SiteContent))
                            {
                                str = "<xml><return>True</return>";
                                str += "<lid>" + lid + "</lid></xml>";
                            }
                            else {
                                str = "<xml><return>False</return>";
                                str += "<lid>" + lid + "</lid></xml>";
                            }
                            sh.Sendinfo(SiteConfig.SiteOption.ServerApiUrl.Trim() + "?Method=MainAnsWer", str);
                            break;
                        case 2:
                            if (soc.sendNandM(SiteContent))
                            {
                                str = "<xml><return>True</return>";
                                str += "<lid>" + lid + "</lid></xml>";
                            }
                            else {
                                str = "<xml><return>False</return>";
                                str += "<lid>" + lid + "</lid></xml>";
                            }
                            sh.Sendinfo(SiteConfig.SiteOption.ServerApiUrl.Trim() + "?Method=MainAnsWer", str); 
                            break;
                    }
                }
                else
                {
                    switch (istype)
                    {
                        case 1:
                            // The child side answers directly in the response: the node XML for
                            // SID, or the node output for nodeid.
                            Response.Write(soc.xmlNode(SID));
                            break;
                        case 2:
                            Response.Write(soc.OutNode(nodeid));
                            break;
                    }
                }
                break;
            case (int)Site.SiteLabel://标签
                SiteLabel Sl = new SiteLabel();
                break;
            case (int)Site.SiteModel://模型递交
                SiteModel Sm = new SiteModel();
                if (ServerType == "Server")
                {
                    switch (istype)
                    {
                        
                        case 0://新增模型：遇到此类问题应考虑哪里会涉及到该模型的调用
                            
                            break;
                        case 1://更新模型
                           
                            break;
                        case 2://查询模型
                            // Only a model query writes output; new and update requests leave the
                            // response empty.
                            Response.Write(Sm.OutModel(model));
                            break;
                    }
                }
                break;//模型规划
            case (int)Site.SiteConfig://全局配置
                SiteConfigInfo Sci = new SiteConfigInfo();
                break;
            case (int)Site.SiteMoney://用户资金
                SiteMoney Smoney = new SiteMoney();
                break;
            case (int)Site.SiteAction://用户行为
                SiteAction Sa = new SiteAction();
                break;
            case (int)Site.SiteClientReturn://客户端取得服务器返回的结果
                SiteClientReturn Scr = new SiteClientReturn();
                break;
            #region 文章专用
            // Stores the file with Xtype ContentForHtml and then applies it to SID; the insert
            // result is not checked, so SendContentID runs even if storing fails.
            case 11://单文件接收
                SiteContent Sc=new SiteContent();
                trustedGo.Xaddtime = DateTime.Now;
                trustedGo.Xcontent = SiteContent;
                trustedGo.XISGO = 0;
                trustedGo.Xtype = (int)BackupEnum.ContentForHtml;
                trustedGo.FID = FID;
                trustedGo.Xendtime = trustedGo.Xaddtime;
                trustedGo.orderid = orderid;
                trustedGo.SID = 0;
                six.GetInsert(trustedGo);
                Sc.SendContentID(SiteContent, SID);
                break; //单文章及多文章修改接收:SiteContent,主键,不判断是否存在所以只有更新方式
            case 12://批量文件接收
                SiteContent Scl=new SiteContent();
                trustedGo.Xaddtime = DateTime.Now;
                trustedGo.Xcontent = SiteContent;
                trustedGo.XISGO = 0;
                trustedGo.Xtype = (int)BackupEnum.ContentForHtml;
                trustedGo.FID = FID;
                trustedGo.Xendtime = trustedGo.Xaddtime;
                trustedGo.orderid = orderid;
                trustedGo.SID = 0;
                six.GetInsert(trustedGo);
                // Same storage as case 11, but the content goes through mustChange, which the
                // original comment describes as inserting articles that do not exist yet.
                Scl.mustChange(SiteContent, SID);
                break; //经判断其中某文章不存在则插入:SiteContent,主键
            #endregion
            #region 单一节点列表节点查询
            // Each listing sub-case wraps its output in a single xml root.
            case 13:
                SiteProgram spg = new SiteProgram();
                switch (istype)
                {
                    case 1:
                        Response.Write("<xml>");
                        Response.Write(spg.outProgramXml(SID, pagesize));
                        Response.Write("</xml>");
                        break;
                    case 2:
                        Response.Write("<xml>");
                        SiteContent Spc = new SiteContent();
                        Response.Write(Spc.ChildPleaseMain(SID, FID, pagesize));
                        Response.Write("</xml>");
                        break;
                    case 3:
                        Response.Write("<xml>");
                        SiteNode Snc = new SiteNode();
                        Response.Write(Snc.ChildPleaseMain(SID, FID, pagesize));
                        Response.Write("</xml>");
                        break;
                    case 4:
                        // Requires both an Ftype and a non-empty FIDs. For "3,,7",
                        // RemoveEmptyEntries gives ["3","7"], so two programs are looked up; an ID
                        // with no program (F_ID not above 0) is skipped.
                        if (Ftype != -1 && !string.IsNullOrEmpty(FIDs))
                        {
                            string[] fids = FIDs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            if (fids.Length > 0)
                            {
                                for (int i = 0; i < fids.Length; i++)
                                {
                                    M_Program mp = bp.GetSelect(DataConverter.CLng(fids[i]));
                                    if (mp.F_ID > 0)
                                    {
                                        switch (Ftype)
                                        {
                                            // With Ftype 0 the program's own ArticleS is used as
                                            // the first argument; with Ftype 1 the received
                                            // content is used instead. Type 1 programs go to
                                            // SetListClass with code 6 and type 2 programs to
                                            // SetNListClass with code 7.
                                            case 0://节点
                                                switch (mp.Type)
                                                {
                                                    case 1://栏目
                                                        slo.SetListClass(mp.ArticleS, 1, mp.orderid, SID.ToString(), mp.F_ID, 6, SiteContent);//单文件发布
                                                        break;
                                                    case 2://栏目列表生成
                                                        slo.SetNListClass(mp.ArticleS, 1, mp.orderid, SID.ToString(), mp.F_ID, 7, SiteContent);
                                                        break;
                                                }
                                                break;
                                            case 1:
                                                switch (mp.Type)
                                                {
                                                    case 1:
                                                        slo.SetListClass(SiteContent, 1, mp.orderid, SID.ToString(), mp.F_ID, 6, SiteContent);//单文件发布
                                                        break;
                                                    case 2:
                                                        slo.SetNListClass(SiteContent, 1, mp.orderid, SID.ToString(), mp.F_ID, 7, SiteContent);
                                                        break;
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                        break;
                }
                break;
            #endregion
            case 14:
                if (soc.sendNandM(SiteContent))
                {
                    str = "<xml><return>True</return>";
                    str += "<lid>" + lid + "</lid></xml>";
                }
                else {
                    str = "<xml><return>False</return>";
                    str += "<lid>" + lid + "</lid></xml>";
                }
                // Reports to ChildAnsWer, so the server checks the sender with IsSiteIP; this URL
                // is built without Trim, unlike the other answer URLs.
                sh.Sendinfo(SiteConfig.SiteOption.ServerApiUrl + "?Method=ChildAnsWer", str);
                break;
            case 15:
                SiteContent ScIl = new SiteContent();
                if (ScIl.ChildmustChange(SiteContent, SID))
                {
                    str = "<xml><return>True</return>";
                    str += "<lid>" + lid + "</lid></xml>";
                }
                else {
                    str = "<xml><return>False</return>";
                    str += "<lid>" + lid + "</lid></xml>";
                }
                // The reply goes to the ChildGO method of the child registered under SID,
                // addressed by its stored SiteIP, and that child accepts it only from the server
                // host.
                M_SitePas msp = bsp.GetSelectSID(SID);
                sh.Sendinfo("http://" + msp.SiteIP + "/API/SitePortApi.aspx?Method=ChildGO", str);
                break; 
            case 16://会员数据
                {
                    B_User busers = new B_User();
                    XmlDocument xds = new XmlDocument(); 
                    xds.XmlResolver = null;
                    SiteUser Sui = new SiteUser(); string sendmail = "";
                    switch (UserType)
                    {
                        // Registration reply codes: "6" means a blocked name, "5" an existing
                        // name, and otherwise a state element; userinfo must be the Table-wrapped
                        // UserInfo XML.
                        case "1":
                            M_UserInfo userinfos = Sui.GetUserInfo(userinfo);
                           
                            if (EvreTix.Common.StringHelper.FoundInArr(SiteConfig.UserConfig.UserNameRegDisabled, userinfos.UserName, "|"))
                            {
                                //return user status = 6用户名中存在不允许注册/登陆的字符
                                Response.Write("6");
                                return true;
                            }
                            if (!busers.IsExist(userinfos.UserName))
                            {
                                // The status follows the configuration: both checks give
                                // ReCheck_AdminAndMail, only the email check gives
                                // WaitMailConfirm, only the admin check gives WaitAdminConfirm,
                                // and neither gives Common.
                                if (SiteConfig.UserConfig.EmailCheckReg && SiteConfig.UserConfig.AdminCheckReg)
                                {
                                    userinfos.Status = (int)UserStatus.ReCheck_AdminAndMail;//双重验证
                                }
                                else if (SiteConfig.UserConfig.EmailCheckReg)
                                {
                                    userinfos.Status = (int)UserStatus.WaitMailConfirm;//邮件验证
                                }
                                else if (SiteConfig.UserConfig.AdminCheckReg)
                                {
                                    userinfos.Status = (int)UserStatus.WaitAdminConfirm;//管理员验证
                                }
                                else { userinfos.Status = (int)UserStatus.Common; }
                                // The password arrives in Base64; it is decoded and stored as its
                                // MD5 hash, and the hash is also kept in Remark.
                                string pas = BaseClass.FromBase64String(userinfos.UserPwd);
                                userinfos.UserPwd = StringHelper.MD5(pas);
                                userinfos.Remark = "<UserPwd>" + userinfos.UserPwd + "</UserPwd>";
                                // A non-positive ID from Add ends with state -1; a positive ID is
                                // copied into both the user and the base record before AddBase.
                                int idu = busers.Add(userinfos);
                                if (idu > 0)
                                {
                                    userinfos.UserBase.UserId = idu;
                                    userinfos.UserID = idu;
                                    busers.AddBase(userinfos.UserBase);
                                    #region 进入处理好友关系
                                    int suid = DataConverter.CLng(SendID.ToString());
                                    B_UserFriend bllFun = new B_UserFriend();
                                    M_UserFriendTable FunInfo = new M_UserFriendTable();
                                    M_UserFriendGroup GroupInfo = new M_UserFriendGroup();
                                    //向好友分组表插入默认数据
                                    GroupInfo.UserID = idu; GroupInfo.GroupName = "黑名单"; GroupInfo.BlackGroup = 1; GroupInfo.OrderID = 99;
                                    bllFun.InsertUserFriendGroup(GroupInfo);
                                    GroupInfo.UserID = idu; GroupInfo.GroupName = "默认分组"; GroupInfo.BlackGroup = 2; GroupInfo.OrderID = 1;
                                    bllFun.InsertUserFriendGroup(GroupInfo);
                                    // When an inviter is given, one friendship row is written in
                                    // each direction, each under the group that
                                    // GetFriendGroupMoByUserID returns for its owner; suid comes
                                    // from SendID through CLng.
                                    if (!string.IsNullOrEmpty(SendID))
                                    {
                                        int G1 = bllFun.GetFriendGroupMoByUserID(idu).ID;
                                        int G2 = bllFun.GetFriendGroupMoByUserID(suid).ID;
                                        FunInfo.UserID = idu;
                                        FunInfo.FriendID = suid;
                                        FunInfo.GroupID = G1;
                                        bllFun.InsertUserFriend(FunInfo);
                                        FunInfo.FriendID = idu;
                                        FunInfo.UserID = suid;
                                        FunInfo.GroupID = G2;
                                        bllFun.InsertUserFriend(FunInfo);
                                    }
                                    #endregion
                                    #region 发送邮件
                                    if (SiteConfig.UserConfig.EmailCheckReg)
                                    {
                                        MailInfo mailInfo = new MailInfo();
                                        mailInfo.IsBodyHtml = true;
                                        mailInfo.FromName = SiteConfig.SiteInfo.SiteName;
                                        // The MailAddress constructor throws if Email is not a
                                        // valid address, so a bad address stops the request before
                                        // any reply is written.
                                        MailAddress mlist = new MailAddress(userinfos.Email);
                                        mailInfo.ToAddress = mlist;
                                        mailInfo.MailBody = SiteConfig.UserConfig.EmailOfRegCheck.Replace("{$CheckNum}", userinfos.CheckNum).Replace("{$CheckUrl}", SiteConfig.SiteInfo.SiteUrl + "User/RegisterCheck.aspx?UserName=" + HttpUtility.UrlEncode(userinfos.UserName) + "&CheckNum=" + userinfos.CheckNum);
                                        mailInfo.Subject = SiteConfig.SiteInfo.SiteName + "网站会员注册验证码";
                                        if (SendMail.Send(mailInfo) == MailState.Succeed)
                                        {
                                            sendmail = "<state>3</state>";
                                        }
                                        else
                                        {
                                            sendmail = "<state>4</state>";
                                        }
                                    }
                                    #endregion
                                    // A numeric status of 0 or 2 replaces any mail state with its
                                    // own state element; state 0 also carries the new UserID.
                                    // Other statuses keep the mail state, or an empty reply if no
                                    // mail was sent.
                                    if (userinfos.Status == 0)
                                    {
                                        sendmail = "<state>0</state><UserID>" + userinfos.UserID + "</UserID>";
                                    }
                                    if (userinfos.Status == 2)
                                    {
                                        sendmail = "<state>2</state>";
                                    }
                                }
                                else { sendmail = "<state>-1</state>"; }
                                Response.Write(sendmail);
                                return true;
                            }
                            else { 
                                Response.Write("5");
                                return true;
                            }
                        case "2":
                            // A name-availability check only: "6" for a blocked name, "5" if the
                            // name is taken and "0" if it is free.
                            xds.LoadXml(userinfo);
                            XmlNode Userss = xds.SelectSingleNode("//UserName");
                            if (EvreTix.Common.StringHelper.FoundInArr(SiteConfig.UserConfig.UserNameRegDisabled, Userss.InnerText, "|"))
                            {
                                //return user status = 6用户名中存在不允许注册/登陆的字符
                                Response.Write("6");
                                return true;
                            }
                            //遞送是用戶名則判斷是否存在該用戶名密碼決定登陸可能　：　用戶名登陸分文檢不分暗房，管理私用　０ 成功　２　待審核 　３　郵已經審核待服務器審核　４　ＴＯ　ＥＭＡＩＬ　５ 已存在 ６～１０客戶端操作
                            if (busers.IsExist(Userss.InnerText))
                            {
                                Response.Write("5");
                                return true;
                            }
                            else {
                                Response.Write("0");
                                return true;
                            }
                        case "3"://默認為會員登陸方式 先對用戶名密碼再從注冊表中判斷MEMBERNAME MEMPAW 兩種登陸方式之驗證
                            XmlNode username;
                            XmlNode passw;
                            xds.LoadXml(userinfo);
                            username = xds.SelectSingleNode("//UserName");
                            passw = xds.SelectSingleNode("//UserPwd");
                            string un = "";
                            string pw = "";
                            // A missing UserName or UserPwd element becomes an empty string, so
                            // AuthenticateUser always receives two non-null values.
                            if (username != null)
                            {
                                un = username.InnerText;
                            }
                            else {
                                un = "";
                            }
                            if (passw != null)
                            {
                                pw = passw.InnerText;
                            }
                            else
                            {
                                pw = "";
                            }
                            M_UserInfo minfos = busers.AuthenticateUser(un, pw);
                            // UserBase is replaced with an empty object before GetUinfo builds the
                            // reply, so stored base data is not sent back.
                            minfos.UserBase = new EvreTix.Model.M_Uinfo();
                            // A failed login returns false, which makes Page_Load write False.
                            if (minfos.IsNull)
                                return false;
                            else
                                {
                                    Response.Write(Sui.GetUinfo(minfos, "", ""));
                                    return true;
                                }
                    }
                }
                break;
        }
        //执行操最后统一执行
        if (Power)
        {
            DataWork(Actionname);
        }
        return true;
    }
    #endregion

    #region 对数据库相关操作！暂时弃用
    private void DataWork(string Actionname)
    {
        // ActionClass comes straight from the query string through CLng into the actionclass
        // property.
        actionclass = DataConverter.CLng(Request.QueryString["ActionClass"]);
        SiteHelper psc = new SiteHelper();
        switch (actionclass)
        {
            case (int)DataType.CommonUser://从model_user表中取出用户数据
                break;
            case (int)DataType.Node://从Node表中取数据
                break;
            case (int)DataType.Content://从model_content 表中取数据
                break;
            case (int)DataType.ModelContent://从文章主表取数据
                break;
            case (int)DataType.All://发送整个系统数据库(暂不考虑)
                break;
        }
    }
    #endregion

    #region 声明专用私用！
    private int actionclass
    {
        get { return api_action; }
        set { api_action = value; }
    }
    /// <summary>
    /// Returns the query value after CheckInjection, or an empty string when the key is absent.
    /// </summary>
    private string Get(string act)
    {
        if (Request.QueryString[act] != null)
            return EvreTix.Common.BaseClass.CheckInjection(Request.QueryString[act].ToString());
        return "";
    }
    //私用
    private string Post(string act)
    {
        // Same as Get but reads the form collection.
        if (Request.Form[act] != null)
            return EvreTix.Common.BaseClass.CheckInjection(Request.Form[act].ToString());
        return "";
    }
    #endregion

    #region 获取返回内容,暂时弃用
    /// <summary>
    /// 获取返回内容,暂时弃用
    /// </summary>
    /// <returns></returns>
    private string ReturnContent()
    {
        // An absent or empty SiteContent form field gives an empty string; otherwise the filtered
        // value is decoded from Base64.
        string content = string.Empty;
        if (Post("SiteContent") != "")
        {
            content = BaseClass.FromBase64String(BaseClass.CheckInjection(Post("SiteContent")));
        }
        return content;
    }
    #endregion
    /// <summary>
    /// 插入返回值映射
    /// </summary>
    /// <param name="Xcontent"></param>
    /// <param name="SID"></param>
    /// <param name="FID"></param>
    /// <param name="orderid"></param>
    /// <returns></returns>
    private bool InsertXML(string Xcontent, int SID, int FID,int orderid)
    {
        // Stores a record with Xtype Inquire that keeps the given SID, unlike the content branches
        // of SiteAll, which store SID 0.
        M_SiteInfoXMl trustedGo = new M_SiteInfoXMl();
        trustedGo.Xaddtime = DateTime.Now;
        trustedGo.Xcontent = Xcontent;
        trustedGo.XISGO = 0;
        trustedGo.Xtype = (int)BackupEnum.Inquire;
        trustedGo.FID = FID;
        trustedGo.Xendtime = trustedGo.Xaddtime;
        trustedGo.orderid = orderid;
        trustedGo.SID = SID;
        // True only when GetInsert returns a positive ID; the union record is added once per
        // content FID, as in SiteAll.
        if (six.GetInsert(trustedGo) > 0)
        {
            if (!bui.isExist((int)ModelEnum.Content, FID))
            {
                M_UnionInfo un = new M_UnionInfo();
                un.GFID = FID;
                un.FType = (int)ModelEnum.Content;
                un.ISTYPE = (int)BackupEnum.Deployment;
                un.addtime = DateTime.Now;
                un.SID = trustedGo.SID;
                bui.GetInsert(un);
            }
            return true;
        }
        return false;
    }
}
