public partial class API_login
{
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl postconet;
}
