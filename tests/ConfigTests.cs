/*
 * Tests how SCOMConnector.Config validates and derives settings from a ScomConnectorConfig built
 * by Support.NewConfig. The tests change that object after creating it, and Config.Default and new
 * Config instances then read the changed values.
 */
using ConnectorUtil;
using System;
using Xunit;

namespace Tests
{
    public class ConfigTests
    {
        [Fact]
        public void ValidationReportsEveryBadBoundInOneError()
        {
            ScomConnectorConfig config = Support.NewConfig();
            config.LowerTimeoutBound = 0;
            config.UpperTimeoutBound = 0;

            // Both bounds at 0 break three rules at once. All three messages must appear in one
            // error, joined by commas, not just the first.
            Exception error = Assert.ThrowsAny<Exception>(() => SCOMConnector.Config.Default.ValidateConfigData());
            Assert.Contains("LowerTimeoutBound should be greater than 0, UpperTimeoutBound should be greater than 0, "
                + "UpperTimeoutBound should be greater than LowerTimeoutBound", error.Message);
        }

        [Fact]
        public void TimeoutsRunFromTheLowerToTheUpperBound()
        {
            ScomConnectorConfig config = Support.NewConfig();
            // With the default bounds the five timeouts double from 2 to 32. A lower bound of 1
            // still ends at the upper bound 32. A single retry attempt leaves only the lower
            // bound.
            Assert.Equal(new[] { 2, 4, 8, 16, 32 }, new SCOMConnector.Config().Timeouts);
            config.LowerTimeoutBound = 1;
            Assert.Equal(new[] { 1, 2, 6, 13, 32 }, new SCOMConnector.Config().Timeouts);
            config.MaxPollRetryAttempt = 1;
            Assert.Equal(new[] { 1 }, new SCOMConnector.Config().Timeouts);
        }

        [Fact]
        public void ValidationBuildsValrolorUrlsAndDecryptsProxyPasswords()
        {
            ScomConnectorConfig config = Support.NewConfig();
            // printf '%s' proxy-secret | openssl enc -aes-256-cbc -K <key> -iv <iv> -base64 -A
            ValrolorServerDetail proxied = new ValrolorServerDetail
            {
                ValrolorIp = "valrolor", ValrolorPort = "8443", IsSslEnabled = true, IsProxyRequired = true, ProxyPassword = "qQqLcATUgimIF7JxUbnS+L=="
            };
            config.ValrolorServers.Add(proxied);

            // Validation builds Url with https because SSL is on, and replaces the encrypted
            // ProxyPassword with its decrypted text.
            SCOMConnector.Config.Default.ValidateConfigData();
            Assert.Equal("https://valrolor:8443", proxied.Url);
            Assert.Equal("proxy-secret", proxied.ProxyPassword);
        }
    }
}
