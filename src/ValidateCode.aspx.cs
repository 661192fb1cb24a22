using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using EvreTix.Common;

/// <summary>验证码图片：随机码存入 Session["ValidateCode"]</summary>
public partial class API_ValidateCode : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        string code = DataSecurity.MakeRandomString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 4);
        Session["ValidateCode"] = code;
        using (Bitmap image = new Bitmap(60, 22))
        using (Graphics g = Graphics.FromImage(image))
        using (Font font = new Font(FontFamily.GenericSansSerif, 12, FontStyle.Bold))
        using (MemoryStream ms = new MemoryStream())
        {
            g.Clear(Color.White);
            g.DrawString(code, font, Brushes.DarkBlue, 3, 2);
            image.Save(ms, ImageFormat.Png);
            Response.ContentType = "image/png";
            Response.BinaryWrite(ms.ToArray());
        }
    }
}
