// Stand-in for the outside member-centre client library (ucApi), which cannot be had here.
// It holds only what this site calls: the page base class of api_uc.aspx and uc_user_register.
// There is no member centre behind it: the page answers "-1" (refused) and registration fails with -1.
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
