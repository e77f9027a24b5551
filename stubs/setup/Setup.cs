// Stand-in for the installer that the bootstrapper runs: prints each argument it received on a line
// of its own and exits with the number that follows /ExitCode (0 when there is none).
using System;

namespace StandIn
{
  static class Setup
  {
    static int Main(string[] args)
    {
      int exitCode = 0;
      for (int i = 0; i < args.Length; i++)
      {
        Console.WriteLine(args[i]);
        if (args[i] == "/ExitCode" && i + 1 < args.Length)
          exitCode = int.Parse(args[i + 1]);
      }
      return exitCode;
    }
  }
}
