/*
 * Converts database values and plain objects to CLR types without null checks at the call site.
 * The value converters map null and DBNull to a default such as false, empty, 0, Guid.Empty,
 * DateTime.MinValue or default(T). The numeric, bool and date converters also turn parse failures
 * into that default. ConvertToGuid and ConvertToEnum still throw on malformed text. Two further
 * methods map CLR types to DbType values and to SQL column type names.
 */
using System;
using System.Data;

namespace Torvoza.Core
{
    public class ConvertService
    {
        #region ConvertDbType(Type type) .NET Type 转换成 Dbtype
        /// <summary>
        /// .NET Type 转换成 Dbtype
        /// </summary>
        public static DbType ConvertDbType(Type type)
        {
            // Matching uses the lower-cased full name, so nullable types such as int?, and every
            // type without a case, throw.
            switch (type.FullName.ToLower())
            {
                case "system.int16": return DbType.Int16;
                case "system.int64": return DbType.Int64;
                case "system.boolean": return DbType.Boolean;
                case "system.datetime": return DbType.DateTime;
                case "system.decimal": return DbType.Decimal;
                case "system.double": return DbType.Double;
                case "system.int32": return DbType.Int32;
                case "system.single": return DbType.Single;
                case "system.byte": return DbType.Byte;
                case "system.guid": return DbType.Guid;
                case "system.byte[]": return DbType.Binary;
                case "system.string": return DbType.String;
                case "system.object": return DbType.Object;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        #endregion

        #region ConvertToSqlType(Type type) 转换成对应的SQL类型
        /// <summary>
        /// 转换成对应的SQL类型
        /// </summary>
        public static string ConvertToSqlType(Type type)
        {
            // Unlisted types, including string, Guid and Int16, fall back to NVARCHAR(1000);
            // decimals get four decimal places.
            switch (type.FullName.ToLower())
            {
                case "system.int32":
                    return "INT";
                case "system.int64":
                    return "BIGINT";
                case "system.boolean":
                    return "BIT";
                case "system.datetime":
                    return "DATETIME";
                case "system.decimal":
                    return "DECIMAL(18, 4)";
                case "system.double": 
                    return "FLOAT";
                case "system.byte[]":
                    return "Image";
                default:
                    return "NVARCHAR(1000)";
            }
        }
        #endregion

        #region ConvertToBool(object obj) 转换成 bool
        /// <summary>
        /// 转换成bool
        /// </summary>
        public static bool ConvertToBool(object obj)
        {
            // DBNull.Value is a singleton, so reference comparison is enough here.
            if (obj == DBNull.Value || obj == null)
                return false;

            string str = obj.ToString().Trim();

            // "1" after trimming counts as true. Anything else, including "0", is true only when
            // bool.TryParse accepts it as true, as with "True" from a boxed bool.
            if (str == "1")
                return true;

            bool result = false;

            bool.TryParse(obj.ToString(), out result);

            return result;
        }
        #endregion

        #region ConvertToGuid(object obj) 转换成 Guid
        /// <summary>
        /// 转换成 Guid
        /// </summary>
        public static Guid ConvertToGuid(object obj)
        {
            string strGuid = string.Empty;

            if (obj == DBNull.Value || obj == null) return Guid.Empty;

            if (!string.IsNullOrEmpty(obj.ToString())) strGuid = obj.ToString();

            // Any text except an empty string must be a valid Guid format, or the constructor
            // throws.
            return strGuid.Length == 0 ? Guid.Empty : new Guid(strGuid);
        }
        #endregion

        #region ConvertToString(object obj) 转换成 string
        /// <summary>
        /// 转换成 string
        /// </summary>
        public static string ConvertToString(object obj)
        {
            if (obj == DBNull.Value || obj == null)
                return string.Empty;

            return obj.ToString();
        }
        #endregion

        #region ConvertToInt(object obj) 转换成 int
        /// <summary>
        /// 转换成 int
        /// </summary>
        public static int ConvertToInt(object obj)
        {
            try
            {
                if (obj == null || obj == DBNull.Value || obj.ToString().Trim() == "") return 0;

                // Fractional numbers round to the nearest even integer, so 2.5 gives 2. Text must
                // be integer text, and format or overflow errors fall to the catch and give 0.
                return Convert.ToInt32(obj);
            }
            catch
            {
                return 0;
            }
        }

        #endregion

        #region ConvertToInt(object obj, int start, int count) 截断并转换成int
        /// <summary>
        /// 截断并转换成int 
        /// </summary>
        public static int ConvertToInt(object obj, int start, int count)
        {
            if (obj == DBNull.Value || obj == null) return 0;

            string str = obj.ToString();

            // When start is past the end of the string, the whole string is parsed; a count that
            // runs past the end gives 0.
            if (str.Length >= start && start >= 0)
            {
                // For example, ("V120000042", 4, 6) keeps "000042" and parses to 42, count -1
                // keeps the rest after start, and a negative start parses the whole string.
                if (count > -1) str = start + count <= str.Length ? str.Substring(start, count) : "";
                else str = str.Substring(start);
            }

            int result = 0;

            int.TryParse(str, out result);

            return result;
        }
        #endregion

        public static T ConvertToEnum<T>(object obj)
        {
            if (obj == DBNull.Value || obj == null) return default(T);

            // Accepts member names or numeric text; an unknown name, or a T that is not an enum,
            // throws.
            return (T)Enum.Parse(typeof(T), obj.ToString());
        }

        #region ConvertToDateTime(object obj) 转换成DateTime
        /// <summary>
        /// 转换成DateTime
        /// </summary>
        public static DateTime ConvertToDateTime(object obj)
        {
            DateTime result = DateTime.MinValue;

            if (obj == DBNull.Value || obj == null) return result;

            // Parsing goes through the string form in the current culture, so a boxed DateTime
            // loses fractions of a second, and unparsable text gives MinValue.
            DateTime.TryParse(obj.ToString(), out result);

            return result;
        }
        #endregion

        /// <summary>
        /// 分析时间如08:30->时,分
        /// </summary>
        public static void ParseTime(string time, out int hour, out int minute)
        {
            // "08:30" gives 8 and 30 and "8" gives 8 and 0; non-numeric parts stay 0 because
            // TryParse writes 0 on failure, and a null time throws.
            string[] array = time.Split(':');

            hour = 0;
            minute = 0;

            if (array.Length >= 1) int.TryParse(array[0], out hour);

            if (array.Length >= 2) int.TryParse(array[1], out minute);
        }

        #region ConvertToDecimal 转换成 decimal
        /// <summary>
        /// 转换成 decimal
        /// </summary>
        public static decimal ConvertToDecimal(object obj)
        {
            try
            {
                if (obj == null || obj == DBNull.Value || obj.ToString().Trim() == "") return 0;

                // Strings are parsed with the current culture; format or overflow errors give 0.
                return Convert.ToDecimal(obj);
            }
            catch
            {
                return 0;
            }
        }
        #endregion

        #region ConvertToDecimal(object obj, int start, int count) 截断并转换成 decimal
        /// <summary>
        /// 截断并转换成 decimal
        /// </summary>
        public static decimal ConvertToDecimal(object obj, int start, int count)
        {
            if (obj == DBNull.Value || obj == null) return 0;

            string str = obj.ToString();

            // Slices the text the same way as the int overload, then parses it with
            // decimal.TryParse, giving 0 when that fails.
            if (str.Length >= start && start >= 0)
            {
                if (count > -1) str = start + count <= str.Length ? str.Substring(start, count) : "";
                else str = str.Substring(start);
            }

            decimal result = 0.0M;

            decimal.TryParse(str, out result);

            return result;
        }
        #endregion
    }
}
