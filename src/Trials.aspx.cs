/*
 * Serves plain-text and XML answers chosen by query string. A "menu" value selects one of three
 * things: writing the FlexKey, a per-domain trial license check, or echoing the host. The license
 * check answers from "../License/<domain>.cer" files on the licensing host and is forwarded there
 * from any other host. Without menu, an apiKey equal to FlexKey unlocks picture lookup, picture
 * upload, panorama list or product detail XML, picked by "type". Without either parameter, or with
 * a wrong key, the page writes "key_error".
 */
using System;
using System.Collections;
using System.Security;
using System.Text;
using System.IO;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using EvreTix.BLL;
using EvreTix.Common;
using EvreTix.Components;
using EvreTix.Model;
using BDUModel;
using BDUBLL;
using EC;

public partial class API_Trials : System.Web.UI.Page
{
    /// <summary>
    /// Used only by the branch that has no "type" and answers with one product's details.
    /// </summary>
    protected B_Products ProductBll = new B_Products();
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.QueryString["menu"] != null)
        {
            // The menu checks are separate ifs. Only one can match a given value, and an unknown
            // menu value writes nothing.
            if (Request.QueryString["menu"] == "getkey")
            {
                // This is the same configured value that the apiKey branch below compares the
                // caller's key against.
                Response.Write(SiteConfig.SiteOption.FlexKey);
            }
            if (Request.QueryString["menu"] == "GetLicense")
            {
                // Only a request whose host is exactly this name answers from local license files.
                // Every other host forwards the query to it, in the else branch.
                if (System.Web.HttpContext.Current.Request.Url.Host == "www.licensing.example")
                {
                    // A non-GET request to the licensing host writes an empty response.
                    if (Request.RequestType == "GET")
                    {
                        string Domain = Request.QueryString["domain"];
                        // A missing or empty domain is answered "false" without touching any file.
                        if (Request.QueryString["domain"] != null && Domain != "")
                        {
                            // Directory.CreateDirectory does nothing when the folder already
                            // exists, so this ensures ../License/ is present before any .cer file
                            // is read or written.
                            if (!File.Exists(Server.MapPath("../License/")))
                            {
                                Directory.CreateDirectory(Server.MapPath("../License/"));
                            }
                            // Each domain has one record file holding "domain|insert time|state".
                            // The state is "true" for licensed, "none" for trial, and anything
                            // else is refused.
                            if (FileSystemObject.IsExist(Server.MapPath("../License/" + Domain + ".cer"), FsoMethod.File))
                            {
                                string s = FileSystemObject.ReadFile(Server.MapPath("../License/" + Domain + ".cer"));
                                if (s != "")
                                {
                                    // A non-empty file with fewer than three '|' fields makes
                                    // licenseArr[2] throw IndexOutOfRangeException.
                                    string[] licenseArr = s.Split('|');
                                    if (licenseArr[2].ToString() != "true")
                                    {
                                        if (licenseArr[2].ToString() == "none")
                                        {
                                            // The stored domain must equal the requested string
                                            // exactly. If it does not, the record is replaced with
                                            // a fresh trial dated now, which restarts the trial
                                            // window.
                                            if (licenseArr[0].ToString() != Domain)
                                            {
                                                FileSystemObject.Delete(Server.MapPath("../License/" + Domain + ".cer"), FsoMethod.File);
                                                File.WriteAllText(Server.MapPath("../License/" + Domain + ".cer"), Domain + "|" + DateTime.Now.ToString() + "|none", Encoding.Default);
                                                Response.Write("none");
                                            }
                                            else
                                            {
                                                // The trial lasts one calendar month from the stored
                                                // time. A record stamped at time T answers "none"
                                                // while T plus one month is still later than now,
                                                // and "false" from then on. The time is stored with
                                                // DateTime.Now.ToString(), so it depends on the
                                                // server culture when it is read back.
                                                DateTime InsertTime = DataConverter.CDate(licenseArr[1].ToString());
                                                if (DateTime.Compare(InsertTime.AddMonths(1), DateTime.Now) > 0)
                                                {
                                                    Response.Write("none");
                                                }
                                                else
                                                {
                                                    Response.Write("false");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Any state other than "true" or "none" counts as
                                            // refused.
                                            Response.Write("false");
                                        }
                                    }
                                    else
                                    {
                                        Response.Write("true");
                                    }
                                }
                                else
                                {
                                    // An empty record file is treated like a new domain: it is
                                    // rewritten as a trial that starts now.
                                    FileSystemObject.Delete(Server.MapPath("../License/" + Domain + ".cer"), FsoMethod.File);
                                    File.WriteAllText(Server.MapPath("../License/" + Domain + ".cer"), Domain + "|" + DateTime.Now.ToString() + "|none", Encoding.Default);
                                    Response.Write("none");
                                }
                            }
                            else
                            {
                                // The first query for an unknown domain creates its record, so its
                                // trial clock starts at this request.
                                File.WriteAllText(Server.MapPath("../License/" + Domain + ".cer"), Domain + "|" + DateTime.Now.ToString() + "|none", Encoding.Default);
                                Response.Write("none");
                            }
                        }
                        else
                        {
                            Response.Write("false");
                        }
                    }
                }
                else
                {
                    string Domain = Request.QueryString["domain"];
                    string a = Request.QueryString["a"];
                    // Domain and a are appended as they arrived, without URL encoding. The
                    // licensing branch above reads only domain.
                    string url = "http://www.licensing.example/API/Trials.aspx?menu=GetLicense&domain=" + Domain + "&a=" + a;
                    GetRemoteObj helper = new GetRemoteObj();
                    string s = helper.Url(url);
                    // Both branches write the text returned by the licensing host, so an empty
                    // reply produces an empty response.
                    if (s == "")
                    {
                        Response.Write("");
                    }
                    else
                    {
                        Response.Write(s);
                    }
                }
            }
            if (Request.QueryString["menu"] == "GetDomain")
            {
                if (Request.RequestType == "GET")
                {
                    // Lets a caller learn which host name this server sees. That host name is what
                    // selects the licensing branch above.
                    Response.Write(System.Web.HttpContext.Current.Request.Url.Host);
                }
            }
        }
        else if (Request.QueryString["apiKey"] != null)
        {
            string key = Request.QueryString["apiKey"];
            string SeKey = SiteConfig.SiteOption.FlexKey;
            // Plain string equality, so the key is case-sensitive and must match FlexKey exactly.
            if (key == SeKey)
            {
                if (Request.QueryString["type"] != null)
                {
                    if (Request.QueryString["type"] == "getpic")
                    {
                        PicCateg_BLL myPicCategBLL = new PicCateg_BLL();
                        B_User lmcom = new B_User();
                        EvreTix.Model.M_UserInfo msql = lmcom.GetLogin();
                        // The logged-in user's UserID is passed as both of the first two
                        // arguments. Only the first category returned is used.
                        IList<PicCateg> myPicCateg = myPicCategBLL.GetPicCategList(msql.UserID, msql.UserID, null);
                        if (myPicCateg.Count > 0)
                        { 
                            PicTure_BLL myPicTureBLL = new PicTure_BLL();
                            // Only the first picture of that first category is reported. When
                            // there is no category or no picture, the answer is the text "NULL".
                            List<PicTure> myPicTure = myPicTureBLL.GetPicTureList(myPicCateg[0].ID, null);
                            if (myPicTure.Count > 0)
                            {
                                StringBuilder strXML = new StringBuilder();
                                strXML.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                                strXML.AppendLine("<CategPicInfo>");
                                // SecurityElement.Escape replaces the five XML special characters
                                // in text values. PicUpTime is a DateTime and is written unescaped
                                // in the server culture's format.
                                strXML.AppendLine("<PicName>" + SecurityElement.Escape(myPicTure[0].PicName) + "</PicName>");
                                strXML.AppendLine("<PicUrl>" + SecurityElement.Escape(myPicTure[0].PicUrl) + "</PicUrl>");
                                strXML.AppendLine("<PicUpTime>" + myPicTure[0].PicUpTime + "</PicUpTime>");
                                strXML.AppendLine("</CategPicInfo>");
                                Response.Write(strXML.ToString());
                                myPicTure.Clear();
                            }
                            else
                            {
                                Response.Write("NULL");
                            }
                        }
                        else
                        { Response.Write("NULL"); }
                    }
                    if (Request.QueryString["type"] == "savepic")
                    {
                        // The upload is accepted only when the request path is exactly
                        // "/API/Trials.aspx", compared case-sensitively. Otherwise nothing is
                        // stored or written.
                        if (Request.FilePath == "/API/Trials.aspx")
                        {
                            if (Request.InputStream.Length > 0)
                            {
                                // The raw request body is the image. No form or multipart parsing
                                // happens.
                                BinaryReader binaryData = new BinaryReader(Request.InputStream);
                                Response.ContentType = "application/x-download";
                                PicCateg_BLL myPicCategBLL = new PicCateg_BLL();
                                B_User lmcom = new B_User();
                                EvreTix.Model.M_UserInfo msql = lmcom.GetLogin();
                                IList<PicCateg> myPicCateg = myPicCategBLL.GetPicCategList(msql.UserID, msql.UserID, null);
                                // The stored name always ends in ".jpg", whatever the uploaded
                                // bytes contain.
                                string NewFileName = SiteConfig.SiteOption.UploadDir + "/" + function.GetFileName() + ".jpg";
                                // The file is written before the category check. When the user has
                                // no picture category, the file stays on disk but no PicTure row
                                // is added. A body longer than int.MaxValue bytes makes
                                // Convert.ToInt32 throw.
                                File.WriteAllBytes(Server.MapPath(NewFileName), binaryData.ReadBytes(Convert.ToInt32(Request.InputStream.Length)));
                                if (myPicCateg.Count > 0)
                                {
                                    PicTure_BLL myPicTureBLL = new PicTure_BLL();
                                    PicTure myPicTure = new PicTure();
                                    // The new picture joins the user's first category, and its
                                    // PicUrl is the same relative name that was written to disk.
                                    myPicTure.PicCategID = myPicCateg[0].ID;
                                    myPicTure.PicUrl = NewFileName;
                                    myPicTure.PicUpTime = DateTime.Now;
                                    // PicSize is the body length in bytes.
                                    myPicTure.PicSize = Convert.ToInt32(Request.InputStream.Length);
                                    myPicTureBLL.Add(myPicTure);
                                    myPicCateg.Clear();
                                }
                            }
                        }
                    }
                    if (Request.QueryString["type"] == "getp3dxml")
                    {
                        int pid = DataConverter.CLng(Request.QueryString["pid"]);
                        B_DPanoramic pddbll = new B_DPanoramic();
                        M_DPanoramic pddmodel = pddbll.GetSelect(pid);
                        // PanoramicViewList is inserted without escaping, so its stored text
                        // becomes the child markup of <list> as it stands.
                        string plist = "<?xml version=\"1.0\" "
                                     + "encoding=\"utf-8\"?><list>"
                                     + pddmodel.PanoramicViewList + "</list>";
                        Response.Write(plist);
                    }

                }
                else
                {
                    // Without "type", pid selects a product. The model is read without a null
                    // check, and every property below is copied into a local before the XML is
                    // built.
                    int pid = DataConverter.CLng(Request.QueryString["pid"]);
                    M_Products pmodel = ProductBll.GetproductByid(pid);

                    int AllClickNum = pmodel.AllClickNum;
                    int Allowed = pmodel.Allowed;
                    string BarCode = pmodel.BarCode;
                    string Brand = pmodel.Brand;
                    int Categoryid = pmodel.Categoryid;
                    string Clearimg = pmodel.Clearimg;
                    int ComModelID = pmodel.ComModelID;
                    int Dengji = pmodel.Dengji;
                    int DownQuota = pmodel.DownQuota;
                    int Integral = pmodel.Integral;
                    int IntegralNum = pmodel.IntegralNum;
                    int isbest = pmodel.isbest;
                    int ishot = pmodel.ishot;
                    int isnew = pmodel.isnew;
                    int ItemID = pmodel.ItemID;
                    int JisuanFs = pmodel.JisuanFs;
                    string Kayword = pmodel.Kayword;
                    double LinPrice = pmodel.LinPrice;
                    int Nodeid = pmodel.Nodeid;
                    int ProClass = pmodel.ProClass;
                    string ProCode = pmodel.ProCode;
                    string Procontent = pmodel.Procontent;
                    string Producer = pmodel.Producer;
                    string Proinfo = pmodel.Proinfo;
                    string Proname = pmodel.Proname;
                    string ProSeller = pmodel.ProSeller;
                    string ProUnit = pmodel.ProUnit;
                    int Quota = pmodel.Quota;
                    double ShiPrice = pmodel.ShiPrice;
                    int Stock = pmodel.Stock;
                    string Thumbnails = pmodel.Thumbnails;
                    DateTime UpdateTime = pmodel.UpdateTime;
                    int Weight = pmodel.Weight;

                    StringBuilder strXML = new StringBuilder();
                    strXML.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    strXML.AppendLine("<Productinfo>");
                    // Numbers are written by string concatenation. Integers need no escaping.
                    // Doubles such as LinPrice and ShiPrice, and UpdateTime, use the server
                    // culture's format, so the decimal separator follows the culture.
                    strXML.AppendLine("<AllClickNum>" + AllClickNum + "</AllClickNum>");
                    strXML.AppendLine("<Allowed>" + Allowed + "</Allowed>");
                    // Every string field is passed through SecurityElement.Escape. For example, a
                    // Brand of "A&B" is written as "A&amp;B".
                    strXML.AppendLine("<BarCode>" + SecurityElement.Escape(BarCode) + "</BarCode>");
                    strXML.AppendLine("<Brand>" + SecurityElement.Escape(Brand) + "</Brand>");
                    strXML.AppendLine("<Categoryid>" + Categoryid + "</Categoryid>");
                    strXML.AppendLine("<Clearimg>" + SecurityElement.Escape(Clearimg) + "</Clearimg>");
                    strXML.AppendLine("<ComModelID>" + ComModelID + "</ComModelID>");
                    strXML.AppendLine("<Dengji>" + Dengji + "</Dengji>");
                    strXML.AppendLine("<DownQuota>" + DownQuota + "</DownQuota>");
                    strXML.AppendLine("<Integral>" + Integral + "</Integral>");
                    strXML.AppendLine("<IntegralNum>" + IntegralNum + "</IntegralNum>");
                    strXML.AppendLine("<isbest>" + isbest + "</isbest>");
                    strXML.AppendLine("<ishot>" + ishot + "</ishot>");
                    strXML.AppendLine("<isnew>" + isnew + "</isnew>");
                    strXML.AppendLine("<ItemID>" + ItemID + "</ItemID>");
                    strXML.AppendLine("<JisuanFs>" + JisuanFs + "</JisuanFs>");
                    strXML.AppendLine("<Kayword>" + SecurityElement.Escape(Kayword) + "</Kayword>");
                    strXML.AppendLine("<LinPrice>" + LinPrice + "</LinPrice>");
                    strXML.AppendLine("<Nodeid>" + Nodeid + "</Nodeid>");
                    strXML.AppendLine("<ProClass>" + ProClass + "</ProClass>");
                    strXML.AppendLine("<ProCode>" + SecurityElement.Escape(ProCode) + "</ProCode>");
                    strXML.AppendLine("<Procontent>" + SecurityElement.Escape(Procontent) + "</Procontent>");
                    strXML.AppendLine("<Producer>" + SecurityElement.Escape(Producer) + "</Producer>");
                    strXML.AppendLine("<Proinfo>" + SecurityElement.Escape(Proinfo) + "</Proinfo>");
                    strXML.AppendLine("<Proname>" + SecurityElement.Escape(Proname) + "</Proname>");
                    strXML.AppendLine("<ProSeller>" + SecurityElement.Escape(ProSeller) + "</ProSeller>");
                    strXML.AppendLine("<ProUnit>" + SecurityElement.Escape(ProUnit) + "</ProUnit>");
                    strXML.AppendLine("<Quota>" + Quota + "</Quota>");
                    strXML.AppendLine("<ShiPrice>" + ShiPrice + "</ShiPrice>");
                    strXML.AppendLine("<Stock>" + Stock + "</Stock>");
                    strXML.AppendLine("<Thumbnails>" + SecurityElement.Escape(Thumbnails) + "</Thumbnails>");
                    strXML.AppendLine("<UpdateTime>" + UpdateTime + "</UpdateTime>");
                    strXML.AppendLine("<Weight>" + Weight + "</Weight>");
                    strXML.AppendLine("</Productinfo>");
                    // Response.Write(object) writes the builder's ToString(), which is the whole
                    // document built above.
                    Response.Write(strXML);
                }
            }
            else
            {
                // A wrong key and a request with neither menu nor apiKey give the same "key_error"
                // answer.
                Response.Write("key_error");
            }
        }
        else
        {
            Response.Write("key_error");
        }
    }
}
