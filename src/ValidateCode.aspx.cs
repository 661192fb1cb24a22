/*
 * Generates a four-digit number, stores it in the session, and returns it as an 80 by 32 BMP. Each
 * digit is drawn by filling the rectangles in Segments whose bit is set in that digit's Digits
 * entry. The session value is set before drawing, so a request that loads this page replaces
 * whatever code the session held.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using EvreTix.Common;

/// <summary>
/// 验证码图片：四位随机数字以七段笔画画出，存入 Session["ValidateCode"]
/// </summary>
public partial class API_ValidateCode : System.Web.UI.Page
{
    // 各数字亮起的笔画，位 0-6 依次为：上、右上、右下、下、左下、左上、中
    static readonly int[] Digits = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F };
    /// <summary>
    /// Each rectangle lies inside x 1 to 17 and y 2 to 29, so a digit fits a 20-pixel-wide cell.
    /// Index s here matches bit s of a Digits entry.
    /// </summary>
    static readonly Rectangle[] Segments =
    {
        new Rectangle(4, 2, 10, 3), new Rectangle(14, 4, 3, 10), new Rectangle(14, 16, 3, 10), new Rectangle(4, 26, 10, 3),
        new Rectangle(1, 16, 3, 10), new Rectangle(1, 4, 3, 10), new Rectangle(4, 14, 10, 3)
    };

    protected void Page_Load(object sender, EventArgs e)
    {
        // DataSecurity.RandomNum must return only the characters '0' to '9', because each
        // character is used below as an index into Digits.
        string code = DataSecurity.RandomNum(4);
        Session["ValidateCode"] = code;
        using (Bitmap image = new Bitmap(80, 32))
        using (Graphics g = Graphics.FromImage(image))
        using (MemoryStream ms = new MemoryStream())
        {
            g.Clear(Color.White);
            for (int i = 0; i < code.Length; i++)
            {
                for (int s = 0; s < Segments.Length; s++)
                {
                    // Bit s of the digit's entry decides whether Segments[s] is filled. For
                    // example, the character '3' reads Digits[3] and fills each rectangle whose
                    // bit is 1.
                    if ((Digits[code[i] - '0'] >> s & 1) == 1)
                    {
                        Rectangle r = Segments[s];
                        // The i-th digit is shifted 20 pixels right per position and 1 pixel down.
                        // For example, the lowest rectangle of the fourth digit covers x 64 to 73
                        // and y 27 to 29, inside the 80 by 32 bitmap.
                        r.Offset(i * 20, 1);
                        g.FillRectangle(Brushes.Black, r);
                    }
                }
            }
            // The image is encoded into memory first, and then the whole byte array is written
            // with the matching content type.
            image.Save(ms, ImageFormat.Bmp);
            Response.ContentType = "image/bmp";
            Response.BinaryWrite(ms.ToArray());
        }
    }
}
