/*
 * Each test starts DeploymentSite.exe as a child Mono process and checks the text it prints: the
 * installer's echoed arguments, the messages about deleting or keeping the unpack folder, and the
 * log file path it reports. The constructor creates a random folder that serves as the working
 * directory, and Dispose removes it, so relative names such as "u" or "args.rsp" resolve inside
 * that folder. Every test goes through Run, which returns standard output only.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace LanlaNex.Designer.Tests
{
  /// <summary>
  /// Runs the built bootstrapper, with the stand-in package from stubs/ embedded, under Mono from a
  /// new working folder.
  /// </summary>
  public class BootstrapperTests : IDisposable
  {
    /// <summary>
    /// The trailing slash is trimmed because expected paths are built as ExeDir + "/install.log",
    /// which would otherwise contain "//".
    /// </summary>
    static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
    static readonly string Bootstrapper = Path.Combine(ExeDir, "DeploymentSite.exe");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string workDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public BootstrapperTests()
    {
      Directory.CreateDirectory(workDir);
    }

    public void Dispose()
    {
      Directory.Delete(workDir, true);
    }

    string Run(string arguments)
    {
      // The path is quoted so a space in it stays in one argument, but arguments are passed as
      // given, so callers supply their own quotes, as in "\"two words\"".
      ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Bootstrapper + "\" " + arguments);
      start.WorkingDirectory = workDir;
      // Redirection and EnvironmentVariables both require UseShellExecute to be false.
      start.UseShellExecute = false;
      start.RedirectStandardOutput = true;
      start.RedirectStandardError = true;
      start.EnvironmentVariables["MONO_IOMAP"] = "all";
      using (Process p = Process.Start(start))
      {
        // Standard error is drained with no handler attached, so a child that writes a lot to it
        // cannot block on a full pipe.
        p.BeginErrorReadLine();
        Task<string> output = p.StandardOutput.ReadToEndAsync();
        // After 60 seconds the process is killed and the Assert below fails instead of letting the
        // test hang.
        if (!p.WaitForExit(60000))
          p.Kill();
        Assert.True(p.HasExited && output.Wait(5000), "the bootstrapper did not finish");
        return output.Result;
      }
    }

    [Fact]
    public void RunsInstallerWithArgumentsAndDeletesTemporaryFolderAfterSuccess()
    {
      string output = Run("hello \"two words\"");

      // The "\n" separators assume Unix line endings. The quoted "two words" must arrive as one
      // argument.
      Assert.Contains("/BootStrapper\n" + Bootstrapper + "\nhello\ntwo words\nProcess exited.\n", output);
      // If nothing matches, Value is "" and the StartsWith check below fails.
      string tmpDir = Regex.Match(output, @"Deleting folder (.*)\.\.\.").Groups[1].Value;
      Assert.StartsWith(Path.GetTempPath(), tmpDir);
      Assert.False(Directory.Exists(tmpDir));
    }

    [Fact]
    public void InstallerWritingMuchToStandardErrorDoesNotHang()
    {
      // 20000 lines would fill the standard error pipe if Run did not read it.
      string output = Run("/ErrorLines 20000");

      Assert.Contains("/ErrorLines\n20000\nProcess exited.\n", output);
    }

    [Fact]
    public void UnpackingIntoAnExistingFolderKeepsItsFilesAfterSuccess()
    {
      Directory.CreateDirectory(Path.Combine(workDir, "data"));
      File.WriteAllText(Path.Combine(workDir, "data", "own.txt"), "the user's file");

      Run("/UnpackDirectory data");

      Assert.True(File.Exists(Path.Combine(workDir, "data", "own.txt")));
    }

    [Fact]
    public void UnpacksIntoGivenFolderAndKeepsItAfterFailure()
    {
      // With a nonzero exit code the unpack folder is expected to be kept.
      string output = Run("/UnpackDirectory u /ExitCode 1");

      string unpacked = Path.Combine(workDir, "u");
      Assert.Contains("Keeping temporary folder " + unpacked + "...", output);
      Assert.True(File.Exists(Path.Combine(unpacked, "PackedFiles.xml")));
      Assert.True(File.Exists(Path.Combine(unpacked, "readme.txt")));
      // without /LogFileName the config's own file name is kept, beside the bootstrapper
      Assert.Contains("Log file was set to " + ExeDir + "/setup.log", output);
    }

    [Fact]
    public void LogFileNameIsWrittenToInstallerConfig()
    {
      string output = Run("/LogFileName install.log /UnpackDirectory u /ExitCode 1");

      // The relative log name resolves against the bootstrapper's folder, not the working folder.
      string logFile = ExeDir + "/install.log";
      Assert.Contains("Log file was set to " + logFile, output);
      Assert.Contains("<file value=\"" + logFile + "\" />", File.ReadAllText(Path.Combine(workDir, "u", "setup.config")));
    }

    [Fact]
    public void ResponseFileSwitchesTakeEffect()
    {
      // Each line of the file is read as switches.
      File.WriteAllText(Path.Combine(workDir, "args.rsp"), "/UnpackDirectory fromfile\n/ExitCode 1\n");

      string output = Run("/ResponseFile args.rsp");

      Assert.Contains("Keeping temporary folder " + Path.Combine(workDir, "fromfile") + "...", output);
    }
  }
}
