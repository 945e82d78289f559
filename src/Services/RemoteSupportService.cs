/*
 * Launches an agent program from the "remote" folder beside the application, passing its config
 * file and a random six-digit code, and tracks it as the current agent. Start, Stop and the
 * process's Exited handler all share _sync. Detach is where the agent, code and state are cleared,
 * so whichever of Stop or a self-exit reaches it first disposes the process. Only the self-exit
 * path raises Stopped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace ElveLix.Services
{
    public enum SupportState
    {
        Stopped,
        Running
    }

    // 본사 원격지원 에이전트(remote/phone-agent.exe)를 6자리 번호로 실행하고 종료합니다.
    public sealed class RemoteSupportService : IDisposable
    {
        /// <summary>
        /// Guards _agent, Code and State across the caller's thread and the thread that raises
        /// Exited.
        /// </summary>
        private readonly object _sync = new();
        private Process? _agent;

        public SupportState State { get; private set; } = SupportState.Stopped;
        public string Code { get; private set; } = "";
        public DateTime StartedAt { get; private set; }

        /// <summary>
        /// Raised when the agent ends by itself, not after Stop.
        /// </summary>
        public event EventHandler? Stopped;

        public string Start()
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "remote");
            string agentPath = Path.Combine(folder, "phone-agent.exe");
            string configPath = Path.Combine(folder, "agent-config.json");
            if (!File.Exists(agentPath))
                throw new FileNotFoundException("원격지원 프로그램 phone-agent.exe를 찾지 못했습니다.", agentPath);
            if (!File.Exists(configPath))
                throw new FileNotFoundException("원격지원 설정 파일 agent-config.json을 찾지 못했습니다.", configPath);

            // The upper bound is exclusive, so codes run from 0 to 999999; D6 pads them, turning
            // 42 into "000042".
            string code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            var agent = new Process
            {
                StartInfo = new ProcessStartInfo(agentPath, $"--config \"{configPath}\" --code {code}")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = folder
                },
                EnableRaisingEvents = true
            };
            // The handler is attached before the process starts, so an agent that ends at once is
            // still noticed; EnableRaisingEvents above is what makes Exited fire.
            agent.Exited += Agent_Exited;
            // If agent.Start throws, none of the assignments below run and the service stays
            // Stopped.
            lock (_sync)
            {
                agent.Start();
                _agent = agent;
                Code = code;
                StartedAt = DateTime.Now;
                State = SupportState.Running;
            }
            return code;
        }

        public void Stop()
        {
            if (Detach(null) is not { } agent)
                return;

            // Killing an agent that has already ended does nothing.
            agent.Kill(entireProcessTree: true);
            // Waits at most three seconds, then disposes the process whether or not it has ended.
            agent.WaitForExit(3000);
            agent.Dispose();
        }

        public void Dispose() => Stop();

        private void Agent_Exited(object? sender, EventArgs e)
        {
            // After Stop the agent is already detached, so only an agent that ended by itself
            // raises Stopped.
            if (Detach(sender as Process) is not { } agent)
                return;

            agent.Dispose();
            Stopped?.Invoke(this, EventArgs.Empty);
        }

        private Process? Detach(Process? expected)
        {
            lock (_sync)
            {
                Process? agent = _agent;
                // Stop passes null and accepts any current agent; the Exited handler passes its
                // own process, so an exit from a process that is no longer current changes
                // nothing.
                if (agent is null || (expected is not null && !ReferenceEquals(agent, expected)))
                    return null;

                _agent = null;
                Code = "";
                State = SupportState.Stopped;
                return agent;
            }
        }
    }
}
