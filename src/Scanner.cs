/*
 * Runs one scan job: SetPropertiesFromXML fills the Scanner from one XML element per setting,
 * StartUp picks the device and negotiates feeder and duplex, and every page passes through AddPage
 * into Pages, raising PageScanned2. NoForm reacts to that event, or to ScanJobComplete in feeder
 * mode, by writing all pages into one multi-page TIFF, uploading it and opening the request URL.
 * Globals holds the settings path and output file as static state, and MyMessages holds the output
 * switches that send each message to the console or a message box. Logging is optional and only
 * works after InitializeLogging succeeds.
 */
using BitMiracle.LibTiff.Classic;
using DTI.ImageMan.Twain;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Xml;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web;

namespace EZScanner
{
    /// <summary>
    /// Forwards each setup step to the shared Scanner; Program calls SetDriver before
    /// CheckCapabilities.
    /// </summary>
    class StartUp
    {

        Scanner scanner;

        internal StartUp(ref Scanner scanner)
        {
            this.scanner = scanner;
        }

        internal void CheckCapabilities()
        {
            // The page count is narrowed to int, so -1 stays -1; autofeed is negotiated before
            // duplex, and the first refusal throws, so duplex is then not tried.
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

    /// <summary>
    /// Static store: Scanner.OutputFile is backed here, so every Scanner instance shares it, and
    /// FileName keeps the settings path for the log.
    /// </summary>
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
    /// Finishes an unattended run: without the feeder from the page event, with the feeder from job
    /// completion.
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

        private void scanner_PageScanned(short PagesScanned)
        {
            if (scanner.UseADF2)
                return;

            // Example: NumberOfPages 2 saves after the second page; -1 saves after the first,
            // since the count is then not compared.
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

        private void scanner_ScanJobComplete()
        {
            // Checks in order: a fixed page count that was not reached, then no pages at all,
            // which is the only check that applies when NumberOfPages is -1.
            if (scanner.NumberOfPages != -1 && scanner.PagesScanned != scanner.NumberOfPages)
            {
                string sErr = "Not enough paper in the document feeder";
                MyMessages.msgBox(sErr, "Error Scanning: " + sErr);
                return;
            }
            if (scanner.PagesScanned == 0)
            {
                string sErr = "No paper in the document feeder";
                MyMessages.msgBox(sErr, "Error Scanning: No Documents in Automatic Feeder");
                return;
            }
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
    /// Callers put an Error Scanning prefix only on the console text, so msgBox takes the box text
    /// and the console text separately.
    /// </summary>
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

    /// <summary>
    /// The scanner as the program drives it. Its settings come from the XML settings file, one
    /// element a setting named as its property, and it keeps the pages of the job until SaveAll.
    /// </summary>
    public class Scanner : ExtendedScanner
    {
        public delegate void PageScannedEventHandler(short PagesScanned);
        public delegate void CompletedScanJobEvenHandler();

        /// <summary>
        /// PageScanned2 carries the running page count after each page is added; ScanJobComplete is
        /// raised when the base JobComplete fires, after logging.
        /// </summary>
        public event PageScannedEventHandler PageScanned2;
        public event CompletedScanJobEvenHandler ScanJobComplete;

        private string logFile;

        public Scanner()
        {
            // Pages that arrive through PageAcquired go through AddPage, just as ScanOne's page
            // does.
            PageAcquired += new PageAcquiredEventHandler(AddPage);
            JobComplete += delegate
            {
                Log("Feeder job complete");
                ScanJobComplete?.Invoke();
            };
        }

        /// <summary>
        /// AddPage appends and SaveAll does not clear, so each SaveAll writes every page collected
        /// so far.
        /// </summary>
        public List<Image> Pages { get; } = new List<Image>();
        public short PagesScanned { get; private set; }
        public long NumberOfPages { get; set; }
        public bool UseADF2 { get; set; }
        public bool UseDuplex2 { get; set; }
        public bool ShowForm { get; set; }
        public bool ShowDevicesOnly { get; set; }
        public bool UseLog { get; set; }
        public string UploadUrl { get; set; }
        public string RequestUrl { get; set; }

        public string OutputFile
        {
            get
            {
                return Globals.OutputFile;
            }
            set
            {
                Globals.OutputFile = value;
            }
        }

        public bool SetPropertiesFromXML(string sFileName)
        {
            Globals.FileName = sFileName;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(sFileName);
                // A missing element reads as an empty string, and only the text true in any letter
                // case counts as set, so yes or 1 read as false.
                Func<string, string> setting = name => doc.DocumentElement[name] == null ? "" : doc.DocumentElement[name].InnerText.Trim();
                Func<string, bool> flag = name => setting(name).ToLower() == "true";
                // NumberOfPages is the one required value: missing or non-numeric text makes
                // long.Parse throw, which is reported before false is returned.
                NumberOfPages = long.Parse(setting("NumberOfPages"));
                UseADF2 = flag("UseADF2");
                UseDuplex2 = flag("UseDuplex2");
                ShowForm = flag("ShowForm");
                ShowDevicesOnly = flag("ShowDevicesOnly");
                UseLog = flag("UseLog");
                OutputFile = setting("OutputFile");
                // An empty Device makes SetDriver ask the user to choose.
                Device = setting("Device");
                UploadUrl = setting("UploadUrl");
                RequestUrl = setting("RequestUrl");
                return true;
            }
            catch (Exception ex)
            {
                string sErr = "Settings file " + sFileName + " can not be read: " + ex.Message;
                MyMessages.msgBox(sErr, "Error Scanning: " + sErr);
                return false;
            }
        }

        public void InitializeLogging(string sLogFile)
        {
            // The file is created or emptied first; logFile is set only after that succeeds, so a
            // failed write leaves Log a no-op.
            File.WriteAllText(sLogFile, "");
            logFile = sLogFile;
            Log("Settings read from " + Globals.FileName);
        }

        private void Log(string sMsg)
        {
            // Each line starts with the local time.
            if (logFile != null)
                File.AppendAllText(logFile, DateTime.Now + " " + sMsg + Environment.NewLine);
        }

        /// <summary>
        /// Uses the device named in the settings, or with no name lets the user choose one.
        /// </summary>
        public void SetDriver()
        {
            string[] devices = Devices;
            // Order of checks: no devices at all, then no name given, which opens the selection,
            // then a name that is not listed.
            if (devices.Length == 0)
                throw new Exception("No SANE scanning devices found!");
            if (Device == "")
            {
                if (!SelectScanner())
                    throw new Exception("Cancel Select Scanner");
            }
            else if (!devices.Contains(Device))
                throw new Exception("Scanner " + Device + " not found");
            Log("Device " + Device);
        }

        public void NegotiateCapability(Capabilities capability, bool bValue)
        {
            // The message names the capability; CheckCapabilities lets it reach Main, which
            // reports it and exits.
            if (!SetCapability(capability, bValue))
                throw new Exception(capability + " is not supported by " + Device);
            Log(capability + " " + bValue);
        }

        public void ScanOne()
        {
            // Going through AddPage means NoForm's page handler sees this page.
            AddPage(Scan());
        }

        public void ScanAll2()
        {
            // In this mode NoForm saves and uploads only when ScanJobComplete is raised.
            ScanBatch();
        }

        private void AddPage(Image page)
        {
            // The page is stored and counted before the event, so a handler that calls SaveAll
            // includes it.
            Pages.Add(page);
            PagesScanned++;
            Log("Page " + PagesScanned + " scanned");
            PageScanned2?.Invoke(PagesScanned);
        }

        /// <summary>
        /// Writes every page into OutputFile as one multi-page RGB TIFF.
        /// </summary>
        public void SaveAll()
        {
            using (Tiff tiff = Tiff.Open(OutputFile, "w"))
            {
                for (int i = 0; i < Pages.Count; i++)
                {
                    int w = Pages[i].Width, h = Pages[i].Height;
                    // Redrawing into a 24-bit bitmap gives every page the same three-byte layout
                    // whatever format the scan had.
                    Bitmap page = new Bitmap(w, h, PixelFormat.Format24bppRgb);
                    using (Graphics g = Graphics.FromImage(page))
                        g.DrawImage(Pages[i], 0, 0, w, h);
                    tiff.SetField(TiffTag.IMAGEWIDTH, w);
                    tiff.SetField(TiffTag.IMAGELENGTH, h);
                    tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                    tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                    tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                    tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    // One LZW strip per page, marked as a page whose zero-based number i is given
                    // with the total Pages.Count.
                    tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
                    tiff.SetField(TiffTag.ROWSPERSTRIP, h);
                    tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                    tiff.SetField(TiffTag.PAGENUMBER, i, Pages.Count);
                    BitmapData data = page.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    // GDI+ pads each row to four bytes, so rows are copied from their stride
                    // offset: a width of 101 gives 303 bytes in a 304-byte stride.
                    byte[] row = new byte[w * 3];
                    for (int y = 0; y < h; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                        // GDI+ stores 24-bit pixels as blue, green, red; swapping bytes 0 and 2
                        // gives the red, green, blue order declared by the photometric tag.
                        for (int x = 0; x < row.Length; x += 3)
                        {
                            byte b = row[x];
                            row[x] = row[x + 2];
                            row[x + 2] = b;
                        }
                        tiff.WriteScanline(row, y);
                    }
                    page.UnlockBits(data);
                    page.Dispose();
                    // WriteDirectory ends this page, so the next SetField calls describe a new
                    // one.
                    tiff.WriteDirectory();
                }
            }
            Log(Pages.Count + " pages saved to " + OutputFile);
        }

        /// <summary>
        /// Posts OutputFile to the upload URL as a multipart form upload.
        /// </summary>
        public void HttpUploadTiff()
        {
            // UploadFile sends the file as a multipart form POST; a failure throws to the caller
            // before the log line.
            using (WebClient client = new WebClient())
                client.UploadFile(UploadUrl, OutputFile);
            Log(OutputFile + " uploaded to " + UploadUrl);
        }

        /// <summary>
        /// Opens the request URL in the browser, or with -w requests it in the background.
        /// </summary>
        public void OpenRequestNew()
        {
            // With -w the response is fetched and discarded, so no browser opens.
            if (MyMessages.webBackground)
            {
                using (WebClient client = new WebClient())
                    client.DownloadString(RequestUrl);
            }
            else if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start("xdg-open", RequestUrl);  // Mono cannot shell-execute a URL
            else
                Process.Start(RequestUrl);
            Log("Request opened: " + RequestUrl);
        }
    }

    
}
