// Stand-in for the DockWorks agent, which is not part of this project. It serves the agent's named
// pipe so that MeldeBex can be run here: it prints each line it receives and exits after a line
// that holds TerminateKDW=True. Run it through its own executable, so that its process is named
// MelvebexDockWorks.
using System;
using System.IO;
using System.IO.Pipes;

namespace MelvebexDockWorks
{
    class Program
    {
        static void Main()
        {
            Console.WriteLine("MelvebexDockWorks stand-in is waiting on its pipe.");
            while (true)
            {
                using (var server = new NamedPipeServerStream("{3cd32d6b-b03b-48cb-a6e8-d428eaeb41a3}", PipeDirection.In))
                {
                    server.WaitForConnection();
                    using (var reader = new StreamReader(server))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            Console.WriteLine(line);
                            if (line.Contains("TerminateKDW=True"))
                            {
                                return;
                            }
                        }
                    }
                }
            }
        }
    }
}
