using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Xunit;

namespace MeldeBex.Tests
{
    /// <summary>Runs MeldeBex's executable as a user would, against the agent's stand-in.</summary>
    public class MeldeBexTests
    {
        static Process Start(string program, params string[] args)
        {
            // The executables sit beside the tests; only Windows adds the .exe suffix.
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, program + (OperatingSystem.IsWindows() ? ".exe" : "")))
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            foreach (string arg in args) info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        static string Line(Process process)
        {
            var line = process.StandardOutput.ReadLineAsync();
            // A bounded wait turns a silent agent into a failure after 15 s instead of a hung run.
            Assert.True(line.Wait(15000), "no line within 15 s");
            return line.Result;
        }

        [Fact]
        public void SettingsReachTheAgentAsOneLine()
        {
            using (var agent = Start("MelvebexDockWorks"))
            {
                try
                {
                    // The agent's first line only signals it is ready; its content is not checked.
                    Line(agent);
                    using (var tool = Start("MeldeBex", "IsAutoSwitchEnabled=true", "IsMacCloneEnabled=FALSE", "Other=true", "junk"))
                    {
                        // Unknown keys and arguments without '=' are dropped, values come out as
                        // True/False whatever the input case, and the rest arrive joined by '&' on
                        // one line.
                        Assert.Equal("IsAutoSwitchEnabled=True&IsMacCloneEnabled=False", Line(agent));
                        Assert.True(tool.WaitForExit(15000));
                    }
                }
                finally
                {
                    agent.Kill();
                    agent.WaitForExit();
                }
            }
        }

        [Fact]
        public void TerminateStopsTheAgentAndThenReturns()
        {
            using (var agent = Start("MelvebexDockWorks"))
            {
                try
                {
                    Line(agent);
                    using (var keep = Start("MeldeBex", "TerminateKDW=false"))
                    {
                        Assert.Equal("TerminateKDW=False", Line(agent));
                        Assert.True(keep.WaitForExit(15000));
                        // A false value is passed on but leaves the agent running.
                        Assert.False(agent.HasExited);
                    }

                    using var tool = Start("MeldeBex", "TerminateKDW=true");
                    Assert.True(tool.WaitForExit(15000));
                    Assert.True(agent.WaitForExit(5000));
                }
                finally
                {
                    // The terminate step may already have stopped the agent.
                    if (!agent.HasExited) agent.Kill();
                }
            }
        }

        [Fact]
        public void WithNoAgentItSaysSoAndSendsNothing()
        {
            // A server on the agent's pipe name with nothing behind it: the tool must find the
            // agent absent without connecting here.
            using (var pipe = new NamedPipeServerStream("{3cd32d6b-b03b-48cb-a6e8-d428eaeb41a3}", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            using (var tool = Start("MeldeBex", "IsAutoSwitchEnabled=true"))
            {
                var connected = pipe.WaitForConnectionAsync();
                Assert.Equal("DockWorks is not executing. Will exit now.", tool.StandardOutput.ReadToEnd().Trim());
                Assert.True(tool.WaitForExit(15000));
                // A short grace period, so a connection made just before exit would still be seen.
                Thread.Sleep(200);
                Assert.False(connected.IsCompleted);
            }
        }
    }
}
