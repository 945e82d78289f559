/*
 * Sends sign-in, trial and heartbeat requests as JSON POSTs to a server whose address comes from
 * an environment setting or a default, and turns each answer into an AuthAttempt. All three go
 * through SendAsync, which adds a bearer token when one is given and reports connection failures
 * and timeouts as network issues. An answer counts as success only with a success status, a
 * licence, and a token from either the answer or the request. Each success is written to the
 * session file under local application data, which TryRestoreAsync reads back and confirms with a
 * heartbeat; ClearSession deletes it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ElveLix.Services
{
    // 주문비서 로그인·7일 체험·이용 권한 확인을 서버에 요청하고, 확인된 세션을 이 PC에 보관합니다.
    public sealed class AuthService
    {
        /// <summary>
        /// One client is shared by every instance; a request that runs past 15 seconds ends as a
        /// TaskCanceledException, which SendAsync catches.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Web defaults give camelCase names and case-insensitive matching, so a JSON "token" fills
        /// Token.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private readonly Uri _serverAddress;
        private readonly string _sessionFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OB AutoSend", "auth.json");

        public AuthService()
        {
            // The setting ELVELIX_AUTH_URL points the program at another server.
            string address = Environment.GetEnvironmentVariable("ELVELIX_AUTH_URL") is { Length: > 0 } setting
                ? setting
                : "https://service.example/api/";
            // The trailing slash matters when paths are resolved relative to this base: with a
            // base ending in "/api", "auth/login" replaces "api", while "/api/" keeps it and gives
            // "/api/auth/login".
            _serverAddress = new Uri(address.EndsWith('/') ? address : address + "/");
        }

        public Task<AuthAttempt> LoginAsync(string loginId, string password, string machineName) =>
            SendAsync("auth/login", new { loginId, password, machineName }, null);

        public Task<AuthAttempt> StartTrialAsync(string machineName) =>
            SendAsync("auth/trial", new { machineName }, null);

        /// <summary>
        /// The heartbeat always reports this PC's own name together with the stored session's
        /// token.
        /// </summary>
        public Task<AuthAttempt> HeartbeatAsync(AuthSession session, bool sending) =>
            SendAsync("auth/heartbeat", new { machineName = Environment.MachineName, sending }, session.Token);

        /// <summary>
        /// With no stored session the answer has no message, so the caller keeps nothing to clear;
        /// a stored session is only trusted again after the server confirms its token.
        /// </summary>
        public async Task<AuthAttempt> TryRestoreAsync()
        {
            // A file that holds JSON null also gives null here, while a file that fails to parse
            // throws out of this method.
            AuthSession? stored = File.Exists(_sessionFile)
                ? JsonSerializer.Deserialize<AuthSession>(File.ReadAllText(_sessionFile, Encoding.UTF8), JsonOptions)
                : null;
            if (stored is null)
                return new AuthAttempt(false, null, null, false);

            // On success SendAsync rewrites the file with the confirmed session and a new
            // LastVerifiedAt.
            return await HeartbeatAsync(stored, false);
        }

        public void ClearSession()
        {
            if (File.Exists(_sessionFile))
                File.Delete(_sessionFile);
        }

        private async Task<AuthAttempt> SendAsync(string path, object body, string? token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_serverAddress, path))
            {
                Content = JsonContent.Create(body, options: JsonOptions)
            };
            if (token is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            bool accepted;
            string text;
            try
            {
                using HttpResponseMessage response = await Http.SendAsync(request);
                accepted = response.IsSuccessStatusCode;
                text = await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return new AuthAttempt(false, null, "주문비서 서버에 연결하지 못했습니다. 인터넷 연결을 확인하세요.", true);
            }

            ServerAnswer? answer = null;
            try
            {
                // An empty or non-JSON body leaves answer null, so the generic message below is
                // used.
                answer = JsonSerializer.Deserialize<ServerAnswer>(text, JsonOptions);
            }
            catch (JsonException)
            {
            }

            // A refusal, or an answer that carries no licence or token, grants nothing.
            if (!accepted || answer?.License is null || string.IsNullOrWhiteSpace(answer.Token ?? token))
                return new AuthAttempt(false, null, answer?.Message ?? "이용 권한을 확인하지 못했습니다.", false);

            // The token from the answer wins; otherwise the request's token is kept, and the check
            // above guarantees that one of them is present.
            var session = new AuthSession
            {
                Token = answer.Token ?? token!,
                License = answer.License,
                User = answer.User,
                LastVerifiedAt = DateTimeOffset.Now
            };
            // The folder is created on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_sessionFile)!);
            // Written as UTF-8 without a byte order mark, replacing any earlier session.
            File.WriteAllText(_sessionFile, JsonSerializer.Serialize(session, JsonOptions), new UTF8Encoding(false));
            return new AuthAttempt(true, session, answer.Message, false);
        }

        private sealed class ServerAnswer
        {
            public string? Token { get; set; }
            public AuthUser? User { get; set; }
            public AuthLicense? License { get; set; }
            public string? Message { get; set; }
        }
    }

    /// <summary>
    /// IsNetworkIssue is true only when the request could not reach the server or timed out.
    /// </summary>
    public sealed record AuthAttempt(bool Success, AuthSession? Session, string? Message, bool IsNetworkIssue);

    public sealed class AuthSession
    {
        public string Token { get; set; } = "";
        public AuthLicense License { get; set; } = new();
        public AuthUser? User { get; set; }
        public DateTimeOffset LastVerifiedAt { get; set; }
    }

    public sealed class AuthLicense
    {
        public string Status { get; set; } = "";
        public string Plan { get; set; } = "";
        /// <summary>
        /// These stay null when the server's licence leaves them out.
        /// </summary>
        public bool? CanAutoSend { get; set; }
        public bool? CanCreateSchedule { get; set; }
        public DateTimeOffset? TrialEndsAt { get; set; }
    }

    public sealed class AuthUser
    {
        public string Name { get; set; } = "";
        public string? CompanyName { get; set; }
    }
}
