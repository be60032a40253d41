/*
 * Exposes the service's settings as read-only properties that go back to the Config section of the
 * INI file through Utils.GetConfigString on every access. Because nothing is cached, an edit to
 * the file is picked up at the next read without a restart, which the scheduler loop relies on.
 * Numeric entries that are missing or not integers read as 0. Empty installer names fall back to
 * the constant Configure.ServiceName.
 */
namespace IntegralAdjustPolicyService
{
    public class ConfigData
    {
        #region 执行时间 - 时
        /// <summary>
        /// 执行时间 - 时
        /// </summary>
        public int Hour
        {
            get
            {
                int hour = 0;

                // TryParse leaves hour at 0 on failure, so a missing or malformed entry schedules
                // the run in hour 0, at whatever Minute says.
                int.TryParse(Utils.GetConfigString("Hour"), out hour);

                return hour;
            }
        }
        #endregion

        #region 执行时间 - 分
        /// <summary>
        /// 执行时间 - 分
        /// </summary>
        public int Minute
        {
            get
            {
                int min = 0;

                int.TryParse(Utils.GetConfigString("Minute"), out min);

                return min;
            }
        }
        #endregion

        #region 数据库连接字符串
        /// <summary>
        /// 数据库连接字符串
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return Utils.GetConfigString("ConnectionString");
            }
        }
        #endregion

        #region 日志文件目录
        /// <summary>
        /// 日志文件目录
        /// </summary>
        public string LogDir
        {
            get
            {
                return Utils.GetConfigString("LogDir");
            }
        }
        #endregion


        #region 安装服务显示名称
        /// <summary>
        /// 安装服务显示名称
        /// </summary>
        public string InstallServiceDisplayName
        {
            get
            {
                string str = Utils.GetConfigString("InstallServiceDisplayName");

                // A missing key comes back as an empty string, so by default the installer and the
                // running service both use the same constant name.
                if (string.IsNullOrEmpty(str)) return Configure.ServiceName;

                return str;
            }
        }
        #endregion

        #region 安装服务名称
        /// <summary>
        /// 安装服务名称
        /// </summary>
        public string InstallServiceName
        {
            get
            {
                string str = Utils.GetConfigString("InstallServiceName");

                if (string.IsNullOrEmpty(str)) return Configure.ServiceName;

                return str;
            }
        }
        #endregion

        
    }
}
