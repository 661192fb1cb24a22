/*
 * Loads the site settings from Config/Site.config under the web root and caches them in static
 * fields. The cached copy is replaced whenever the file's last write time changes. SiteOption,
 * UserConfig and SiteInfo each go through Current, so every read of a setting first checks the
 * file's timestamp. The file's SiteOption, UserConfig and SiteInfo elements are deserialized with
 * XmlSerializer into three plain setting classes.
 */
using System;
using System.IO;
using System.Web.Hosting;
using System.Xml.Serialization;

namespace EvreTix.Components
{
    /// <summary>
    /// 站点设置，读自网站根目录下的 Config/Site.config（文件改动后重新读取）
    /// </summary>
    public class SiteConfig
    {
        /// <summary>
        /// The last deserialized configuration. It is null until the first access, and it is
        /// replaced as a whole on each reload, never edited in place.
        /// </summary>
        static SiteConfig current;
        /// <summary>
        /// The UTC write time of the file that produced current. Current compares it with the
        /// file's write time to decide whether to reload.
        /// </summary>
        static DateTime loaded;

        [XmlElement("SiteOption")]
        public SiteOptionInfo SiteOptionPart { get; set; }
        [XmlElement("UserConfig")]
        public UserConfigInfo UserConfigPart { get; set; }
        [XmlElement("SiteInfo")]
        public SiteInfoInfo SiteInfoPart { get; set; }

        /// <summary>
        /// Every call maps the path and reads the file's write time, then deserializes only when
        /// nothing is cached or the time differs. For example, if the file is saved again, the new
        /// write time no longer equals loaded, so the next call reads the file again.
        /// </summary>
        static SiteConfig Current
        {
            get
            {
                string path = HostingEnvironment.MapPath("~/Config/Site.config");
                // The stamp is taken before the file is read. A write that lands during
                // deserialization then leaves the file newer than loaded, and the following access
                // reloads.
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                if (current == null || stamp != loaded)
                {
                    using (FileStream fs = File.OpenRead(path))
                    {
                        SiteConfig cfg = (SiteConfig)new XmlSerializer(typeof(SiteConfig)).Deserialize(fs);
                        // The file must contain a SiteOption element, because its ServerApiUrl is
                        // read right after deserializing. A missing URL becomes an empty string,
                        // and %NAME% references are replaced by the process's environment
                        // variables.
                        cfg.SiteOptionPart.ServerApiUrl = Environment.ExpandEnvironmentVariables(cfg.SiteOptionPart.ServerApiUrl ?? "");
                        // The new object is stored only after the URL has been expanded, so
                        // callers never see an unexpanded ServerApiUrl from this getter.
                        current = cfg;
                        loaded = stamp;
                    }
                }
                return current;
            }
        }

        /// <summary>
        /// Callers should read these properties again when they need fresh values, since an object
        /// held from an earlier call is not replaced in place when the file changes.
        /// </summary>
        public static SiteOptionInfo SiteOption { get { return Current.SiteOptionPart; } }
        public static UserConfigInfo UserConfig { get { return Current.UserConfigPart; } }
        public static SiteInfoInfo SiteInfo { get { return Current.SiteInfoPart; } }
    }

    public class SiteOptionInfo
    {
        public string FlexKey { get; set; }
        public string ServerApiUrl { get; set; }
        public string SiteKey { get; set; }
        public string ServerType { get; set; }
        public bool RegPageStart { get; set; }
        public string SiteServer { get; set; }
        public string UploadDir { get; set; }
    }

    public class UserConfigInfo
    {
        public bool EnableUserReg { get; set; }
        public bool AdminCheckReg { get; set; }
        public bool EmailCheckReg { get; set; }
        public double PresentMoney { get; set; }
        public double PresentPoint { get; set; }
        public double PresentExp { get; set; }
        public int PromotionType { get; set; }
        public int Promotion { get; set; }
        public int UserNameMax { get; set; }
        public string UserNameRegDisabled { get; set; }
        public string EmailRegInfo { get; set; }
        public string EmailOfRegCheck { get; set; }
    }

    public class SiteInfoInfo
    {
        public string SiteName { get; set; }
        public string SiteUrl { get; set; }
    }
}
