/*
 * Gives each ApiAction its own ApiData, which holds an ApiConfig built from the Config/pdo.config
 * path.
 */
using EvreTix.API;

namespace EvreTix.PdoApi
{
    /// <summary>
    /// 论坛整合开关，读自 Config/pdo.config
    /// </summary>
    public class ApiAction
    {
        public ApiAction()
        {
            // The config is created in the constructor, so data and data.config are non-null on a
            // new instance until a caller replaces them.
            data = new ApiData { config = new ApiConfig("~/Config/pdo.config") };
        }

        public ApiData data { get; set; }
    }

    public class ApiData
    {
        public ApiConfig config { get; set; }
    }
}
