/*
 * Tests the static code-to-text lookups of Ralvevex and the instance calls that go into the
 * licensing layer: a refused license code, an activation certificate request, an LTCO remote call
 * and a Passive certificate import. Errors come back as negative ints and success as RV_OK cast to
 * int. GetErrorMessage fills its text through a ref parameter. Each test builds its own instance.
 */
using Xunit;
using static DorteBex.Ralvevex;

namespace DorteBex.Tests
{
    // Through the program's Ralvevex and Passive classes to the stand-ins built beside this assembly
    public class RalvevexTests
    {
        [Theory]
        [InlineData(3u, "Permanent (node-locked)")]
        [InlineData(11u, "Account based")]
        [InlineData(99u, "")]
        public void GetLicenseTypeGivesTheTextOfItsCode(uint code, string expected)
        {
            // An unknown code such as 99 yields an empty string, not an exception.
            Assert.Equal(expected, Ralvevex.GetLicenseType(code));
        }

        [Fact]
        public void OnlySubscriptionLicenseTypesNameSubscription()
        {
            var subscriptions = new uint[] { 5, 6, 8, 12, 14 };
            // Every code from 0 to 18 is checked, so the word Subscription must appear for exactly
            // codes 5, 6, 8, 12 and 14, matched case-sensitively.
            for (uint code = 0; code <= 18; code++)
            {
                Assert.Equal(System.Array.IndexOf(subscriptions, code) >= 0, Ralvevex.GetLicenseType(code).Contains("Subscription"));
            }
        }

        [Theory]
        [InlineData(1u, "Online")]
        [InlineData(2u, "Offline")]
        [InlineData(3u, "Daemon")]
        [InlineData(99u, "")]
        public void GetActivationTypeGivesTheTextOfItsCode(uint code, string expected)
        {
            // As with license types, an unknown activation code gives an empty string.
            Assert.Equal(expected, Ralvevex.GetActivationType(code));
        }

        [Fact]
        public void ALicenseCodeIsRefusedAndLeavesTheLicenseNotAcquired()
        {
            var ralvevex = new Ralvevex();
            int licenseStatus = 0;
            string message = null;

            var ralvevexError = ralvevex.GetLicense("ABCD-1234", null);
            Ralvevex.GetErrorMessage(ralvevexError, ref message);

            Assert.True(ralvevexError < 0);
            Assert.False(string.IsNullOrEmpty(message));
            // The status query must still succeed after the refusal and report a nonzero status
            // that LicenseAcquired rejects.
            Assert.Equal((int)RetVal.RV_OK, ralvevex.GetLicenseStatus(ref licenseStatus));
            Assert.NotEqual(0, licenseStatus);
            Assert.False(AppUtils.LicenseAcquired((LicenseStatus)licenseStatus));
        }

        [Fact]
        public void GetActivationCertCarriesTheLicenseCodeAndTheRegistrationData()
        {
            string certificate = null;
            var regData = "<clientinfo><firstname>Ann</firstname></clientinfo>";

            var ralvevexError = new Ralvevex().GetActivationCert("ABCD-1234", ref certificate, regData);

            Assert.Equal((int)RetVal.RV_OK, ralvevexError);
            // The certificate comes back through the ref parameter and must hold the registration
            // XML verbatim, unescaped.
            Assert.Contains("ABCD-1234", certificate);
            Assert.Contains(regData, certificate);
        }

        [Fact]
        public void LtcoIsRefused()
        {
            string[] returnData = { string.Empty };

            // Parameter names and values are parallel arrays, and returnData starts as a single
            // empty string passed by ref.
            Assert.True(new Ralvevex().NSLRemoteCallV("LTCO", new[] { "rpcLTCOEndDate" }, new[] { "1000000000" }, ref returnData) < 0);
        }

        [Fact]
        public void APassiveActivationCertificateIsRefused()
        {
            // An empty first argument is passed, and any certificate import is expected to fail
            // with a negative result.
            Assert.True(new Passive().ImportActivationCert("", "certificate") < 0);
        }
    }
}
