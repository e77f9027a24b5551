/*
 * Starts the console program by passing the raw command-line arguments unchanged to
 * Bootstrapper.UnpackAndRun, and holds the packed-files and zip resource names as constants.
 */
using System;
using System.IO.Packaging;
namespace LanlaNex.Designer.DeploymentSite
{
  public sealed class InstallBootstrapConstants
  {
    public const string PACKED_FILES_RESOURCE_NAME = "PackedFiles.resources";
    public const string ZIPPED_FILES_RESOURCE_NAME = "Deploy.zip";

    private InstallBootstrapConstants()
    {
    }
  };

  public class InstallBootstrap
  {
    public InstallBootstrap() { }
    /// <summary>
    /// STAThread runs the main thread, and so the whole unpack and install, in a single-threaded
    /// COM apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
      Bootstrapper.UnpackAndRun(args);
    }
  }
}
