/*
 * Runs RemoteSupportService with the agent program copied into the remote folder beside the tests,
 * and finds the launched process by name to check how it ends. The folder is deleted before and
 * after each test, so one test's copy can't be found by another. Covers a missing agent, a Stop
 * that ends the agent without raising Stopped, and an agent killed from outside, which does raise
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ElveLix.Services;
using Xunit;

namespace ElveLix.Tests
{
    public sealed class RemoteSupportServiceTests : IDisposable
    {
        private static readonly string RemoteFolder = Path.Combine(AppContext.BaseDirectory, "remote");

        public RemoteSupportServiceTests()
        {
            if (Directory.Exists(RemoteFolder)) Directory.Delete(RemoteFolder, true);
        }

        public void Dispose()
        {
            if (Directory.Exists(RemoteFolder)) Directory.Delete(RemoteFolder, true);
        }

        [Fact]
        public void StartWithoutTheAgentThrowsAndStaysStopped()
        {
            using var service = new RemoteSupportService();

            // The agent file is checked before the config, so the message names phone-agent.exe.
            var error = Assert.Throws<FileNotFoundException>(() => service.Start());

            Assert.Contains("phone-agent.exe", error.Message);
            Assert.Equal(SupportState.Stopped, service.State);
        }

        [Fact]
        public void StartRunsTheAgentWithASixDigitCodeAndStopEndsItQuietly()
        {
            PlaceAgent();
            using var service = new RemoteSupportService();
            bool stoppedRaised = false;
            service.Stopped += (_, _) => stoppedRaised = true;

            string code = service.Start();
            // Assert.Single fails if any other process whose name starts with phone-agent is
            // running on the machine.
            Process agent = RunningAgent();

            Assert.Matches("^[0-9]{6}$", code);
            Assert.Equal(code, service.Code);
            Assert.Equal(SupportState.Running, service.State);

            service.Stop();

            Assert.True(agent.WaitForExit(5000));
            Assert.Equal(SupportState.Stopped, service.State);
            Assert.False(stoppedRaised);
        }

        [Fact]
        public void AgentEndingByItselfRaisesStopped()
        {
            PlaceAgent();
            using var service = new RemoteSupportService();
            using var stopped = new ManualResetEventSlim();
            service.Stopped += (_, _) => stopped.Set();
            service.Start();

            // Killing the process from outside takes the Exited path rather than Stop.
            RunningAgent().Kill();

            // Exited is raised on another thread, so the test waits up to ten seconds for the
            // event.
            Assert.True(stopped.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(SupportState.Stopped, service.State);
            Assert.Equal("", service.Code);
        }

        private static Process RunningAgent() =>
            Assert.Single(Process.GetProcesses(), process => process.ProcessName.StartsWith("phone-agent", StringComparison.Ordinal));

        // Places the stand-in agent where the program looks for it; on Linux its apphost is copied
        // as phone-agent.exe with its dll and runtimeconfig beside it.
        private static void PlaceAgent()
        {
            Directory.CreateDirectory(RemoteFolder);
            // Outside Windows the apphost has no extension, but the service looks for
            // phone-agent.exe, so the copy is given that name.
            string apphost = OperatingSystem.IsWindows() ? "phone-agent.exe" : "phone-agent";
            File.Copy(Path.Combine(AppContext.BaseDirectory, apphost), Path.Combine(RemoteFolder, "phone-agent.exe"));
            // The apphost needs its dll and runtimeconfig beside it, and Start refuses to run
            // without agent-config.json.
            foreach (string name in new[] { "phone-agent.dll", "phone-agent.runtimeconfig.json", "agent-config.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(RemoteFolder, name));
        }
    }
}
