/*
 * Runs TrialManager.CheckAsync over HTTP against a local TrialService, which answers start_trial
 * with a first start in 1970 and answers anything else with 404. It also checks that each invalid
 * config throws before any request is sent.
 */
using TrialGuard;
using Xunit;

namespace customMenu.Tests
{
    /// <summary>お試し期間チェック（代役の試用サービスは常に期限切れを返す）</summary>
    public class TrialManagerTests
    {
        /// <summary>
        /// The trial lasts five days, and the local service never looks at the key.
        /// </summary>
        private static TrialConfig Config(string url)
        {
            return new TrialConfig
            {
                AppName = "customMenu",
                SupabaseUrl = url,
                SupabaseAnonKey = "test-anon-key",
                TrialDays = 5
            };
        }

        [Fact]
        public async Task CheckAsync_LongPastFirstStartIsExpired()
        {
            using var service = new TrialService();

            var result = await TrialManager.CheckAsync(Config(service.BaseUrl));

            // Decades have passed since the first start, which leaves remaining far below zero, so
            // the result is Expired with 0 days.
            Assert.Equal(TrialStatus.Expired, result.Status);
            Assert.Equal(0, result.RemainingDays);
        }

        [Fact]
        public async Task CheckAsync_ErrorStatusFromTheServiceIsError()
        {
            using var service = new TrialService();

            // The extra path sends the request to /not-served/rest/v1/rpc/start_trial, which gets
            // a 404, so EnsureSuccessStatusCode throws and the result is Error.
            var result = await TrialManager.CheckAsync(Config(service.BaseUrl + "/not-served"));

            Assert.Equal(TrialStatus.Error, result.Status);
        }

        /// <summary>
        /// Each row breaks one rule: a whitespace AppName, a URL without a scheme, an ftp URL, an
        /// empty key, or zero days.
        /// </summary>
        [Theory]
        [InlineData(" ", "http://127.0.0.1:1", "key", 5)]
        [InlineData("customMenu", "trial-service.example", "key", 5)]
        [InlineData("customMenu", "ftp://127.0.0.1/", "key", 5)]
        [InlineData("customMenu", "http://127.0.0.1:1", "", 5)]
        [InlineData("customMenu", "http://127.0.0.1:1", "key", 0)]
        public async Task CheckAsync_ConfigThatCannotBeMeantThrows(string appName, string url, string key, int days)
        {
            var config = new TrialConfig { AppName = appName, SupabaseUrl = url, SupabaseAnonKey = key, TrialDays = days };

            await Assert.ThrowsAsync<ArgumentException>(() => TrialManager.CheckAsync(config));
        }
    }
}
