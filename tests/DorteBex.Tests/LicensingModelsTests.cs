/*
 * Covers the model classes that parse licensing text fields: a semicolon-separated list of
 * name=date expirations, a Feature's computed expiry fields, and a bracketed list of JSON
 * messages. Several expectations are built from DateTime.Now, so these tests depend on the clock.
 */
using System;
using System.Globalization;
using Xunit;

namespace DorteBex.Tests
{
    public class LicensingModelsTests
    {
        [Fact]
        public void FeatureExpirationInfoReadsNormalAndFloatingExpirationsToTheEndOfTheDay()
        {
            // The f. prefix marks a floating feature, which is looked up without the prefix; dates
            // read as day/month/year with unpadded parts, and an entry that doesn't parse is
            // dropped rather than throwing.
            var info = new FeatureExpirationInfo("Feature1=31/12/2099;f.Floating1=1/2/2099;Broken=31-12-2099");

            Assert.Equal(new DateTime(2099, 12, 31, 23, 59, 59), info.GetFeatureExpirationDate("Feature1"));
            Assert.Equal(new DateTime(2099, 2, 1, 23, 59, 59), info.GetFloatingFeatureExpirationDate("Floating1"));
            // A floating entry is invisible to the normal lookup.
            Assert.Null(info.GetFeatureExpirationDate("Floating1"));
            Assert.Null(info.GetFeatureExpirationDate("Broken"));
        }

        [Fact]
        public void FeatureReadsExpiredOnceItsExpirationHasPassed()
        {
            var expired = new Feature { Name = "Feature1", Value = true, Expiration = DateTime.Now.AddDays(-1) };
            var current = new Feature { Name = "Feature2", Value = true, Expiration = DateTime.Now.AddDays(2) };

            Assert.Equal("Expired", expired.FormatedExpirationDate);
            // CalculatedValue goes false once expired, even though Value stays true.
            Assert.False(expired.CalculatedValue);
            // Two days ahead, less the time elapsed since construction, reads just under 48 hours,
            // so only the prefix is compared.
            Assert.StartsWith("1 days 23 hours", current.FormatedExpirationDate);
            Assert.True(current.CalculatedValue);
        }

        [Fact]
        public void MessagesInfoListsTheMessagesValidTodayFirst()
        {
            var today = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            // Objects are separated by semicolons, not commas; an entry whose To is today still
            // counts as valid, so To is inclusive.
            var info = new MessagesInfo("[{\"From\":\"01/01/2000\",\"To\":\"31/12/2000\",\"Msg\":\"past\"};"
                + "{\"From\":\"01/01/2000\",\"To\":\"" + today + "\",\"Msg\":\"today\"};"
                + "{\"From\":\"01/01/2099\",\"Msg\":\"future\"}]");

            Assert.Equal(new[] { "today", "past", "future" }, info.CurrentMessages.ConvertAll(x => x.Msg));
            Assert.Equal(new[] { true, false, false }, info.CurrentMessages.ConvertAll(x => x.Valid));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("no messages")]
        public void MessagesInfoIsEmptyWithoutAJsonList(string fieldValue)
        {
            // Both a null field and text with no JSON list yield an empty list rather than an
            // exception.
            Assert.Empty(new MessagesInfo(fieldValue).CurrentMessages);
        }
    }
}
