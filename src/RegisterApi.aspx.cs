/*
 * Registers a new member account on behalf of an existing caller account, taking every value from
 * the query string and writing a plain-text result to the response. The caller named by merid is
 * looked up, and its stored password is compared with the MD5 of merpass. Only an active caller
 * with Status 0 may create a user, and only if the name is not already taken. The new user can be
 * mirrored to external forum systems, is stored with an MD5-hashed password, and then gets a
 * content record and a personal page linked under the caller's page. It can also be copied into a
 * plugin BBS user table.
 */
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
    /// <summary>
    /// Business-layer helpers used by Page_Load; each page instance, and so each request, builds
    /// its own set.
    /// </summary>
    protected B_User buser = new B_User();
    protected B_Model ModelBusiness = new B_Model();
    protected B_ModelField ModelFieldBusiness = new B_ModelField();
    protected B_Sensitivity SensitivityBusiness = new B_Sensitivity();
    protected B_Page PageBusiness = new B_Page();
    protected void Page_Load(object sender, EventArgs e)
    {
        // All inputs come from the query string, and all but type and regTime pass through
        // BaseClass.CheckInjection; merid and merpass identify the caller, while username, pass
        // and mail describe the account to create.
        string UserName = BaseClass.CheckInjection(Request.QueryString["merid"]);
        string Userhash = BaseClass.CheckInjection(Request.QueryString["merpass"]);
        string username = BaseClass.CheckInjection(Request.QueryString["username"]);
        string pass = BaseClass.CheckInjection(Request.QueryString["pass"]);
        int Type = EvreTix.Common.DataConverter.CLng(Request.QueryString["type"]);
        string mail = BaseClass.CheckInjection(Request.QueryString["mail"]);
        DateTime regTime = EvreTix.Common.DataConverter.CDate(Request.QueryString["regTime"]);

        // The caller is fetched by name, and IsNull marks a missing record, which ends the request
        // with an error message.
        EvreTix.Model.M_UserInfo merchant = buser.GetUserIDByUserName(UserName);
        if (merchant.IsNull)
        {
            this.Response.Write("您的用户名不存在");
            return;
        }
        // The stored value is compared with an MD5 computed here from merpass; any mismatch skips
        // the whole block and falls through to the wrong-password message at the end.
        if (EvreTix.Common.StringHelper.ValidateMD5(merchant.UserPwd, EvreTix.Common.StringHelper.MD5(Userhash)))
        {

            // Status 0 is the only caller state accepted; any other value is answered as
            // unverified or locked.
            if (merchant.Status != 0)
            {
                this.Response.Write("你的帐户未通过验证或被锁定，请与网站管理员联系");
                return;
            }
            // The name counts as free when the lookup returns null or a record whose UserID is not
            // positive.
            M_UserInfo existingUser = buser.GetUserIDByUserName(username);
            if ((existingUser != null) && existingUser.UserID > 0)
            {
                this.Response.Write("帐号已存在");
                return;
            }

            // flag records whether any registration path succeeded; an external registration or
            // the local insert can set it.
            bool flag = false;
            M_UserInfo newUser = new M_UserInfo();
            newUser.UserName = username;
            if (Type == 2)
            {
                newUser.Email = username;
            }
            else
            {
                newUser.Email = mail;
            }
           // pass stays in plain form here because the external registrations below receive it
           // before it is hashed for the local insert.
           newUser.UserPwd = pass;
           newUser.RegTime = regTime;
           // New accounts start in group 1, active (Status 0), unconfirmed, with zero balance and
           // experience, and receive the site's configured PresentPoint.
           newUser.GroupID = 1;
           newUser.LastLockTime = System.DateTime.Now;
           newUser.LastLoginTimes = System.DateTime.Now;
           newUser.Status = 0;
           newUser.LastPwdChangeTime = System.DateTime.Now;
           newUser.LoginTimes = 0;
           newUser.Purse = 0.0;
           newUser.UserExp = 0;
           newUser.ConsumeExp = 0;
           newUser.IsConfirm = 0;
           newUser.VIP = 0;
           newUser.UserPoint = SiteConfig.UserConfig.PresentPoint;
            ApiAction action = new ApiAction();
            // Two independent config flags: DisCuzz adds the user through UserBll.AddDZUser, and
            // Discuz registers through ucApi.
            if (EvreTix.Common.DataConverter.CBool(action.data.config.DisCuzz))
            {
                UserBll.AddDZUser(newUser, newUser.UserBase.UserSex);
            }

            if (EvreTix.Common.DataConverter.CBool(action.data.config.Discuz))
            {
                string strNum = ucApi.Func.uc_user_register(newUser.UserName, newUser.UserPwd, newUser.Email).ToString();
                // The returned value is read as a number, so "15" sets flag, while "0" or a
                // negative code leaves it unchanged.
                if (EvreTix.Common.DataConverter.CLng(strNum) > 0)
                {
                    flag = true;
                }
            }
            // Hashing happens after the external calls and before Add, so the local store and the
            // later BBS copy hold the MD5 value.
            newUser.UserPwd = EvreTix.Common.StringHelper.MD5(newUser.UserPwd);
            // Add returns the new ID, and a value above zero counts as success.
            int userID = this.buser.Add(newUser);
            if (userID > 0)
            {
                flag = true;
            }
            string tableName = "";
            int modelid = 0;
            string tcontentTemplate = "";
            // The first row of the page model list decides the table, model and template for the
            // member's content record; the whole block is skipped when there is no row or the
            // insert failed.
            DataTable tablePageList = this.ModelBusiness.GetListPage();
            if ((tablePageList != null) && (tablePageList.Rows.Count > 0) && userID > 0)
            {
                tableName = tablePageList.Rows[0]["TableName"].ToString();
                if (tableName != "")
                {
                    // modelid and the template are taken only when the table name is also found in
                    // ZL_Model; otherwise modelid stays 0 and the field list for model 0 is used.
                    DataTable dataSourceList = this.ModelFieldBusiness.SelectTableName("ZL_Model", "where TableName ='" + tableName + "'");
                    if (dataSourceList.Rows.Count > 0)
                    {
                        modelid = EvreTix.Common.DataConverter.CLng(tablePageList.Rows[0]["ModelID"].ToString());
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
                // Builds a name/type/value table describing the model's fields, which AddContent
                // consumes together with the common-data record.
                DataSet modelFieldList = this.ModelFieldBusiness.GetModelFieldList(modelid);
                DataTable fieldTypeList = modelFieldList.Tables[0];
                DataTable dataSource = new DataTable();
                dataSource.Columns.Add(new DataColumn("FieldName", typeof(string)));
                dataSource.Columns.Add(new DataColumn("FieldType", typeof(string)));
                dataSource.Columns.Add(new DataColumn("FieldValue", typeof(string)));
                foreach (DataRow dataRow in fieldTypeList.Rows)
                {
                    // For FileType fields, Content holds comma-separated key=value pairs: the
                    // first value is a boolean and the second names an extra field, so
                    // "x=true,y=Size" adds a FileSize row for Size.
                    if (dataRow["FieldType"].ToString() == "FileType")
                    {
                        string[] fileSettings = dataRow["Content"].ToString().Split(',');
                        bool isFileSize = EvreTix.Common.DataConverter.CBool(fileSettings[0].Split('=')[1]);
                        string fileSizeField = fileSettings[1].Split('=')[1];
                        if (isFileSize && (fileSizeField != ""))
                        {
                            DataRow fileSizeRow = dataSource.NewRow();
                            fileSizeRow[0] = fileSizeField;
                            fileSizeRow[1] = "FileSize";
                            fileSizeRow[2] = " ";
                            dataSource.Rows.Add(fileSizeRow);
                        }
                    }
                    // MultiPicType uses the same layout to add a ThumbField row, and an empty or
                    // missing form value txt_<field> is reported through WriteErrMsg with the
                    // field alias.
                    if (dataRow["FieldType"].ToString() == "MultiPicType")
                    {
                        string[] thumbSettings = dataRow["Content"].ToString().Split(',');
                        bool isThumbPic = EvreTix.Common.DataConverter.CBool(thumbSettings[0].Split('=')[1]);
                        string thumbField = thumbSettings[1].Split('=')[1];
                        if (isThumbPic && (thumbField != ""))
                        {
                            if ((this.Page.Request.Form["txt_" + thumbField] == null) || (this.Page.Request.Form["txt_" + thumbField] == ""))
                            {
                                EvreTix.Common.function.WriteErrMsg(dataRow["FieldAlias"].ToString() + "的缩略图不能为空!");
                            }
                            DataRow thumbRow = dataSource.NewRow();
                            thumbRow[0] = thumbField;
                            thumbRow[1] = "ThumbField";
                            thumbRow[2] = " ";
                            dataSource.Rows.Add(thumbRow);
                        }
                    }
                    // Every model field gets one row whatever its type, and the three text types
                    // pass their value through ProcessSen and then CheckInjection.
                    DataRow fieldRow = dataSource.NewRow();
                    fieldRow[0] = dataRow["FieldName"].ToString();
                    string fieldType = dataRow["FieldType"].ToString();
                    fieldRow[1] = fieldType;
                    string fieldValue = "";
                    if ((fieldType == "TextType") || (fieldType == "MultipleTextType") || (fieldType == "MultipleHtmlType"))
                    {
                        fieldValue = BaseClass.CheckInjection(this.SensitivityBusiness.ProcessSen(fieldValue));
                    }
                    fieldRow[2] = fieldValue;
                    dataSource.Rows.Add(fieldRow);
                }
                {
                    // Three fixed rows follow the model fields: UserID, UserName and Styleid.
                    DataRow userIDRow = dataSource.NewRow();
                    userIDRow[0] = "UserID";
                    userIDRow[1] = "int";
                    userIDRow[2] = userID;
                    dataSource.Rows.Add(userIDRow);

                    DataRow userNameRow = dataSource.NewRow();
                    userNameRow[0] = "UserName";
                    userNameRow[1] = "TextType";
                    userNameRow[2] = newUser.UserName;
                    dataSource.Rows.Add(userNameRow);

                    int styleid = 0;
                    // The style is the PageNodeid of the default ZL_PageStyle row, or 0 when no
                    // such row exists.
                    DataTable tablepage1 = ModelFieldBusiness.SelectTableName("ZL_PageStyle", "where IsDefault=1");
                    if (tablepage1 != null && tablepage1.Rows.Count > 0)
                    {
                        styleid = EvreTix.Common.DataConverter.CLng(tablepage1.Rows[0]["PageNodeid"].ToString());
                    }
                    DataRow styleRow = dataSource.NewRow();
                    styleRow[0] = "Styleid";
                    styleRow[1] = "int";
                    styleRow[2] = styleid;
                    dataSource.Rows.Add(styleRow);

                    M_CommonData tableCommondata = new M_CommonData();
                    tableCommondata.NodeID = 0;
                    tableCommondata.GeneralID = 0;
                    tableCommondata.ModelID = modelid;
                    tableCommondata.TableName = tableName;
                    tableCommondata.Title = newUser.UserName + "的黄页信息";
                    tableCommondata.Inputer = newUser.UserName;
                    tableCommondata.EliteLevel = 0;
                    tableCommondata.TagKey = "";
                    // RegPageStart decides the content status: 0 when set, 99 otherwise.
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
                    // The model's content template replaces the empty Template assigned above.
                    tableCommondata.Template = tcontentTemplate;
                    B_Content conBll = new B_Content();
                    // AddContent returns the content ID, which becomes both the page ID and
                    // CommonModelID, and the record is read back to obtain ItemID for InfoID.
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
                    // The new page is placed under the caller's page.
                    tableuserpage.ParentPageID = merchant.PageId;
                    M_Page tableppageInfo = PageBusiness.GetSelectByGID(merchant.PageId);
                    // If the caller's page is not found, the parent is looked up through the u
                    // value of the users cookie, read as a user ID; ParentUserID is set only when
                    // one of these lookups yields a page with a positive ID.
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
                    // The page is created with status 99, and the default style is used for both
                    // Style and NodeStyle.
                    tableuserpage.Status = 99;
                    tableuserpage.Style = styleid;
                    tableuserpage.NodeStyle = styleid;
                    tableuserpage.TableName = tableName;
                    tableuserpage.TopWords = "";
                    tableuserpage.UserID = userID;
                    tableuserpage.UserName = newUser.UserName;
                    // The inserted page ID is written back to the user record, linking the account
                    // to its page.
                    int tretPageID = PageBusiness.GetInsert(tableuserpage);
                    buser.UpdatePageId(userID, tretPageID);

                    //会员用户 URL 重写
                    B_URLRewriter bll = new B_URLRewriter();
                    if (SiteConfig.SiteOption.SiteServer == "1" && newUser.UserName.IndexOf("@") == -1 && newUser.UserName.IndexOf(".") == -1)
                    {
                        bll.inserturl(newUser, tcontentID.ToString(), newUser.UserName);
                    }
                }
            }
            // When the PlugDataBase app setting is "true" in any letter case, a BBS user with role
            // 4 is also inserted with the hashed password, even if the local insert failed.
            if (System.Web.Configuration.WebConfigurationManager.AppSettings["PlugDataBase"].ToLower() == "true")
            {
                B_BBS_Users bll = new B_BBS_Users();
                M_BBS_Users model = new M_BBS_Users();
                model.UserName = newUser.UserName;
                model.UserMoney = 0;
                model.UserEmail = newUser.Email;
                model.UserPassword = newUser.UserPwd;
                model.UserRoleID = 4;
                model.UserRegisterTime = DateTime.Now;
                model.UserPostTime = DateTime.Now;
                model.UserActivityTime = DateTime.Now;
                model.Birthday = DateTime.Now;
                model.BankDate = DateTime.Now;
                bll.GetInsert(model);
            }
            // Because flag is set whenever userID is positive, success depends only on the local
            // insert, and an external registration alone still reports failure.
            if (flag && userID > 0)
            {
                this.Response.Write("添加成功");

            }
            else
            {
                this.Response.Write("添加失败");
            }
            return;
        }
        // Reached only when the caller's password comparison fails.
        this.Response.Write("您的密码错误!");
    }
}
