/*
 * Sends settings from command-line arguments to a running MelvebexDockWorks process over a local
 * named pipe. Arguments of the form Key=bool for three known keys are joined with '&' into one
 * line, which is written once the pipe connects. If TerminateKDW=true was delivered, the program
 * then blocks until that process exits.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Text;

namespace MeldeBex
{
    class Program
    {
        static void Main(string[] args)
        {
            string commandToSend = string.Empty;
            // Holds the value of the last TerminateKDW argument, so the exit wait only happens
            // when the final such argument is true.
            bool terminateKDW = false;

            foreach(var arg in args)
            {
                // This runs once per argument, so with no arguments there is no check, and the
                // empty command below ends the program.
                if(Process.GetProcessesByName("MelvebexDockWorks").Count() == 0)
                {
                    Console.WriteLine("DockWorks is not executing. Will exit now.");
                    return;
                }

                // Only arguments with exactly one '=', a value bool.TryParse accepts and a known
                // key count. Others are skipped silently, and "IsMacCloneEnabled=true" appends
                // "IsMacCloneEnabled=True&" because bool.ToString capitalises.
                var splits = arg.Split('=');
                if (splits.Length == 2)
                {
                    bool enableState;

                    if (bool.TryParse(splits[1], out enableState))
                    {
                        switch (splits[0])
                        {
                            case "IsAutoSwitchEnabled":
                                {
                                    commandToSend += string.Format("IsAutoSwitchEnabled={0}&", enableState.ToString());
                                    break;
                                }

                            case "IsMacCloneEnabled":
                                {
                                    commandToSend += string.Format("IsMacCloneEnabled={0}&", enableState.ToString());
                                    break;
                                }

                            case "TerminateKDW":
                                {
                                    terminateKDW = enableState;
                                    commandToSend += string.Format("TerminateKDW={0}&", enableState.ToString());
                                    break;
                                }
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(commandToSend))
                return;

            // Repeated keys stay in argument order. For example,
            // "IsAutoSwitchEnabled=False&TerminateKDW=True&" becomes
            // "IsAutoSwitchEnabled=False&TerminateKDW=True\n".
            commandToSend = commandToSend.Substring(0, commandToSend.Length - 1); // remove '&'
            commandToSend += "\n";

            NamedPipeClientStream pipeClient = null;
            try
            {
                // The "." server name means the local machine, and Out means the client only
                // writes.
                pipeClient = new NamedPipeClientStream(".", "{3cd32d6b-b03b-48cb-a6e8-d428eaeb41a3}", PipeDirection.Out, PipeOptions.None);
                // Waits up to 10 seconds for the server; a timeout or write failure is printed, and
                // the program then returns without waiting for the app to exit.
                pipeClient.Connect(10000);
                var bytes = Encoding.ASCII.GetBytes(commandToSend);
                pipeClient.Write(bytes, 0, bytes.Length);

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // Clearing the flag means the program does not wait for an exit that was never
                // requested.
                terminateKDW = false;
            }
            finally
            {
                if (pipeClient != null)
                {
                    pipeClient.Dispose();
                }
            }

            if (terminateKDW)
            {
                // When several processes share the name, only the first is waited on.
                var processes = Process.GetProcessesByName("MelvebexDockWorks");
                if (processes.Count() > 0)
                {
                    var process = processes.FirstOrDefault();
                    // This polls in 100 ms steps with no upper limit. Each pass refreshes cached
                    // process data while it is still running.
                    do
                    {
                        if (process.HasExited == false)
                        {
                            process.Refresh();
                            bool responding = process.Responding;
                        }
                    }
                    while (!process.WaitForExit(100));
                }
            }
        }
    }
}
