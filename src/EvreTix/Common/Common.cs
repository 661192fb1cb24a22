/*
 * Shared helpers: lenient conversion of database values, a request filter, random strings, file
 * access, MD5 hashing, quote escaping, XOR encoding, response writers, email checking and SMTP
 * sending. The converters do not throw on null, DBNull or unparsable input and return a default
 * instead. Several helpers read HttpContext.Current, so they only work inside a request.
 * WriteErrMsg and Alert end the response, so anything that calls them stops the page at that
 * point.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace EvreTix.Common
{
    public static class DataConverter
    {
        public static int CLng(object o)
        {
            double d;
            if (o == null || o == DBNull.Value)
            {
                return 0;
            }
            // The value is parsed as a double and then truncated toward zero, so "3.9" gives 3 and
            // "-2.5" gives -2. Non-numeric text gives 0.
            return double.TryParse(o.ToString(), out d) ? (int)d : 0;
        }

        public static double CDouble(object o)
        {
            double d;
            return o != null && o != DBNull.Value && double.TryParse(o.ToString(), out d) ? d : 0;
        }

        public static decimal CDecimal(object o)
        {
            decimal d;
            return o != null && o != DBNull.Value && decimal.TryParse(o.ToString(), out d) ? d : 0;
        }

        public static bool CBool(object o)
        {
            if (o == null || o == DBNull.Value)
            {
                return false;
            }
            string s = o.ToString().Trim().ToLower();
            // Only "true" or "1" after trimming and lowercasing count as true, so "yes" gives
            // false.
            return s == "true" || s == "1";
        }

        public static DateTime CDate(object o)
        {
            DateTime d;
            if (o is DateTime)
            {
                return (DateTime)o;
            }
            // Unparsable input falls back to the current time, not to DateTime.MinValue.
            return o != null && o != DBNull.Value && DateTime.TryParse(o.ToString(), out d) ? d : DateTime.Now;
        }
    }

    public static class DataSecurity
    {
        /// <summary>
        /// One Random instance is shared, and it is locked because Random is not thread-safe.
        /// </summary>
        static readonly Random random = new Random();

        public static string HtmlEncode(string s)
        {
            return HttpUtility.HtmlEncode(s);
        }

        /// <summary>
        /// 请求串或表单中含 SQL 注入字样时拒绝该请求
        /// </summary>
        public static void StartProcessRequest()
        {
            // The pattern catches quotes, semicolons, comment markers and the listed keywords as
            // whole words. Because of \b, "selection" does not match.
            Regex bad = new Regex(@"('|;|--|/\*|\b(exec|execute|insert|delete|update|drop|truncate|declare|union|select)\b)", RegexOptions.IgnoreCase);
            HttpRequest req = HttpContext.Current.Request;
            foreach (string v in new[] { req.QueryString.ToString(), req.Form.ToString() })
            {
                // The text is URL-decoded before matching, so an encoded quote such as %27 is also
                // caught.
                if (bad.IsMatch(HttpUtility.UrlDecode(v)))
                {
                    function.WriteErrMsg("您提交的参数中含有非法字符！");
                }
            }
        }

        public static string MakeRandomString(string chars, int len)
        {
            StringBuilder sb = new StringBuilder();
            lock (random)
            {
                for (int i = 0; i < len; i++)
                {
                    // Each character is drawn independently. An empty chars string with len above
                    // 0 throws IndexOutOfRangeException.
                    sb.Append(chars[random.Next(chars.Length)]);
                }
            }
            return sb.ToString();
        }

        public static string RandomNum(int len)
        {
            return MakeRandomString("0123456789", len);
        }

        /// <summary>
        /// 长度：汉字等双字节字符计 2
        /// </summary>
        public static int Len(string s)
        {
            int n = 0;
            foreach (char c in s)
            {
                // Characters above code 255 count as 2, so "ab中" has length 4.
                n += c > 255 ? 2 : 1;
            }
            return n;
        }
    }

    public enum FsoMethod { File, Folder, All }

    public static class FileSystemObject
    {
        public static bool IsExist(string path, FsoMethod method)
        {
            // File checks for a file; Folder and All both check for a directory.
            return method == FsoMethod.File ? File.Exists(path) : Directory.Exists(path);
        }

        public static string ReadFile(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static void Delete(string path, FsoMethod method)
        {
            if (method == FsoMethod.File)
            {
                File.Delete(path);
            }
            else
            {
                // The delete is recursive, so the folder's contents go with it.
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// 列出目录，每项一行，含 Name 列
        /// </summary>
        public static DataTable GetDirectoryInfos(string path, FsoMethod method)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Name");
            DirectoryInfo dir = new DirectoryInfo(path);
            // File lists only files, Folder only directories, and All lists both, with directories
            // first.
            if (method != FsoMethod.File)
            {
                foreach (DirectoryInfo d in dir.GetDirectories())
                {
                    dt.Rows.Add(d.Name);
                }
            }
            if (method != FsoMethod.Folder)
            {
                foreach (FileInfo f in dir.GetFiles())
                {
                    dt.Rows.Add(f.Name);
                }
            }
            return dt;
        }
    }

    public static class StringHelper
    {
        public static string MD5(string s)
        {
            return MD5A(s, Encoding.UTF8);
        }

        public static string MD5A(string s, Encoding encoding)
        {
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // The result is 32 lowercase hex characters, and null input is hashed as an empty
                // string.
                return BitConverter.ToString(md5.ComputeHash(encoding.GetBytes(s ?? ""))).Replace("-", "").ToLower();
            }
        }

        public static string MD5DZ(string s)
        {
            return MD5(s);
        }

        /// <summary>
        /// 两值相等，或 32 位与其中间 16 位相等
        /// </summary>
        public static bool ValidateMD5(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }
            if (a == b)
            {
                return true;
            }
            // A 16-character hash equals characters 8 to 23 of the 32-character form, so each side
            // is compared against that slice.
            if (a.Length == 32 && b.Length == 16)
            {
                return a.Substring(8, 16) == b;
            }
            return b.Length == 32 && a.Length == 16 && b.Substring(8, 16) == a;
        }

        public static bool FoundInArr(string list, string item, string sep)
        {
            if (string.IsNullOrEmpty(list))
            {
                return false;
            }
            // Items must match exactly after splitting on sep. For "1,2,3" with ",", "2" is found
            // but "12" is not.
            return Array.IndexOf(list.Split(new[] { sep }, StringSplitOptions.None), item) > -1;
        }
    }

    public static class BaseClass
    {
        /// <summary>
        /// 单引号内安全：' 变为 ''
        /// </summary>
        public static string CheckInjection(string s)
        {
            // Doubling each quote keeps the value inside a single-quoted SQL literal.
            return s == null ? null : s.Replace("'", "''");
        }

        public static string FromBase64String(string s)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        /// <summary>
        /// 站群报文编码：UTF-8 字节与密钥逐字节异或后 Base64
        /// </summary>
        public static string Encode(string text, string key)
        {
            // Key bytes repeat cyclically over the data. Applying the same XOR again restores the
            // input, which is how Decode works.
            return Convert.ToBase64String(Xor(Encoding.UTF8.GetBytes(text), key));
        }

        public static string Decode(string text, string key)
        {
            // The text is trimmed before Base64 decoding, so surrounding whitespace or line breaks
            // are tolerated.
            return Encoding.UTF8.GetString(Xor(Convert.FromBase64String(text.Trim()), key));
        }

        static byte[] Xor(byte[] data, string key)
        {
            byte[] k = Encoding.UTF8.GetBytes(key);
            for (int i = 0; i < data.Length; i++)
            {
                // The array is changed in place and then returned.
                data[i] ^= k[i % k.Length];
            }
            return data;
        }
    }

    public static class function
    {
        public static void Alert(string msg)
        {
            // The message is JavaScript-encoded so it cannot close the quoted string. The response
            // then ends.
            HttpContext.Current.Response.Write("<script>alert('" + HttpUtility.JavaScriptStringEncode(msg) + "');</script>");
            HttpContext.Current.Response.End();
        }

        public static void WriteErrMsg(string msg)
        {
            HttpContext.Current.Response.Write(msg);
            HttpContext.Current.Response.End();
        }

        public static string GetFileName()
        {
            // This gives a 17-digit timestamp down to milliseconds followed by 4 random digits, 21
            // characters in all.
            return DateTime.Now.ToString("yyyyMMddHHmmssfff") + DataSecurity.RandomNum(4);
        }
    }

    public static class DataValidator
    {
        public static bool IsEmail(string s)
        {
            // This needs a local part, an "@", and a domain with at least one dot-separated label.
            return s != null && Regex.IsMatch(s, @"^[\w.+-]+@[\w-]+(\.[\w-]+)+$");
        }
    }

    public static class Call
    {
        public static bool IsMail(string s)
        {
            return DataValidator.IsEmail(s);
        }
    }

    public class MailInfo
    {
        public bool IsBodyHtml { get; set; }
        public string FromName { get; set; }
        public MailAddress ToAddress { get; set; }
        public string Subject { get; set; }
        public string MailBody { get; set; }
    }

    public static class SendMail
    {
        /// <summary>
        /// 经 web.config 中 MailServer/MailPort/MailFrom 指定的 SMTP 服务器发信
        /// </summary>
        public static EvreTix.ZLEnum.MailState Send(MailInfo info)
        {
            try
            {
                string host = ConfigurationManager.AppSettings["MailServer"];
                // The port setting may contain %variables%. Unparsable text gives 0.
                int port = DataConverter.CLng(Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["MailPort"]));
                MailMessage msg = new MailMessage(new MailAddress(ConfigurationManager.AppSettings["MailFrom"], info.FromName), info.ToAddress);
                msg.Subject = info.Subject;
                msg.Body = info.MailBody;
                msg.IsBodyHtml = info.IsBodyHtml;
                msg.BodyEncoding = Encoding.UTF8;
                msg.SubjectEncoding = Encoding.UTF8;
                using (SmtpClient client = new SmtpClient(host, port))
                {
                    client.Send(msg);
                }
                return EvreTix.ZLEnum.MailState.Succeed;
            }
            catch (Exception)
            {
                // Any failure, including a missing setting or SMTP error, becomes Failure with no
                // detail kept.
                return EvreTix.ZLEnum.MailState.Failure;
            }
        }
    }

    public class CommonEnum
    {
        public enum UserStatus { Common = 0 }
    }
}
