/*
 * Reads settings from an INI file named after the service in the program's base directory through
 * the Win32 GetPrivateProfileString, and appends timestamped lines to log files. GetConfigString
 * fixes the section to Config and the buffer to 500 characters, so longer values come back cut
 * short.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace IntegralAdjustPolicyService
{
    public class Utils
    {
        #region GetPrivateProfileString() 读取INI文件
        /// <summary>
        /// 读取INI文件
        /// </summary>
        [DllImport("kernel32")]
        public static extern int GetPrivateProfileString(
                string section,
                string key,
                string def,
                StringBuilder retVal,
                int size,
                string filePath
                );

        /// <summary>
        /// 得到相应字符串
        /// </summary>
        public static string GetProfileString(string section, string key, int size)
        {
            // The builder's capacity is also passed to the API as the buffer size; a missing key
            // or file yields the empty default.
            StringBuilder builder = new StringBuilder(size);

            GetPrivateProfileString(
                section,
                key,
                "",
                builder, size,
                string.Format("{0}\\{1}.ini", Configure.GetBaseDirectory(), Configure.ServiceName)
                );

            return builder.ToString();
        }

        /// <summary>
        /// 得到所配置的字符串
        /// </summary>
        public static string GetConfigString(string key)
        {
            // Every ConfigData property goes through here and rereads the file each time.
            return GetProfileString("Config", key, 500);
        }
        #endregion


        #region WriteLog() 写入日志
        /// <summary>
        /// 写入日志
        /// </summary>
        public static void WriteLog(string file, string content)
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine(string.Format("{0}:{1}", DateTime.Now, content));
            // AppendAllText creates the file when it is missing but not its directory, and the
            // timestamp uses the current culture's format.
            System.IO.File.AppendAllText(file, builder.ToString());
        }
        #endregion
    }
}
