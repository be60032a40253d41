/*
 * Holds the fixed service name, the directory that Utils uses to locate the INI file, and the
 * single ConfigData instance that every other class reads its settings through.
 */
namespace IntegralAdjustPolicyService
{
    public class Configure
    {
        #region 服务名称
        public const string ServiceName = "IntegralAdjustPolicyService";
        #endregion


        #region 得到基础路径名
        /// <summary>
        /// 得到基础路径名
        /// </summary>
        public static string GetBaseDirectory()
        {
            return System.AppDomain.CurrentDomain.BaseDirectory;
        }
        #endregion

        #region 配置数据对象
        /// <summary>
        /// Created when the type initialises; ConfigData keeps no state of its own, so sharing one
        /// instance changes no values.
        /// </summary>
        public static ConfigData ConfigData = new ConfigData();
        #endregion
    }
}
