public partial class API_SitePortApi
{
    /// <summary>
    /// The page's case labels name the enum EvreTix.ZLEnum.Site, which the inherited Control.Site (an ISite)
    /// would hide; a member of the enum's own type lets "Site.SiteUser" bind to the enum.
    /// </summary>
    protected new EvreTix.ZLEnum.Site Site
    {
        get { return EvreTix.ZLEnum.Site.SiteUser; }
    }
}
