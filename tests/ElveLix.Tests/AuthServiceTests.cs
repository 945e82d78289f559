/*
 * Runs AuthService against a local HTTP server started as a child process from auth-server.dll
 * beside the tests; the server answers every request with 403 and a JSON message. The fixture is
 * shared by the class's tests. Each test sets ELVELIX_AUTH_URL before constructing the service,
 * because the address is read only in the constructor. Covers refusals, an unreachable server, and
 * session restore, including the session file the service keeps under local application data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ElveLix.Services;
using Xunit;

namespace ElveLix.Tests
{
    // Starts the stand-in licence server (stubs/AuthServer) on a free loopback port.
    public sealed class AuthServerFixture : IDisposable
    {
        private readonly Process _server;

        public AuthServerFixture()
        {
            Address = $"http://127.0.0.1:{FreePort()}/api/";
            _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "auth-server.dll")}\" {Address}")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            })!;
            // The first line is written once the listener is up.
            _server.StandardOutput.ReadLine();
        }

        public string Address { get; }

        public void Dispose()
        {
            _server.Kill();
            _server.Dispose();
        }

        /// <summary>
        /// Port 0 lets the system pick an unused port; the listener is stopped so the server
        /// process can bind that port.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    public sealed class AuthServiceTests : IClassFixture<AuthServerFixture>
    {
        private const string RefusalMessage = "대체 인증 서버입니다. 로그인과 체험을 허가하지 않습니다.";
        private readonly AuthServerFixture _server;

        public AuthServiceTests(AuthServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task LoginAndTrialRefusedByTheServerGiveItsMessageAndNoSession()
        {
            var service = ServiceAt(_server.Address);

            // Both calls finish before the loop, and each must be a refusal rather than a network
            // issue.
            foreach (AuthAttempt attempt in new[]
                     {
                         await service.LoginAsync("user@example.com", "password", "PC-1"),
                         await service.StartTrialAsync("PC-1")
                     })
            {
                Assert.False(attempt.Success);
                Assert.Null(attempt.Session);
                Assert.Equal(RefusalMessage, attempt.Message);
                Assert.False(attempt.IsNetworkIssue);
            }
        }

        [Fact]
        public async Task NoAnswerFromTheServerIsANetworkIssue()
        {
            // A fresh free port has nothing listening, so the connection fails and the service
            // reports a network issue with its own message.
            var service = ServiceAt($"http://127.0.0.1:{AuthServerFixture.FreePort()}/api/");

            AuthAttempt attempt = await service.HeartbeatAsync(new AuthSession { Token = "stored" }, sending: true);

            Assert.False(attempt.Success);
            Assert.True(attempt.IsNetworkIssue);
            Assert.False(string.IsNullOrWhiteSpace(attempt.Message));
        }

        [Fact]
        public async Task RestoreFailsWithoutMessageWhenNothingIsStoredAndChecksAStoredSessionWithTheServer()
        {
            var service = ServiceAt(_server.Address);
            // Removes any session left from earlier runs so the first restore finds no file.
            service.ClearSession();

            AuthAttempt nothingStored = await service.TryRestoreAsync();

            Assert.False(nothingStored.Success);
            Assert.Null(nothingStored.Message);
            Assert.False(nothingStored.IsNetworkIssue);

            // This must be the same path the service uses, or the restore would not see the file.
            string sessionFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OB AutoSend", "auth.json");
            Directory.CreateDirectory(Path.GetDirectoryName(sessionFile)!);
            // camelCase names match the service's Web JSON options.
            File.WriteAllText(sessionFile, "{\"token\":\"stored\",\"license\":{\"status\":\"active\",\"plan\":\"trial\",\"canAutoSend\":true}}");
            try
            {
                // A stored session counts for nothing until the server confirms it.
                AuthAttempt refused = await service.TryRestoreAsync();

                Assert.False(refused.Success);
                Assert.Null(refused.Session);
                Assert.Equal(RefusalMessage, refused.Message);
                Assert.False(refused.IsNetworkIssue);
            }
            finally
            {
                // Deleted in finally so a failed assertion does not leave a session behind.
                service.ClearSession();
            }
        }

        private static AuthService ServiceAt(string address)
        {
            // The tests of this class run one after another, so the setting is not shared.
            Environment.SetEnvironmentVariable("ELVELIX_AUTH_URL", address);
            return new AuthService();
        }
    }
}
