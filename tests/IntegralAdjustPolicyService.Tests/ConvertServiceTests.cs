/*
 * Checks ConvertService's conversion rules in one fact. It covers the DbType and SQL type chosen
 * for each .NET type, and the empty value each ConvertTo method returns for null, DBNull, blank or
 * unparsable input. It also covers which spellings count as true, the overloads that parse part of
 * a string, and ParseTime falling back to zero.
 */
using System;
using System.Data;
using Torvoza.Core;
using Xunit;

namespace IntegralAdjustPolicyService.Tests
{
    public class ConvertServiceTests
    {
        [Fact]
        public void ConversionRules()
        {
            Assert.Equal(DbType.Int64, ConvertService.ConvertDbType(typeof(long)));
            Assert.Equal(DbType.DateTime, ConvertService.ConvertDbType(typeof(DateTime)));
            Assert.Equal(DbType.String, ConvertService.ConvertDbType(typeof(string)));
            // A type with no DbType mapping is expected to throw rather than get a default.
            Assert.Throws<ArgumentOutOfRangeException>(() => ConvertService.ConvertDbType(typeof(Uri)));
            Assert.Equal("BIGINT", ConvertService.ConvertToSqlType(typeof(long)));
            Assert.Equal("DECIMAL(18, 4)", ConvertService.ConvertToSqlType(typeof(decimal)));
            Assert.Equal("NVARCHAR(1000)", ConvertService.ConvertToSqlType(typeof(Guid)));

            // Null, DBNull, blank and unconvertible values read as the type's empty value.
            Assert.Equal(string.Empty, ConvertService.ConvertToString(DBNull.Value));
            Assert.Equal(0, ConvertService.ConvertToInt(DBNull.Value));
            Assert.Equal(0, ConvertService.ConvertToInt("abc"));
            // Surrounding spaces are expected to be ignored, so " 12 " gives 12 instead of the 0
            // that "abc" gives.
            Assert.Equal(12, ConvertService.ConvertToInt(" 12 "));
            Assert.Equal(0M, ConvertService.ConvertToDecimal(null));
            Assert.Equal(1.5M, ConvertService.ConvertToDecimal("1.5"));
            Assert.Equal(DateTime.MinValue, ConvertService.ConvertToDateTime("no date"));
            Assert.Equal(new DateTime(2024, 1, 31), ConvertService.ConvertToDateTime(new DateTime(2024, 1, 31)));
            Assert.Equal(Guid.Empty, ConvertService.ConvertToGuid(DBNull.Value));
            Assert.Equal(DayOfWeek.Monday, ConvertService.ConvertToEnum<DayOfWeek>("Monday"));
            Assert.Equal(default(DayOfWeek), ConvertService.ConvertToEnum<DayOfWeek>(null));

            // "1" and "true" are true, anything else false.
            Assert.True(ConvertService.ConvertToBool(1));
            Assert.True(ConvertService.ConvertToBool("True"));
            Assert.False(ConvertService.ConvertToBool("yes"));
            Assert.False(ConvertService.ConvertToBool(DBNull.Value));

            // The substring forms read the voucher counter after "V" and the zone.
            Assert.Equal(41, ConvertService.ConvertToInt("V120000041", 4, -1));
            Assert.Equal(12, ConvertService.ConvertToInt("V120000041", 1, 2));
            // From index 2 the rest is "2.5".
            Assert.Equal(2.5M, ConvertService.ConvertToDecimal("ab2.5", 2, -1));

            int hour, minute;
            ConvertService.ParseTime("08:30", out hour, out minute);
            Assert.Equal(8, hour);
            Assert.Equal(30, minute);
            // An unparsable time leaves both outputs at 0, checked here as their sum.
            ConvertService.ParseTime("x", out hour, out minute);
            Assert.Equal(0, hour + minute);
        }
    }
}
