public partial class API_SitePortApi
{
    /// <summary>
    /// 页面的 case 标签用枚举 EvreTix.ZLEnum.Site，继承来的 Control.Site（ISite）会将其遮住；
    /// 以枚举本身类型的成员，使 "Site.SiteUser" 指向枚举
    /// </summary>
    protected new EvreTix.ZLEnum.Site Site
    {
        get { return EvreTix.ZLEnum.Site.SiteUser; }
    }
}
