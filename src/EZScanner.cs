/*
 * Reads command-line flags and a settings file path, configures one shared Scanner, then either
 * opens the scan form or runs one unattended scan. Flags go into the static MyMessages switches,
 * which decide whether later errors go to the console or a message box, so they are parsed before
 * anything can report. After the settings load, optional logging starts, then StartUp chooses the
 * device and negotiates feeder and duplex, in that order; any failure is reported and ends the
 * program.
 */
using System.Runtime.InteropServices;
using System.Web;
using System.Windows.Forms;
using System.IO;
using System;
using System.Drawing.Imaging;
using EZScanner;
using System.Reflection;
using DTI.ImageMan.Twain;

namespace EZScanner
{
    static class Program
    {
        /// <summary>
        /// Main calls it unless -s was given, and always when there are no arguments, so message
        /// boxes become the only output.
        /// </summary>
        [DllImport("kernel32.dll")]  //for no console window
        static extern bool FreeConsole();

        


        [STAThread]
        static void Main(string[] args)
        {
            MyMessages.consoleApp = false;
            // Unhandled exceptions on the UI thread go to Application_ThreadException, which
            // reports and exits.
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Scanner scanner = new Scanner();
            scanner.RegistrationKey = "YOUR-IMAGEMAN-REGISTRATION-KEY";  //imageman registration key
            StartUp startup = new StartUp(ref scanner);

            // A leading -s only prints the version to the console and exits before any settings
            // are read; -s in a later position just turns on console output.
            if (args.Length > 0 && args[0] == "-s")
            {
                MyMessages.consoleApp = true;
                showVersionOnly();
                return;
            }

            if (args.Length > 0)
            {

                // Every argument that is not a flag is joined with single spaces, rebuilding a
                // path the shell split: My, Settings.xml, -m gives My Settings.xml with success
                // messages on.
                string sFileName = "";
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])  //for no console window option flags
                    {
                        case "-s":
                            MyMessages.consoleApp = true;
                            break;
                        case "-w":
                            MyMessages.webBackground = true;
                            break;
                        case "-m":
                            MyMessages.SuccessMsg = true;
                            break;
                        default:
                            if (i == 0)
                            {
                                sFileName = args[i];
                            }
                            else
                            {
                                sFileName = sFileName + " " + args[i];
                            }
                            break;
                    }

                }

                if (!MyMessages.consoleApp)
                    FreeConsole();

                // Trim removes the leading space left when the first argument was a flag, e.g. -w
                // a.xml builds " a.xml".
                sFileName = sFileName.Trim();
                // A failed read was already reported by SetPropertiesFromXML, so the program just
                // ends.
                if (!scanner.SetPropertiesFromXML(sFileName))
                    return;

                string strLogFile = "";
                // If the log cannot be created, the error is shown and the run continues without
                // logging.
                if (scanner.UseLog)
                {
                    strLogFile = Utilities.StripFileName(scanner.OutputFile);
                    strLogFile = System.IO.Path.GetTempPath();
                    strLogFile += "\\ScanLog.txt";

                    try
                    {
                        scanner.InitializeLogging(strLogFile);
                    }
                    catch (Exception ex)
                    {
                        MyMessages.msgBox(ex.Message, "Error Scanning: " + ex.Message);
                    }
                }

                if (scanner.ShowDevicesOnly)
                {

                    startup.ShowDevices();
                    return;
                }

                try
                {
                    startup.SetDriver();
                }
                catch (Exception ex)
                {
                    // Cancelling the scanner choice ends the program silently; other failures are
                    // reported.
                    if (ex.Message != "Cancel Select Scanner")
                        MyMessages.msgBox(ex.Message, "Error Scanning: No SANE scanning devices found!");
                    return;
                }

                try
                {
                    startup.CheckCapabilities();
                }
                catch (Exception ex)
                {
                    MyMessages.msgBox(ex.Message, "Error Scanning: " + ex.Message);
                    return;
                }

            }
            else  //no file names
            {
                FreeConsole();
                showVersionOnly();
                return;
            }


            // Example: NumberOfPages 3 with UseADF2 false opens the form, while 1 or -1 without
            // the feeder scans once with no form.
            if (scanner.ShowForm | (scanner.NumberOfPages > 1 & !scanner.UseADF2))
            {
                Application.Run(new EZscanner.ScanForm(ref scanner));
            }
            else  //autoscan, autofeed, else
            {
                // The variable is not read again, but the constructor subscribes NoForm to the
                // scanner's events, and those handlers save, upload and open the request.
                NoForm noform = new NoForm(ref scanner);
                if (scanner.UseADF2)
                {
                    try
                    {
                        // With the feeder, the job is finished when the scanner raises
                        // ScanJobComplete.
                        scanner.ScanAll2();
                    }
                    catch (Exception ex)
                    {
                        MyMessages.msgBox(ex.Message, "Error Scanning: " + ex.Message);
                        return;
                    }

                }
                else
                {

                    try
                    {
                        scanner.ScanOne();
                    }
                    catch (Exception ex)
                    {
                        MyMessages.msgBox(ex.Message, "Error Scanning: " + ex.Message);
                        return;
                    }

                }//end autoscan else

            }//end no form
        }

        private static void showVersionOnly()
        {
            string sMsg = "Current PelteVik version: " + Assembly.GetExecutingAssembly().GetName().Version;
            if (MyMessages.consoleApp)
            {
                Console.WriteLine(sMsg);
                return;
            }

            MessageBox.Show(sMsg);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            return;
        }

        /// <summary>
        /// An exception whose message is Exiting closes the program without a message; any other
        /// shows a generic error first.
        /// </summary>
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            if (e.Exception.Message != "Exiting")
            {
                string sErr = "Unhandled Error!";
                MyMessages.msgBox(sErr, "Error Scanning: " + sErr);
            }

            Application.Exit();
        }

    }

    static class Utilities
    {

        /// <summary>
        /// These helpers turn an exception into false or an empty string, so callers need no try
        /// block.
        /// </summary>
        public static bool DirExists(string sDirName)
        {
            try
            {
                return Directory.Exists(sDirName);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public static bool FileExists(string sPathName)
        {
            try
            {
                return File.Exists(sPathName);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public static string StripFileName(string sPathName)
        {
            try
            {
                return Path.GetDirectoryName(sPathName);
            }
            catch (Exception ex)
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Adds nothing to TwainControl; Scanner derives from it.
    /// </summary>
    public class ExtendedScanner:TwainControl
    {
        public ExtendedScanner()
        {
        }
    }
}
