/*
 * Answers a POST whose body names a site-relative file: the body goes through
 * DataSecurity.HtmlEncode, is URL-decoded and mapped to a physical path, and if FileSystemObject
 * finds a file there its text is passed to StringHelper.MD5 and the result is written back. A
 * missing file, or any method other than POST, gets a fixed error text instead.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using EvreTix.Common;
using System.IO;
using System.Text;
using EvreTix.BLL;
using EvreTix.Model;

public partial class API_IndexOfApi : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        string requestmethod = Request.HttpMethod;
        if (requestmethod == "POST")
        {
            Stream postData = Request.InputStream;
            // Encoding.Default on .NET Framework is the server's ANSI code page, so a UTF-8 body
            // with non-ASCII names is decoded with that code page.
            StreamReader sRead = new StreamReader(postData, Encoding.Default);
            String postContent = sRead.ReadToEnd();
            postContent = DataSecurity.HtmlEncode(postContent);
            // The steps run in this order: encode, then URL-decode, then MapPath. The read below
            // repeats the same chain.
            if (FileSystemObject.IsExist(Server.MapPath(Server.UrlDecode(postContent)), FsoMethod.File))
            {
                string fileData = FileSystemObject.ReadFile(Server.MapPath(Server.UrlDecode(postContent)));
                Response.Write(StringHelper.MD5(fileData));

            }
            else
            {
                Response.Write("FileName Error! Please check your presentation!");
            }
        }
        else
        {
            Response.Write("Method Error! Please use the formal submission!");
        }
    }
}
