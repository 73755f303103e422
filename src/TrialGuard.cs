/*
 * Decides whether a trial is still running by asking a Supabase RPC for the first-start time of
 * this app on this machine. CheckAsync first validates the TrialConfig and throws on bad values.
 * It then posts the app name and a hash of the machine name, and turns the whole days elapsed
 * since the returned time into a TrialResult. Every call shares one static HttpClient.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TrialGuard
{
    /// <summary>お試し期間チェックの設定</summary>
    public class TrialConfig
    {
        public string AppName { get; set; } = "";
        public string SupabaseUrl { get; set; } = "";
        public string SupabaseAnonKey { get; set; } = "";
        /// <summary>
        /// CheckAsync rejects values below 1.
        /// </summary>
        public int TrialDays { get; set; }
    }

    /// <summary>お試し期間の状態</summary>
    public enum TrialStatus
    {
        Active,
        Expired,
        Error
    }

    /// <summary>お試し期間チェックの結果</summary>
    public class TrialResult
    {
        public TrialStatus Status { get; init; }
        public int RemainingDays { get; init; }
    }

    /// <summary>
    /// 試用サービスに初回起動日時を問い合わせ、お試し期間を判定する。
    /// </summary>
    public static class TrialManager
    {
        /// <summary>
        /// A service that stalls past 15 seconds makes the request throw, and CheckAsync turns that
        /// into Error.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// A config that can't be meant throws ArgumentException. Any failure to get the first
        /// start from the service gives Error, and no other exception leaves this method.
        /// </summary>
        public static async Task<TrialResult> CheckAsync(TrialConfig config)
        {
            // Validation runs before the try block, so these ArgumentExceptions reach the caller
            // instead of becoming Error.
            if (string.IsNullOrWhiteSpace(config.AppName))
                throw new ArgumentException("AppName が空です。", nameof(config.AppName));
            // A bare host such as trial-service.example is not an absolute URI and fails here, as
            // does any scheme other than http or https.
            if (!Uri.TryCreate(config.SupabaseUrl, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new ArgumentException("SupabaseUrl が http(s) の絶対 URL ではありません。", nameof(config.SupabaseUrl));
            if (string.IsNullOrWhiteSpace(config.SupabaseAnonKey))
                throw new ArgumentException("SupabaseAnonKey が空です。", nameof(config.SupabaseAnonKey));
            if (config.TrialDays < 1)
                throw new ArgumentException("TrialDays は 1 以上にしてください。", nameof(config.TrialDays));

            DateTimeOffset firstStart;
            try
            {
                // The service records the first start at the first call and answers it as a JSON
                // string holding an ISO 8601 UTC time.
                using var request = new HttpRequestMessage(
                    HttpMethod.Post, config.SupabaseUrl.TrimEnd('/') + "/rest/v1/rpc/start_trial");
                request.Headers.Add("apikey", config.SupabaseAnonKey);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.SupabaseAnonKey);
                request.Content = JsonContent.Create(new Dictionary<string, string>
                {
                    ["p_app_name"] = config.AppName,
                    ["p_machine_id"] = GetMachineId()
                });
                using var response = await Http.SendAsync(request);
                // Any non-success status throws here and lands in the catch below.
                response.EnsureSuccessStatusCode();
                firstStart = JsonSerializer.Deserialize<DateTimeOffset>(await response.Content.ReadAsStringAsync());
            }
            catch (Exception)
            {
                // 接続不可・タイムアウト・エラー応答・不正な応答はすべて Error
                return new TrialResult { Status = TrialStatus.Error };
            }

            // TimeSpan.Days truncates, so partial days don't count: with TrialDays 5, 2 days 23
            // hours elapsed gives 3, and 5 days 1 hour gives 0. A first start later than the local
            // clock makes the elapsed time negative and can make remaining larger than TrialDays.
            int remaining = config.TrialDays - (DateTimeOffset.UtcNow - firstStart).Days;
            // Zero or less counts as Expired, with RemainingDays clamped to 0.
            return remaining > 0
                ? new TrialResult { Status = TrialStatus.Active, RemainingDays = remaining }
                : new TrialResult { Status = TrialStatus.Expired, RemainingDays = 0 };
        }

        /// <summary>この端末の固定 ID（マシン名の SHA-256）</summary>
        private static string GetMachineId()
        {
            // The same machine name always gives the same 64-character lowercase hex ID, so
            // renaming the machine changes the ID.
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
        }
    }
}
