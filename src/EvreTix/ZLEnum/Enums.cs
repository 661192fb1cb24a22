/*
 * Small integer enums for mail results, member status, site-group message kinds, model and backup
 * kinds, and data-exchange categories. Several have gaps or start at values other than 0, so
 * casting a stored integer may produce an unnamed value.
 */
namespace EvreTix.ZLEnum
{
    public enum MailState { Succeed = 0, Failure = 1 }

    /// <summary>
    /// No member has the value 1, so a stored status of 1 casts to an unnamed UserStatus.
    /// </summary>
    public enum UserStatus { Common = 0, WaitAdminConfirm = 2, WaitMailConfirm = 3, ReCheck_AdminAndMail = 4 }

    /// <summary>
    /// 站群信息类别（11-16 为 SiteAll 的专用编号，不可占用）
    /// </summary>
    public enum Site { SiteUser = 0, SiteContent = 1, SiteNode = 2, SiteLabel = 3, SiteModel = 4, SiteConfig = 5, SiteMoney = 6, SiteAction = 7, SiteClientReturn = 8, SiteOnly = 9 }

    public enum ModelEnum { Content = 1 }

    public enum BackupEnum { Deployment = 0, ContentForHtml = 1, Inquire = 2 }

    public enum DataType { CommonUser = 0, Node = 1, Content = 2, ModelContent = 3, All = 4 }
}
