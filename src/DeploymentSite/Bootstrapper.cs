using System;
using System.IO;
using System.IO.Packaging;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace LanlaNex.Designer.DeploymentSite
{
  public sealed class Bootstrapper
  {
    private const string CONFIG_EXTENSION = ".config";
    private const string PACKED_FILES_RESOURCE_NAME = "PackedFiles.resources";

    private Bootstrapper()
    {
    }

    /// <summary>
    /// The finally block runs even when unpacking or parsing throws, so with exitCode still 0 the
    /// unpack folder is deleted on any exception, unless it existed before the run.
    /// </summary>
    internal static void UnpackAndRun(string[] args)
    {
      string logFileName = "";
      string unpackDirectory = "";
      string tmpDir = "";
      bool unpackDirectoryExisted = false;
      int exitCode = 0;

      try
      {
        List<string> argsRemaining = new List<string>(args);

        // Response file arguments must be appended before parsing, so options read from the file
        // are seen by ParseCommandLineArguments.
        ConvertRespFileToCmdLine(argsRemaining);

        // Parsing also quotes plain values and prepends /BootStrapper and this executable's path,
        // so argsRemaining is what the installer receives.
        ParseCommandLineArguments(argsRemaining, out logFileName, out unpackDirectory);

        // if there is logfile name then strip the qoutes
        if (logFileName.Length > 2)
          logFileName = DeQuoteIt(logFileName);

        // Parsing quoted the value, so even a one-character value is three characters long.
        if (unpackDirectory.Length > 2)
          unpackDirectory = DeQuoteIt(unpackDirectory);

        // a folder that is already there may hold the user's own files
        unpackDirectoryExisted = Directory.Exists(unpackDirectory);

        //if there is a user specified directory use it to unpack the files
        if (!CreateUserSpecifiedDirectory(unpackDirectory, out tmpDir))
        {
          // no user specified directory so create a temporary directory to unpack our files
          tmpDir = CreateTmpDirectory();
        }

        // get the executable from the unpack directory
        string runnableFile = UnpackFilesReturnExecutable(tmpDir);
        // A null here means no .exe was found at the top of the unpack folder.
        if (null == runnableFile)
        {
          ConsoleOut("There is no executable to run.");
          return;
        }
        // set the config file contents
        ConsoleOut("Updating application config...");
        UpdateConfig(runnableFile, logFileName);

        // run the program (likely setup.exe)
        ConsoleOut("Invoking installer...");
        exitCode = Run(runnableFile, argsRemaining.ToArray());

      }
      finally
      {
        // delete the folder unless the installer returned an error, no folder was made yet or
        // the folder was there before the run
        if (exitCode == 0 && tmpDir.Length > 0 && !unpackDirectoryExisted)
        {
          string msg = string.Format("Deleting folder {0}...", tmpDir);
          ConsoleOut(msg);
          Directory.Delete(tmpDir, true);
        }
        else
        {
          // A nonzero installer exit code keeps the files for inspection, and a folder that was
          // there before the run is kept with what was unpacked into it.
          string msg = string.Format("Keeping temporary folder {0}...", tmpDir);
          ConsoleOut(msg);
        }
      }
    }

    /// <summary>
    /// /UnpackDirectory will cause an empty string (for UnpackDirectory) to be placed in the 2nd arg slot...
    /// </summary>
    /// <param name="unpackDirectory">the directory to be created and unpacked to</param>
    /// <param name="tempDirectoryPath">the full path of the directory created</param>
    static bool CreateUserSpecifiedDirectory(string unpackDirectory, out string tempDirectoryPath)
    {
      tempDirectoryPath = "";
      try
      {
        // Only a non-empty name is combined with the current directory; an absolute path passed
        // here replaces the current directory in Path.Combine.
        if (!unpackDirectory.Equals("") && !(unpackDirectory.Length <= 0))
        {
          // create the directory under the current directory
          string currentDir = Directory.GetCurrentDirectory();
          tempDirectoryPath = Path.Combine(currentDir, unpackDirectory);
          Directory.CreateDirectory(tempDirectoryPath);
          return true;
        }
      }
      catch (System.Exception err)
      {
        // A failure to create the folder is reported and the caller falls back to a temp folder.
        ConsoleOut(err.Message);
      }
      return false;
    }

    /// <summary>
    /// Only the last /ResponseFile in the list is used, since the scan runs backwards and returns
    /// after the first match.
    /// </summary>
    static void ConvertRespFileToCmdLine(List<string> args)
    {
      // parse for a response file
      for (int i = args.Count - 1; i >= 0; i--)
      {
        string arg = args[i];
        BootstrapperArgumentType type = GetArgumentType(arg);
        if (type == BootstrapperArgumentType.ResponseFile)
        {
          string fileName = string.Empty;
          // a switch without a file name is not read
          int fileNameIndex = i + 1;
          if (fileNameIndex < args.Count)
          {
            if (!(args[fileNameIndex].Equals("")) && (args[fileNameIndex].Length > 0))
              fileName = args[fileNameIndex];
            else
              break;
          }
          else
            break;

          string txt = File.ReadAllText(fileName);
          // Tokens split on whitespace only, so a quoted path with spaces in a response file
          // becomes several arguments.
          string[] parseTxt = txt.Split(new char[] { ' ', '\t', '\n', '\r' });
          foreach (string arg2 in parseTxt)
          {
            if (!string.IsNullOrEmpty(arg2))
              args.Add(arg2);
          }
          return;
        }
      }
    }

    static void ParseCommandLineArguments(List<string> args, out string logFileName, out string unpackDirectory)
    {
      logFileName = "";
      unpackDirectory = "";

      // Scanning from the end means the last occurrence of a switch wins, as later matches
      // overwrite earlier ones only when found first.
      for (int i = args.Count - 1; i >= 0; i--)
      {
        string arg = args[i];
        BootstrapperArgumentType type = GetArgumentType(arg);
        int index;
        switch (type)
        {
          case BootstrapperArgumentType.LogFileName:
            index = i + 1;
            if (index < args.Count) // parameter value exists in argument list
              if (!(args[index].Equals("")) && (args[index].Length > 0)) // is parameter value valid?
                logFileName = args[index];
            
            break;
          case BootstrapperArgumentType.UnpackDirectory:
            index = i + 1;
            if (index < args.Count)
              if (!(args[index].Equals("")) && (args[index].Length > 0))
              {
                // a backslash before the closing quote is dropped
                if (args[index].EndsWith("\\\""))
                  args[index] = args[index].Substring(0, args[index].Length - 2) + "\"";

                unpackDirectory = args[index];
              }
              
            break;
          case BootstrapperArgumentType.ResponseFile:
            break;
          default:
            // Plain values, including the log and unpack values themselves, are wrapped in quotes
            // before being forwarded.
            if (!args[i].StartsWith("/"))
              args[i] = QuoteIt(args[i]);
            break;
        }
      }

      // These two arguments go to the front so the installer sees /BootStrapper followed by the
      // quoted bootstrapper path.
      Uri uri = new Uri(Assembly.GetExecutingAssembly().CodeBase);
      args.Insert(0, "/BootStrapper");
      args.Insert(1, QuoteIt(Path.GetFullPath(uri.LocalPath)));
    }

    static string QuoteIt(string txt)
    {
      return "\"" + txt + "\"";
    }

    static string DeQuoteIt(string txt)
    {
      // Assumes the text is wrapped by one quote at each end; strings shorter than two characters
      // throw.
      return txt.Substring(1, (txt.Length - 2));
    }

    static string CreateTmpDirectory()
    {
      string tmpDir = Path.GetTempPath();
      // GetTempFileName creates a zero-length file whose name is reused for the folder; the file
      // is deleted once the folder is made.
      string tmpFileName = Path.GetTempFileName();
      string tmpFile = Path.GetFileNameWithoutExtension(tmpFileName);
      string tmpFullPath = Path.Combine(tmpDir, tmpFile);

      string msg = string.Format("Creating temp folder {0}", tmpFullPath);
      ConsoleOut(msg);

      Directory.CreateDirectory(tmpFullPath);
      File.Delete(tmpFileName);
      return tmpFullPath;
    }

    static string UnpackFilesReturnExecutable(string tempDirectoryPath)
    {
      ConsoleOut("Unpacking files...");

      Assembly myAssembly = Assembly.GetExecutingAssembly();
      string[] rNames = myAssembly.GetManifestResourceNames();

      string packageExe = null;
      foreach (string rName in rNames)
      {
        // Any resource whose name contains PackedFiles.resources is skipped before the .zip check.
        if (-1 != rName.IndexOf(PACKED_FILES_RESOURCE_NAME))
        {
          continue;
        }
        else if (-1 != rName.IndexOf(".zip"))
        {
          using (Stream stream = myAssembly.GetManifestResourceStream(rName))
          {
            if (null != stream)
            {
              // Every .zip resource is written to the same Deploy.zip, so each one overwrites the
              // previous before it is extracted.
              using (FileStream writeStream = File.Create(Path.Combine(tempDirectoryPath, "Deploy.zip")))
              {
                stream.CopyTo(writeStream);
              }
            }
          }
          ExtractFiles(Path.Combine(tempDirectoryPath, "Deploy.zip"), tempDirectoryPath);
        }
      }

      ConsoleOut("Files unpacked.");

      // Only the top level of the folder is searched, and with several matches the first one
      // returned is used.
      string[] files = Directory.GetFiles(tempDirectoryPath, "*.exe");
      if (files.Length > 0)
        packageExe = files[0];

      return packageExe;
    }

    static void ExtractFiles(string packagePath, string directory)
    {
      // The archive is read as an Open Packaging Convention package, so only its parts are
      // extracted, not the package's own content types file.
      using (Package package = Package.Open(packagePath, FileMode.Open, FileAccess.Read))
      {
        PackagePartCollection parts = package.GetParts();

       
        foreach (PackagePart part in parts)
        {
          string relPath = part.Uri.ToString();
         
          // part URIs use forward slashes
          string[] relPathArray = relPath.Split('/');
          IList<string> desPathList = new List<string>();

          foreach (string pathSegment in relPathArray)
          {
            // Each segment is unescaped so percent-encoded characters in part names become real
            // file name characters.
            desPathList.Add(System.Uri.UnescapeDataString(pathSegment));
          }

          relPath = String.Join(@"\", desPathList);
          // Drops the leading backslash left by the part URI's leading slash so Path.Combine stays
          // inside the folder.
          relPath = relPath.Substring(1);

          string path = Path.Combine(directory, relPath);

          Directory.CreateDirectory(Path.GetDirectoryName(path));

          using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
          using (Stream s = part.GetStream())
          {
            s.CopyTo(fs);
          }
        }
      }
      // PackedFiles.xml must have been extracted by now, or loading it throws.
      CopyFiles(directory);
    }

    static void CopyFiles(string directory)
    {
      XmlDocument document = new XmlDocument();
      // With no resolver, external DTDs and entities in the manifest are not fetched.
      document.XmlResolver = null;
      document.Load(Path.Combine(directory, "PackedFiles.xml"));

      // Only SourceFile entries with an ExtractedFile child are copied from their packaged
      // location.
      XmlNodeList srcFiles = document.DocumentElement.SelectNodes("SourceFile[ExtractedFile]");
      foreach (XmlElement srcFile in srcFiles)
      {
        string packagedPath = directory;
        XmlElement packFile = (XmlElement)srcFile.SelectSingleNode("PackagedFile");
        if (null != packFile)
          packagedPath = Path.Combine(packagedPath, packFile.GetAttribute("Path"));

        string srcFileName = srcFile.GetAttribute("Filename");
        string pkgFile = Path.Combine(packagedPath, srcFileName);

        string extractedPath = directory;
        XmlElement extractFile = (XmlElement)srcFile.SelectSingleNode("ExtractedFile");
        if (extractFile != null)
          extractedPath = Path.Combine(extractedPath, extractFile.GetAttribute("Path"));

        string extractedFile = Path.Combine(extractedPath, srcFileName);

        // An existing target is kept; File.Copy also throws if the target folder does not exist.
        if (!File.Exists(extractedFile))
          File.Copy(pkgFile, extractedFile);
      }
    }

    static void UpdateConfig(string executable, string passedLogFileName)
    {
      // The config sits beside the installer under its name, with the .exe suffix swapped.
      string configFileName = Path.ChangeExtension(executable, CONFIG_EXTENSION);
      string msg = "";
      if (!File.Exists(configFileName))
      {
        msg = string.Format("Config file {0} not found", configFileName);
        ConsoleOut(msg);
        return;
      }

      XmlDocument document = new XmlDocument();
      document.XmlResolver = null;
      document.Load(configFileName);

      // Only the file value of the appender named FileAppender is updated.
      XmlNode fileNode = document.SelectSingleNode("//log4net/appender[@name='FileAppender']/file/@value");
      if (null == fileNode)
      {
        msg = string.Format("Config file {0} does not contain file appender", configFileName);
        ConsoleOut(msg);
        return;
      }

      string logFileName = fileNode.InnerText;
      // override the filename with the user specified file (/LogFileName) if exists
      if (!(passedLogFileName.Equals("")) && (passedLogFileName.Length > 0))
      {
        logFileName = passedLogFileName;
      }

      Uri uri = new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
      string exeDir = Path.GetDirectoryName(uri.LocalPath);
      // The log file goes next to the bootstrapper rather than the unpacked installer, and an
      // absolute log name replaces exeDir entirely.
      string logFilePath = Path.Combine(exeDir, logFileName).Replace("\\", "/").Replace("&", "&amp;");

      // log4net expects forward slashes
      logFilePath = logFilePath.Replace(@"\", "/");

      msg = string.Format("Updating log4net config: {0}", logFilePath);
      ConsoleOut(msg);

      // update the file name in the config
      fileNode.InnerXml = logFilePath;
      document.Save(configFileName);


      //load the config file again and log the file name being used

      document = new XmlDocument();
      document.XmlResolver = null;
      document.Load(configFileName);

      // Reloading from disk shows the value as saved rather than the in-memory one.
      fileNode = document.SelectSingleNode
        ("//log4net/appender[@name='FileAppender']/file/@value");

      msg = string.Format("Log file was set to {0}", fileNode.InnerText);
      ConsoleOut(msg);
    }

    static int Run(string executable, string[] args)
    {
      int exitCode = 0;
      string msg = string.Format("Starting {0}...", executable);
      ConsoleOut(msg);

      using (Process p = new Process())
      {
        p.StartInfo.FileName = executable;

        if (args.Length > 0)
        {
          string arguments = "";
          foreach (string argument in args)
          {
            // Arguments are joined with single spaces; quoting was applied earlier during parsing.
            arguments += argument + " ";
          }
          p.StartInfo.Arguments = arguments.Trim();
        }

        p.StartInfo.UseShellExecute = false;
        // standard error goes straight to the console, as nothing here reads it
        p.StartInfo.RedirectStandardError = false;
        p.StartInfo.RedirectStandardOutput = true;
        p.StartInfo.CreateNoWindow = true;
        p.Start();

        do
        {
          string line;
          while (null != (line = p.StandardOutput.ReadLine()))
          {
            ConsoleOut(line);
          }
        } while (!p.WaitForExit(1000));

        exitCode = p.ExitCode;
      }

      ConsoleOut("Process exited.");

      return exitCode;
    }

    static void ConsoleOut(string msg)
    {
      System.Console.WriteLine(msg);
    }

    static BootstrapperArgumentType GetArgumentType(string data)
    {
      if (null == data || data.Length <= 0)
      {
        return BootstrapperArgumentType.Error;
      }

      char dash = data[0];
      if (dash != '/' && dash != '-')
      {
        return BootstrapperArgumentType.Unknown;
      }

      data = data.Substring(1);
      BootstrapperArgumentType value = BootstrapperArgumentType.Unknown;
      bool ignoreCase = true;
      // The name is matched case-insensitively against every enum name, so /error or /unknown also
      // map to those members.
      string[] names = Enum.GetNames(typeof(BootstrapperArgumentType));
      foreach (string name in names)
      {
        if (string.Compare(name, data, ignoreCase) == 0)
        {
          value = (BootstrapperArgumentType)Enum.Parse(typeof(BootstrapperArgumentType), name);
        }
      }
      return value;
    }
  }

  public enum BootstrapperArgumentType
  {
    LogFileName,
    UnpackDirectory,
    ResponseFile,
    Unknown,
    Error,
  }
}
