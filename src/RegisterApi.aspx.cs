using System;
using System.Data;
using EvreTix.API;
using EvreTix.BLL;
using EvreTix.Common;
using EvreTix.Components;
using EvreTix.Model;
using EvreTix.DZNT;
using EvreTix.SiteServer;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using EvreTix.PdoApi;
public partial class API_RegisterApi : System.Web.UI.Page
{
    protected B_User buser = new B_User();
    protected B_Model ModelBusiness = new B_Model();
    protected B_ModelField ModelFieldBusiness = new B_ModelField();
    protected B_Sensitivity SensitivityBusiness = new B_Sensitivity();
    protected B_Page PageBusiness = new B_Page();
    protected void Page_Load(object sender, EventArgs e)
    {
        string UserName = BaseClass.CheckInjection(Request.QueryString["merid"]);
        string Userhash = BaseClass.CheckInjection(Request.QueryString["merpass"]);
        string username = BaseClass.CheckInjection(Request.QueryString["username"]);
        string pass = BaseClass.CheckInjection(Request.QueryString["pass"]);
        int Type = EvreTix.Common.DataConverter.CLng(Request.QueryString["type"]);
        string mail = BaseClass.CheckInjection(Request.QueryString["mail"]);
        DateTime regTime = EvreTix.Common.DataConverter.CDate(Request.QueryString["regTime"]);

        EvreTix.Model.M_UserInfo userinfo = buser.GetUserIDByUserName(UserName);
        if (userinfo.IsNull)
        {
            this.Response.Write("您的用户名不存在");
            return;
        }
        if (EvreTix.Common.StringHelper.ValidateMD5(userinfo.UserPwd, EvreTix.Common.StringHelper.MD5(Userhash)))
        {

            if (userinfo.Status != 0)
            {
                this.Response.Write("你的帐户未通过验证或被锁定，请与网站管理员联系");
                return;
            }
            M_UserInfo userinfo1 = buser.GetUserIDByUserName(username);
            if ((userinfo1 != null) && userinfo1.UserID > 0)
            {
                this.Response.Write("帐号已存在");
                return;
            }

            bool flag = false;
            M_UserInfo userinfo2 = new M_UserInfo();
            userinfo2.UserName = username;
            if (Type == 2)
            {
                userinfo2.Email = username;
            }
            else
            {
                userinfo2.Email = mail;
            }
           userinfo2.UserPwd = pass;
           userinfo2.RegTime = regTime;
           userinfo2.GroupID = 1;
           userinfo2.LastLockTime = System.DateTime.Now;
           userinfo2.LastLoginTimes = System.DateTime.Now;
           userinfo2.Status = 0;
           userinfo2.LastLockTime = System.DateTime.Now;
           userinfo2.LastLoginTimes = System.DateTime.Now;
           userinfo2.LastPwdChangeTime = System.DateTime.Now;
           userinfo2.LoginTimes = 0;
           userinfo2.Purse = 0.0;
           userinfo2.UserExp = 0;
           userinfo2.ConsumeExp = 0;
           userinfo2.IsConfirm = 0;
           userinfo2.VIP = 0;
           userinfo2.UserPoint = (double)SiteConfig.UserConfig.PresentPoint;
            ApiAction action = new ApiAction();
            if (EvreTix.Common.DataConverter.CBool(action.data.config.DisCuzz))
            {
                UserBll.AddDZUser(userinfo2, userinfo2.UserBase.UserSex);
            }

            if (EvreTix.Common.DataConverter.CBool(action.data.config.Discuz))
            {
                string strNum = ucApi.Func.uc_user_register(userinfo2.UserName, userinfo2.UserPwd, userinfo2.Email).ToString();
                if (EvreTix.Common.DataConverter.CLng(strNum) > 0)
                {
                    flag = true;
                }
            }
            int num = 0;
            userinfo2.UserPwd = EvreTix.Common.StringHelper.MD5(userinfo2.UserPwd);
            int num2 = this.buser.Add(userinfo2);
            if (num2 > 0)
            {
                flag = true;
            }
            num = num2;
            string str = "";
            int num3 = 0;
            string tcontentTemplate = "";
            DataTable tablePageList = this.ModelBusiness.GetListPage();
            if ((tablePageList != null) && (tablePageList.Rows.Count > 0) && num > 0)
            {
                str = tablePageList.Rows[0]["TableName"].ToString();
                if (str != "")
                {
                    DataTable dataSourceList = this.ModelFieldBusiness.SelectTableName("ZL_Model", "where TableName ='" + str + "'");
                    if (dataSourceList.Rows.Count > 0)
                    {
                        num3 = EvreTix.Common.DataConverter.CLng(tablePageList.Rows[0]["ModelID"].ToString());
                        if (tablePageList.Rows[0]["ContentTemplate"] != null)
                        {
                            tcontentTemplate = tablePageList.Rows[0]["ContentTemplate"].ToString();
                        }
                        else
                        {
                            tcontentTemplate = "";
                        }
                    }
                }
                int modelid = num3;
                DataSet modelFieldList = this.ModelFieldBusiness.GetModelFieldList(modelid);
                DataTable fieldTypeList = modelFieldList.Tables[0];
                DataTable dataSource = new DataTable();
                dataSource.Columns.Add(new DataColumn("FieldName", typeof(string)));
                dataSource.Columns.Add(new DataColumn("FieldType", typeof(string)));
                dataSource.Columns.Add(new DataColumn("FieldValue", typeof(string)));
                foreach (DataRow dataRow in fieldTypeList.Rows)
                {
                    if (dataRow["FieldType"].ToString() == "FileType")
                    {
                        string[] strArray = dataRow["Content"].ToString().Split(new char[] { ',' });
                        bool flag2 = EvreTix.Common.DataConverter.CBool(strArray[0].Split(new char[] { '=' })[1]);
                        string strA = strArray[1].Split(new char[] { '=' })[1];
                        if (flag2 && (strA != ""))
                        {
                            DataRow row2 = dataSource.NewRow();
                            row2[0] = strA;
                            row2[1] = "FileSize";
                            row2[2] = " ";
                            dataSource.Rows.Add(row2);
                        }
                    }
                    if (dataRow["FieldType"].ToString() == "MultiPicType")
                    {
                        string[] strArray2 = dataRow["Content"].ToString().Split(new char[] { ',' });
                        bool flag3 = EvreTix.Common.DataConverter.CBool(strArray2[0].Split(new char[] { '=' })[1]);
                        string strB = strArray2[1].Split(new char[] { '=' })[1];
                        if (flag3 && (strB != ""))
                        {
                            if ((this.Page.Request.Form["txt_" + strB] == null) || (this.Page.Request.Form["txt_" + strB] == ""))
                            {
                                EvreTix.Common.function.WriteErrMsg(dataRow["FieldAlias"].ToString() + "的缩略图不能为空!");
                            }
                            DataRow row3 = dataSource.NewRow();
                            row3[0] = strB;
                            row3[1] = "ThumbField";
                            row3[2] = " ";
                            dataSource.Rows.Add(row3);
                        }
                    }
                    DataRow row4 = dataSource.NewRow();
                    row4[0] = dataRow["FieldName"].ToString();
                    string str7 = dataRow["FieldType"].ToString();
                    row4[1] = str7;
                    string str8 = "";
                    if ((str7 == "TextType") || (str7 == "MultipleTextType") || (str7 == "MultipleHtmlType"))
                    {
                        str8 = BaseClass.CheckInjection(this.SensitivityBusiness.ProcessSen(str8));
                    }
                    row4[2] = str8;
                    dataSource.Rows.Add(row4);
                }
                {
                    DataRow row = dataSource.NewRow();
                    row[0] = "UserID";
                    row[1] = "int";
                    row[2] = num;
                    dataSource.Rows.Add(row);

                    DataRow row6 = dataSource.NewRow();
                    row6[0] = "UserName";
                    row6[1] = "TextType";
                    row6[2] = userinfo2.UserName;
                    dataSource.Rows.Add(row6);

                    int styleid = 0;
                    DataTable tablepage1 = ModelFieldBusiness.SelectTableName("ZL_PageStyle", "where IsDefault=1");
                    if (tablepage1 != null && tablepage1.Rows.Count > 0)
                    {
                        styleid = EvreTix.Common.DataConverter.CLng(tablepage1.Rows[0]["PageNodeid"].ToString());
                    }
                    DataRow row7 = dataSource.NewRow();
                    row7[0] = "Styleid";
                    row7[1] = "int";
                    row7[2] = styleid;
                    dataSource.Rows.Add(row7);

                    M_CommonData tableCommondata = new M_CommonData();
                    tableCommondata.NodeID = 0;
                    tableCommondata.GeneralID = 0;
                    tableCommondata.ModelID = modelid;
                    tableCommondata.TableName = str;
                    tableCommondata.Title = userinfo2.UserName + "的黄页信息";
                    tableCommondata.Inputer = userinfo2.UserName;
                    tableCommondata.EliteLevel = 0;
                    tableCommondata.TagKey = "";
                    if (SiteConfig.SiteOption.RegPageStart)
                    {
                        tableCommondata.Status = 0;
                    }
                    else
                    {
                        tableCommondata.Status = 99;
                    }
                    tableCommondata.Template = "";
                    tableCommondata.InfoID = styleid.ToString();
                    tableCommondata.SpecialID = "";
                    tableCommondata.PdfLink = "";
                    tableCommondata.Titlecolor = "";
                    tableCommondata.Template = tcontentTemplate;
                    B_Content conBll = new B_Content();
                    int tcontentID = conBll.AddContent(dataSource, tableCommondata);
                    M_CommonData tcommData = conBll.GetCommonData(tcontentID);
                    M_Page tableuserpage = new M_Page();
                    tableuserpage.ID = tcontentID;
                    tableuserpage.Best = 0;
                    tableuserpage.BottonWords = "";
                    tableuserpage.CommonModelID = tcontentID;
                    tableuserpage.CreateTime = DateTime.Now;
                    tableuserpage.Description = "";
                    tableuserpage.Domain = "";
                    tableuserpage.HeadColor = "";
                    tableuserpage.HeadHeight = 0;
                    tableuserpage.Hits = 0;
                    tableuserpage.InfoID = tcommData.ItemID;
                    tableuserpage.KeyWords = "";
                    tableuserpage.LOGO = "";
                    tableuserpage.PageInfo = "";
                    tableuserpage.PageTitle = "";
                    tableuserpage.ParentPageID = userinfo.PageId;
                    M_Page tableppageInfo = PageBusiness.GetSelectByGID(userinfo.PageId);
                    if (tableppageInfo == null || tableppageInfo.ID <= 0)
                    {
                        if (System.Web.HttpContext.Current.Request.Cookies["users"] != null && System.Web.HttpContext.Current.Request.Cookies["users"]["u"] != null && !string.IsNullOrEmpty(System.Web.HttpContext.Current.Request.Cookies["users"]["u"].ToString()))
                        {
                            tableppageInfo = PageBusiness.GetSelectByUserID(EvreTix.Common.DataConverter.CLng(System.Web.HttpContext.Current.Request.Cookies["users"]["u"]));
                        }
                    }
                    if (tableppageInfo != null && tableppageInfo.ID > 0)
                    {
                        tableuserpage.ParentUserID = tableppageInfo.UserID;
                    }
                    tableuserpage.Status = 99;
                    tableuserpage.Style = styleid;
                    tableuserpage.NodeStyle = styleid;
                    tableuserpage.TableName = str;
                    tableuserpage.TopWords = "";
                    tableuserpage.UserID = num;
                    tableuserpage.UserName = userinfo2.UserName;
                    int tretPageID = PageBusiness.GetInsert(tableuserpage);
                    buser.UpdatePageId(num, tretPageID);

                    //会员用户 URL 重写
                    B_URLRewriter bll = new B_URLRewriter();
                    if (SiteConfig.SiteOption.SiteServer == "1" && userinfo2.UserName.IndexOf("@") == -1 && userinfo2.UserName.IndexOf(".") == -1)
                    {
                        bll.inserturl(userinfo2, tcontentID.ToString(), userinfo2.UserName);
                    }
                }
            }
            if (System.Web.Configuration.WebConfigurationManager.AppSettings["PlugDataBase"].ToLower() == "true")
            {
                B_BBS_Users bll = new B_BBS_Users();
                M_BBS_Users model = new M_BBS_Users();
                model.UserName = userinfo2.UserName;
                model.UserMoney = 0;
                model.UserEmail = userinfo2.Email;
                model.UserPassword = userinfo2.UserPwd;
                model.UserRoleID = 4;
                model.UserRegisterTime = DateTime.Now;
                model.UserPostTime = DateTime.Now;
                model.UserActivityTime = DateTime.Now;
                model.Birthday = DateTime.Now;
                model.BankDate = DateTime.Now;
                bll.GetInsert(model);
            }
            if (flag && num > 0)
            {
                this.Response.Write("添加成功");

            }
            else
            {
                this.Response.Write("添加失败");
            }
            return;
        }
        this.Response.Write("您的密码错误!");
    }
}
