/*
 * Lists and deletes entries in the logged-in user's folder
 * /UploadFiles/FlashImgUpload/User/<name>/small/ for a client whose apiKey equals the site's
 * FlexKey. menu=list writes the folder as XML. menu=del deletes one entry chosen by its position
 * and then writes the updated list. Both actions read the folder through GetDirectoryInfos, so a
 * delete index refers to the order of that same listing.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security;
using System.Text;
using EvreTix.BLL;
using EvreTix.Common;

public partial class API_UploadList : System.Web.UI.Page
{
    B_User babll = new B_User();
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.QueryString["apiKey"] != null && Request.QueryString["menu"] != null)
        {
            string apiKey = Request.QueryString["apiKey"];
            string flexkey = EvreTix.Components.SiteConfig.SiteOption.FlexKey;
            // The folder path is built from the login name before the key is checked.
            string dir = "/UploadFiles/FlashImgUpload/User/" + babll.GetLogin().UserName + "/small/";

            if (apiKey == flexkey)
            {
                switch (Request.QueryString["menu"] + "")
                {
                    case "list":
                        WriteSB(dir);
                        break;
                    case "del":
                        string key = Request.QueryString["key"];
                        if (!string.IsNullOrEmpty(key))
                        {
                            // Each '$$' becomes '$' before the key is split. The text before the
                            // first '$' is split on '_', and its second piece is the row index.
                            // For example, "ps_3$x" selects row 3, which matches the name ps_3
                            // that WriteSB gives that row.
                            key = key.Replace("$$", "$");
                            string[] keyInfo = key.Split('$');
                            string[] indexInfo = keyInfo[0].Split('_');

                            if (FileSystemObject.IsExist(Server.MapPath(dir), FsoMethod.Folder))
                            {

                                DataTable dt = FileSystemObject.GetDirectoryInfos(Server.MapPath(dir), FsoMethod.All);
                                if (dt != null)
                                {
                                    // The file is deleted only when the index is within the
                                    // listing's rows; after the deletion the new list is written.
                                    if (dt.Rows.Count > DataConverter.CLng(indexInfo[1]))
                                    {
                                        FileSystemObject.Delete(Server.MapPath(dir + dt.Rows[DataConverter.CLng(indexInfo[1])]["Name"]), FsoMethod.File);
                                        WriteSB(dir);
                                    }
                                }
                            }
                        }
                        break;
                }
            }
        }
    }
    private void WriteSB(string dir)
    {
        StringBuilder Strb = new StringBuilder();
        Strb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        Strb.AppendLine("<list>");
        if (FileSystemObject.IsExist(Server.MapPath(dir), FsoMethod.Folder))
        {
            DataTable dt = FileSystemObject.GetDirectoryInfos(Server.MapPath(dir), FsoMethod.All);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Each entry is named ps_ plus its row index, the same index a delete request
                // sends back. Width and height are always written as 100.
                Strb.AppendLine("<pic name=\"ps_" + i + "\">");
                // SecurityElement.Escape converts characters such as < and & in file names so the
                // XML stays well formed.
                Strb.AppendLine("<url>" + SecurityElement.Escape(dir + dt.Rows[i]["Name"]) + "</url>");
                Strb.AppendLine("<width>100</width>");
                Strb.AppendLine("<height>100</height>");
                Strb.AppendLine("</pic>");
            }
            if (dt != null)
                dt.Dispose();
        }
        Strb.AppendLine("</list>");
        Response.Write(Strb.ToString());
    }
}
