/*
 * Each test calls one static AppUtils helper directly with fixed inputs and compares the result.
 * The helpers cover countdown text, license-status checks, enum descriptions, XML building,
 * NUL-terminated byte strings, offset arithmetic and Unix time. No state is shared between tests,
 * so they can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xunit;
using static DorteBex.Ralvevex;

namespace DorteBex.Tests
{
    public class AppUtilsTests
    {
        /// <summary>
        /// 90061 seconds is 86400 + 3600 + 60 + 1, so each unit reads 1; zero still prints every
        /// unit, and any negative count reads "Expired" instead.
        /// </summary>
        [Theory]
        [InlineData(90061, "1 days 1 hours 1 minutes 1 seconds")]
        [InlineData(0, "0 days 0 hours 0 minutes 0 seconds")]
        [InlineData(-1, "Expired")]
        public void ExpiresInCountsDownTheSeconds(double seconds, string expected)
        {
            Assert.Equal(expected, AppUtils.ExpiresIn(seconds));
        }

        /// <summary>
        /// Ten statuses must count as acquired and six must not; an enum member missing from both
        /// lists goes untested until a row is added.
        /// </summary>
        [Theory]
        [InlineData(LicenseStatus.PROD_AUTHORIZED, true)]
        [InlineData(LicenseStatus.PROD_CONCURRENT, true)]
        [InlineData(LicenseStatus.PROD_NETWORK, true)]
        [InlineData(LicenseStatus.PROD_NETWORK_LTCO, true)]
        [InlineData(LicenseStatus.PROD_ABL, true)]
        [InlineData(LicenseStatus.PROD_ABL_CONCURRENT, true)]
        [InlineData(LicenseStatus.PROD_LTCO_AUTHORIZED, true)]
        [InlineData(LicenseStatus.PROD_LTCO_CONCURRENT, true)]
        [InlineData(LicenseStatus.PROD_LTCO_ACCOUNT, true)]
        [InlineData(LicenseStatus.PROD_LTCO_ACCOUNT_CONCURRENT, true)]
        [InlineData(LicenseStatus.PROD_INTRIAL, false)]
        [InlineData(LicenseStatus.PROD_UNDETERMINED, false)]
        [InlineData(LicenseStatus.PROD_LCINACTIVE, false)]
        [InlineData(LicenseStatus.PROD_INVALIDTRIAL, false)]
        [InlineData(LicenseStatus.PROD_LICENSE_DOESNT_VERIFY, false)]
        [InlineData(LicenseStatus.PROD_MAINT_EXPIRED, false)]
        public void LicenseAcquiredAcceptsOnlyActivatedStatuses(LicenseStatus status, bool acquired)
        {
            Assert.Equal(acquired, AppUtils.LicenseAcquired(status));
        }

        [Fact]
        public void GetEnumDescriptionGivesTheDescriptionElseTheName()
        {
            Assert.Equal("LicenseCode is inactive", AppUtils.GetEnumDescription(LicenseStatus.PROD_LCINACTIVE));
            // RV_OK carries no description, so the helper falls back to the member name.
            Assert.Equal("RV_OK", AppUtils.GetEnumDescription(RetVal.RV_OK));
        }

        [Fact]
        public void ConstructXMLVariableTagWrapsTheParametersInDataAndTheTag()
        {
            // The C# literal holds a single backslash; the ampersand is there to prove the value
            // is XML-escaped.
            var parameters = new Dictionary<string, string> { { "WorkDir", "C:\\a&b" }, { "LogLevel", "4" } };

            // Elements follow the dictionary's insertion order, inside the given tag, all wrapped
            // in a data element.
            Assert.Equal("<data><SHAFERXMLParams><WorkDir>C:\\a&amp;b</WorkDir><LogLevel>4</LogLevel></SHAFERXMLParams></data>",
                AppUtils.ConstructXMLVariableTag(parameters, "SHAFERXMLParams"));
        }

        [Fact]
        public void StringToBytesGivesTheNulTerminatedUtf8TheLibrariesRead()
        {
            // ë takes two UTF-8 bytes, so the expected array is five bytes long counting the
            // trailing zero; null yields just the terminator.
            Assert.Equal(Encoding.UTF8.GetBytes("Zoë\0"), AppUtils.StringToBytes("Zoë"));
            Assert.Equal(new byte[] { 0 }, AppUtils.StringToBytes(null));
        }

        [Fact]
        public void CalculateSecurityOffSetAddsXToTheRandomTimesYModuloZ()
        {
            // Here 7 is the random value and 10 is X: 7 * 3 = 21, 21 mod 5 = 1, plus 10 gives 11,
            // whereas (10 + 21) mod 5 would give 1.
            Assert.Equal(11u, AppUtils.CalculateSecurityOffSet(7, 10, 3, 5));
        }

        [Fact]
        public void ToUnixTimeCountsSecondsSince1970()
        {
            // The DateTime has no DateTimeKind, so the exact match expects no time-zone shift in
            // the conversion.
            Assert.Equal(1000000000L, AppUtils.ToUnixTime(new DateTime(2001, 9, 9, 1, 46, 40)));
        }
    }
}
