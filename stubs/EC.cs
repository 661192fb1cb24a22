// Small working replacement for the outside EC helper library: only GetRemoteObj.Url is called.
using System.Net;
using System.Text;

namespace EC
{
    public class GetRemoteObj
    {
        /// <summary>远程页面的文本；取不到时为 ""</summary>
        public string Url(string url)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    return client.DownloadString(url);
                }
            }
            catch (WebException)
            {
                return "";
            }
        }
    }
}
