// Stand-in for the installer that the bootstrapper runs: prints each argument it received on a line
// of its own, writes the number of lines that follows /ErrorLines to standard error, and exits with
// the number that follows /ExitCode (0 when there is none).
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
        if (args[i] == "/ErrorLines" && i + 1 < args.Length)
          for (int line = int.Parse(args[i + 1]); line > 0; line--)
            Console.Error.WriteLine("error line " + line);
      }
      return exitCode;
    }
  }
}
