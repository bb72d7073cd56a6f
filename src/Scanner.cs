using DTI.ImageMan.Twain;
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web;

namespace EZScanner
{
    class StartUp
    {

        Scanner scanner;

        internal StartUp(ref Scanner scanner)
        {
            this.scanner = scanner;
        }

        /// <summary>
        /// MaxPages is set before negotiating, so it holds the configured count whether or not the
        /// capability calls throw.
        /// </summary>
        internal void CheckCapabilities()
        {
            // The cast assumes NumberOfPages fits in an int. The -1 for no fixed count passes
            // through unchanged.
            scanner.MaxPages = (int)scanner.NumberOfPages;
            CheckAutoFeed();
            CheckDuplex();
        }

        internal void CheckAutoFeed()
        {
            scanner.NegotiateCapability(Capabilities.CAP_AUTOFEED, scanner.UseADF2);
        }

        internal void CheckDuplex()
        {
            scanner.NegotiateCapability(Capabilities.CAP_DUPLEXENABLED, scanner.UseDuplex2);
        }

        internal void ShowDevices()
        {
            scanner.SelectScanner();
        }

        internal void SetDriver()
        {
            scanner.SetDriver();
        }

    }

    internal static class Globals
    {

        private static string m_sFileName = "";
        private static string m_sImageFormat = "";
        private static string m_sOutputFile = "";

        public static string FileName
        {
            get
            {
                return m_sFileName;
            }
            set
            {
                m_sFileName = value;
            }
        }

        public static string ImageFormat
        {
            get
            {
                return m_sImageFormat;
            }
            set
            {
                m_sImageFormat = value;
            }
        }

        public static string OutputFile
        {
            get
            {
                return m_sOutputFile;
            }
            set
            {
                m_sOutputFile = value;
            }
        }

    }

    /// <summary>
    /// Runs a scan with no window. Its handlers save and upload the pages as soon as the page count
    /// is met or the feeder job ends.
    /// </summary>
    class NoForm
    {
        private Scanner scanner;

        internal NoForm(ref Scanner scanner)
        {
            this.scanner = scanner;
            scanner.PageScanned2 += new Scanner.PageScannedEventHandler(scanner_PageScanned);
            scanner.ScanJobComplete += new Scanner.CompletedScanJobEvenHandler(scanner_ScanJobComplete);
        }

        /// <summary>
        /// Handles each finished page. In feeder mode it does nothing, because the whole batch is
        /// saved and uploaded once in scanner_ScanJobComplete.
        /// </summary>
        private void scanner_PageScanned(short PagesScanned)
        {
            if (scanner.UseADF2)
                return;

            // A NumberOfPages of -1 means no fixed count, so every page triggers a save and
            // upload. With a count, this fires only when the count is reached, e.g. page 3 of 3.
            if (PagesScanned == scanner.NumberOfPages || scanner.NumberOfPages == -1)
            {
                scanner.SaveAll();
                scanner.HttpUploadTiff();
                scanner.OpenRequestNew();
                if (MyMessages.SuccessMsg && MyMessages.consoleApp)
                {
                    Console.WriteLine("Image successfully scanned and uploaded");
                }
            }
        }

        /// <summary>
        /// Runs when a feeder job ends. Checks the page count before saving, so a short batch is
        /// reported and not uploaded.
        /// </summary>
        private void scanner_ScanJobComplete()
        {
            // With a fixed count, fewer pages than expected means the feeder ran out, e.g. 2 of 3
            // scanned. With -1 any number of pages is accepted.
            if (scanner.NumberOfPages != -1 && scanner.PagesScanned != scanner.NumberOfPages)
            {
                string sErr = "Not enough paper in the document feeder";
                MyMessages.msgBox(sErr, "Error Scanning: " + sErr);
                return;
            }
            // Only reached with NumberOfPages -1 or 0, so an empty feeder is reported here and
            // nothing is saved.
            if (scanner.PagesScanned == 0)
            {
                string sErr = "No paper in the document feeder";
                MyMessages.msgBox(sErr, "Error Scanning: No Documents in Automatic Feeder");
                return;
            }
            // Save first, then upload, then OpenRequestNew, the same order as in
            // scanner_PageScanned.
            scanner.SaveAll();
            scanner.HttpUploadTiff();
            scanner.OpenRequestNew();
            if (MyMessages.SuccessMsg && MyMessages.consoleApp)
            {
                Console.WriteLine("Image successfully scanned and uploaded");
            }
        }

    }

    internal static class MyMessages
    {
        private static bool m_bConsole;
        private static bool m_bWebBackground;
        private static bool m_bSuccessMsg;

        public static bool consoleApp
        {
            get
            {
                return m_bConsole;
            }
            set
            {
                m_bConsole = value;
            }
        }

        public static bool webBackground
        {
            get
            {
                return m_bWebBackground;
            }
            set
            {
                m_bWebBackground = value;
            }
        }

        public static bool SuccessMsg
        {
            get
            {
                return m_bSuccessMsg;
            }
            set
            {
                m_bSuccessMsg = value;
            }
        }

        /// <summary>
        /// Console mode prints consoleMsg; otherwise winMsg goes to a message box. The two texts
        /// can differ, so both are passed.
        /// </summary>
        public static void msgBox(string winMsg, string consoleMsg)
        {
            if (m_bConsole)
            {
                Console.WriteLine(consoleMsg);
                return;
            }
            MessageBox.Show(winMsg);
        }

    }

    
}
