// 外部会员中心客户端库（ucApi）的替身，此处无法取得。
// 只含本站调用的部分：api_uc.aspx 的页面基类与 uc_user_register。
// 其后没有会员中心：页面回答 "-1"（拒绝），注册返回 -1 失败。
namespace ucApi
{
    public static class Func
    {
        public static int uc_user_register(string name, string pwd, string mail)
        {
            return -1;
        }
    }
}

namespace ucApi.api
{
    public class uc : System.Web.UI.Page
    {
        protected override void OnLoad(System.EventArgs e)
        {
            Response.Write("-1");
        }
    }
}
