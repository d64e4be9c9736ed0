/*
 * Runs a command-line conversion that extracts a file's text through its IFilter and writes it to
 * a Unicode text file. RealMain takes the input and output entries that ArgumentParser builds,
 * checks that the input exists and passes both paths to TextConverter. When the filter's library
 * cannot be loaded, the run is repeated in a sibling executable whose name ends in "test", started
 * with a marker argument and waited on; its exit code becomes this process's exit code. That
 * sibling recognises itself by the name suffix, requires the marker and skips the banner.
 */
using System;
using System.IO;
using System.Diagnostics;

    #region Main_Class

internal sealed class Program
{
    static void PrintApp()
    {
        Console.ForegroundColor = ConsoleColor.White;
        Console.WriteLine(string.Format("{0}, Version {1}", Util.Manifest.GetTitle(), Util.Manifest.GetVersion()));
        Console.WriteLine(string.Empty);
        Console.ForegroundColor = ConsoleColor.Gray;
    }

    static int Main(string[] args)
    {
        return MainWork(args);
    }

    static int MainWork(string[] args)
    {
        return RealMain(args);
    }

    static int RealMain(string[] args)
    {
        // Test mode depends only on the file name without extension: ExtractTexttest.exe ends in
        // test, ExtractText.exe does not.
        bool isTest = Path.GetFileNameWithoutExtension(Util.Manifest.GetProcessFilePath()).EndsWith("test");

        if(isTest)
        {
            bool isUsage = false;
            // In test mode the first argument must be the marker E64BitLauncher prepends; a run
            // without it, including one with no arguments, prints usage and exits with 1.
            if(args.Length > 0) 
            {
                if ("_10001_LAS" != args[0])
                {
                    isUsage = true;
                }
            }
            else
            {
                isUsage = true;
            }

            if(isUsage)
            {
                Console.WriteLine("Usage: mbtest <width> <height>");
                return 1;
            }                
        }
        
        if(!isTest)
        {
            PrintApp();
        }
        
        // No arguments, or a help switch as the first argument, shows usage and returns 0 before
        // any parsing.
        if(args.Length == 0)
        {
            ShowUsage();
            return 0;
        }
        else if(args.Length > 0 )
        {
            if("--help" == args[0] || "-h" == args[0] || "/?" == args[0])
            {
                ShowUsage();
                return 0;
            }
        }
        
        // The inner handler catches only FilterLoadException to switch to the sibling executable;
        // every other failure, including one thrown by the launcher, reaches the outer handler,
        // which prints the message in red and returns 1.
        try
        {
            try
            {
                SerializableStringMap dArgs = ArgumentParser.ArgsToDictionary(args,false);
                
                if(!dArgs.ContainsKey("input"))
                {
                    throw new Exception("input argument not found");
                }

                string inputArg = dArgs["input"];
                if(!File.Exists(inputArg))
                {
                    throw new Exception(String.Format("File does not exist: [{0}]",inputArg));
                }

                // Only the input is made absolute, after the existence check; the output path is
                // passed as given, so a relative one resolves against the current directory when
                // the file is written.
                inputArg = System.IO.Path.GetFullPath(inputArg);

                if(!dArgs.ContainsKey("output"))
                {
                    throw new Exception("output argument not found");
                }

                string outputArg = dArgs["output"];

                TextConverter.ConvertFile(inputArg,outputArg);

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Transformation Completed!");
                Console.ForegroundColor = ConsoleColor.Gray;
                return 0;
            }
            catch (FilterRegistry.FilterLoadException)
            {
                Console.WriteLine("Actual assembly not loaded as expected... ");
                return E64BitLauncher(args);
                
            }
        }
        catch (Exception Ex)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(Ex.Message);
            Console.ForegroundColor = ConsoleColor.Gray;
            return 1;
        }
    }

    static int E64BitLauncher(string[] args)
    {
        try
        {
            string currentProcessFilePath = Util.Manifest.GetProcessFilePath();
            // For C:\bin\ExtractText.exe the target is C:\bin\ExtractTexttest.exe, in the same
            // directory with the same extension.
            string realProcessFilePath = Path.Combine(Path.GetDirectoryName(currentProcessFilePath),
                Path.GetFileNameWithoutExtension(currentProcessFilePath) + "test" + Path.GetExtension(currentProcessFilePath));
            string processArgs = "_10001_LAS";
            // Each argument is wrapped in double quotes after the marker, so an argument
            // containing spaces, such as input=my file.pdf, still reaches the child as one
            // argument.
            foreach (string arg in args)
            {
                processArgs += " \"" + arg + "\" ";
            }

            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.Arguments = processArgs;
                psi.FileName = realProcessFilePath;
                // The executable is started directly rather than through the shell, and
                // WaitForExit blocks until it ends so its exit code can be returned.
                psi.UseShellExecute = false;

                using (Process p = new Process())
                {
                    p.StartInfo = psi;

                    p.Start();
                    p.WaitForExit();

                    return p.ExitCode;
                }
            }
        }
        catch (Exception Ex)
        {
            // The original stays as the inner exception; RealMain's outer handler prints this
            // message and returns 1.
            throw new Exception("Launch failed due to exception " + Ex.Message, Ex);
        }
    }

    #region Usage_Info
    static void ShowUsage()
    {
        System.Text.StringBuilder sbUsage = new System.Text.StringBuilder("USAGE:  ExtractText input=<srcfile> output=<destfile>");

        sbUsage.AppendLine();
        sbUsage.AppendLine();
        sbUsage.AppendLine("Source and Destination can be FQNs or assumed to be in the current working directory");
        sbUsage.AppendLine();

        sbUsage.AppendLine("Example: c:\\bin\\ExtractText.exe input=myFile.pdf output=myFile.txt ");
        sbUsage.AppendLine();

        sbUsage.AppendLine("Another Example: ExtractText input=c:\\test\\testFile.pdf output=c:\\test\\testFile.txt");
        sbUsage.AppendLine();

        sbUsage.AppendLine("Usage Output Text Files: Unicode Text Files Recognized When Adding .TXT to Destination File!");
        sbUsage.AppendLine();

        sbUsage.AppendLine("Using IFilters to Filter Text From DOC and PDF Files - BioTechnologies");
        sbUsage.AppendLine();

        sbUsage.AppendLine(string.Empty);
        sbUsage.AppendLine();
        
        Console.Write(sbUsage.ToString());
        Console.Write("Results --> ");

        Console.ForegroundColor = ConsoleColor.White;
        Console.WriteLine("Text Printed to text Console!");

        Console.ForegroundColor = ConsoleColor.Gray;
    }
    #endregion
}

    #endregion
