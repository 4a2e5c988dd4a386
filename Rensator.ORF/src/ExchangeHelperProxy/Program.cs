using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Rensator.ORF.ExchangeHelper;

namespace Rensator.ORF.ExchangeHelperProxy
{
    enum ToolExitCodes : int
    {
        Ok          = 0,
        Error       = 255
    }

    class Program
    {
        /// <summary>
        /// Quotes only when the text is empty or holds a space or the quote char, doubling embedded
        /// quotes. Example: a"b becomes "a""b", x y becomes "x y", and an empty text becomes "".
        /// Other whitespace such as tabs is left unquoted.
        /// </summary>
        static string QuotedStr(string strText, char chQuote = '"')
        {
            if (((strText.Length > 0) && (strText.IndexOf(chQuote) < 0) && (strText.IndexOf(' ') < 0)))
                return strText;

            return (new StringBuilder(strText))
                .Replace(chQuote.ToString(), new string(chQuote, 2))
                .Insert(0, chQuote)
                .Append(chQuote)
                .ToString();
        }    // end method

        static string ParseArgs(string[] args, out bool boolOutputForOrf)
        {
            StringBuilder sb = new StringBuilder();
            boolOutputForOrf = false;

            foreach (string strArg in args)
            {
                // Matches -o, --o, /o, -outputORF, --outputORF, /outputORF in any case. The switch
                // is still passed through to the helper, not removed.
                if (Regex.IsMatch(strArg, @"^((--?)|/)(outputORF|o)$", RegexOptions.IgnoreCase))
                    boolOutputForOrf = true;

                sb.Append(QuotedStr(strArg));
                sb.Append(" ");
            }    // end foreach

            // Each argument gets a trailing space; Trim removes the last one. No arguments yields
            // an empty string.
            return sb.ToString().Trim();
        }    // end method

        static string GetAssemblyPath()
        {
            // CodeBase is a file URI; LocalPath turns it into a plain path.
            Uri uri = new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase);
            return uri.LocalPath;
        }    // end method
        static string GetAssemblyDir()
        {
            return Path.GetDirectoryName(GetAssemblyPath());
        }    // end method

        static void OnStdoutDataReceived(Object sendingProcess, DataReceivedEventArgs outLine)
        {
            // Data is null once the stream closes, which writes an empty line.
            Console.Out.WriteLine(outLine.Data);
        }    // end method
        static void OnStderrDataReceived(Object sendingProcess, DataReceivedEventArgs outLine)
        {
            Console.Error.WriteLine(outLine.Data);
        }    // end method

        static void LogError(string strErrorMessage, bool boolOutputForOrf)
        {
            // In ORF mode the message is emitted on stdout as one Base64 line with no prefix.
            if (boolOutputForOrf == true)
            {
                // ORF is expecting that error messages are encoded in Base64.
                byte[] arrayEncoded = Encoding.UTF8.GetBytes(strErrorMessage);
                Console.WriteLine(Convert.ToBase64String(arrayEncoded));
            }    // end if
            else
                Console.WriteLine("ERROR: " + strErrorMessage);
        }    // end method

        /// <summary>
        /// Returns false only when detection threw; the detected result then comes back through
        /// boolInstalled2013, false when it failed.
        /// </summary>
        static bool DetectExchange2013Installation(out bool boolInstalled2013, bool boolOutputForOrf)
        {
            boolInstalled2013 = false;
            
            try
            {
                boolInstalled2013 = 
                    (Exchange2013InstallationInfo.GetInstallationType() != Exchange2013InstallationType.None);

                return true;

            }  // end try
            catch (Exception exc)
            {
                LogError(String.Format
                ("Unexpected error while detecting the installed Exchange version." +
                  "\r\nType: {0}\r\nMessage: \"{1}\".\r\nStack trace:\r\n{2}",
                      exc.GetType().Name,
                      exc.Message,
                      exc.StackTrace),
                      boolOutputForOrf);

                return false;
            }    //  end  catch
        }    // end method

        static bool InitializeProcess(Process proc, string strArgs, bool boolExchange2013Installed, bool boolOutputForOrf)
        {
            try
            {
                // Any detected v15 role selects orfmexhelper4.exe; otherwise orfmexhelper2.exe.
                // Both are looked up next to this executable.
                string strExeName =
                    Path.Combine(GetAssemblyDir(), (boolExchange2013Installed == true)
                                        ? "orfmexhelper4.exe"
                                        : "orfmexhelper2.exe");

                // The rest of this application is ready to execute.
                proc.StartInfo.FileName = strExeName;   // path to child process
                proc.StartInfo.Arguments = strArgs; // command line arguments
                // Redirecting the standard streams requires UseShellExecute to be false.
                proc.StartInfo.UseShellExecute = false; // only direct executables, not DOS scripts, etc
                proc.StartInfo.RedirectStandardError = true;    // redirect the StdErr stream
                proc.StartInfo.RedirectStandardOutput = true;   // redirect the StdOut stream

                // Provide stream handlers.
                proc.OutputDataReceived += new DataReceivedEventHandler(OnStdoutDataReceived);
                proc.ErrorDataReceived += new DataReceivedEventHandler(OnStderrDataReceived);

                return true;
            }    // end try
            catch (Exception exc)
            {
                LogError(String.Format
                    (
                        "Unexpected error while initializing the Exchange Helper child process." +
                          "\r\nType: {0}\r\nMessage: \"{1}\".\r\nStack trace:\r\n{2}",
                            exc.GetType().Name,
                            exc.Message,
                            exc.StackTrace),
                            boolOutputForOrf
                    );
                return false;
            }    // end catch
        }    // end method

        static bool RunProcess(Process proc, bool boolOutputForOrf)
        {
            try
            {
                proc.Start();
                // The async reads can begin only after Start and must begin before WaitForExit so
                // the helper cannot block on a full pipe.
                proc.BeginErrorReadLine();  // start StdErr stream handling
                proc.BeginOutputReadLine(); // start StdOut stream handling
                // WaitForExit without a timeout blocks until the child ends; the parameterless
                // form also waits for the redirected output to be drained.
                proc.WaitForExit();

                return true;
            }    // end try
            catch (Exception exc)
            {
                LogError(String.Format
                    (
                        "Unexpected error while running the Exchange Helper child process." +
                          "\r\nFile name: {0}\r\nType: {1}\r\nMessage: \"{2}\".\r\nStack trace:\r\n{3}",
                            proc.StartInfo.FileName,
                            exc.GetType().Name,
                            exc.Message,
                            exc.StackTrace),
                            boolOutputForOrf
                    );
                return false;
            }    // end catch
        }    // end method

        static void Main(string[] args)
        {
            bool boolOutputForOrf;

            string strArgs = ParseArgs(args, out boolOutputForOrf);

            // Check for Microsoft Exchange 2013
            bool boolExchange2013Installed;

            // A detection failure skips the helper entirely and exits with 255.
            if (DetectExchange2013Installation(out boolExchange2013Installed, boolOutputForOrf) == true)
            {
                try
                {
                    // See http://msdn.microsoft.com/en-us/library/system.diagnostics.process.aspx.
                    Process proc = new Process();

                    // Proceed with EMS initialization.
                    if (InitializeProcess(proc, strArgs, boolExchange2013Installed, boolOutputForOrf) == true)
                    {
                        // The helper's own exit code is relayed, so a helper returning 255 looks
                        // the same as a launcher error.
                        if (RunProcess(proc, boolOutputForOrf) == true)
                            // We're done. Return the proper exit code back.
                            Environment.ExitCode = proc.ExitCode;
                        else
                            Environment.ExitCode = (int)ToolExitCodes.Error;
                    }    // end if
                    else
                        Environment.ExitCode = (int)ToolExitCodes.Error;

                }    // end try
                catch (Exception exc)
                {
                    // This fallback prints plain text even in ORF mode, unlike LogError.
                    Console.WriteLine(String.Format("ERROR: Type {0}, message: {1}", exc.GetType().Name, exc.Message));

                    Console.WriteLine(exc.StackTrace);

                    Environment.ExitCode = (int)ToolExitCodes.Error;
                }    // end catch
            }    // end if
            else
                Environment.ExitCode = (int)ToolExitCodes.Error;
        }    // end method

    } // end class
} // end namespace
