// 外部 EC 辅助库的小型可用替代：只有 GetRemoteObj.Url 被调用。
using System.Net;
using System.Text;

namespace EC
{
    public class GetRemoteObj
    {
        /// <summary>
        /// 远程页面的文本；取不到时为 ""
        /// </summary>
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
