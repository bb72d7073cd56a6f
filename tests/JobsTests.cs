/*
 * Runs PelteVik.exe under mono from end to end. Each test gets its own work folder and a Python
 * upload server on a free loopback port. It writes a settings XML that points the output file,
 * upload URL and request URL at that folder and server, then checks the program's output, the
 * uploaded TIFF and the server's request log. The static constructor prepares the environment and
 * the picture that every child process shares. The last tests drive the device dialog and the scan
 * window in-process, answering modal dialogs from a timer.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using EZScanner;
using Xunit;

// Runs the jobs of PelteVik.exe under Mono against SANE's virtual devices and stubs/upload_server.py.
public class JobsTests : IDisposable
{
    /// <summary>
    /// Build output folder: PelteVik.exe runs from here, and the "../../../../stubs" paths climb
    /// from it to the stubs folder.
    /// </summary>
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly StringBuilder requests = new StringBuilder();
    readonly Process server;
    readonly int port;

    static JobsTests()
    {
        // Child processes inherit these variables, so both mono and the scanimage it starts see
        // them; the trailing colon lets SANE also search its default config folders after the
        // stubs one.
        Environment.SetEnvironmentVariable("SANE_CONFIG_DIR", Path.GetFullPath(Path.Combine(Dir, "../../../../stubs/sane")) + ":");
        Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
        // A binary PPM of 40 by 30 pixels: 1200 pixels of 3 bytes each follow the header, all the
        // colour (200, 10, 10) that the flatbed test expects back from pnm:0.
        File.WriteAllBytes("/tmp/input.ppm", Encoding.ASCII.GetBytes("P6\n40 30\n255\n").Concat(Enumerable.Repeat(new byte[] { 200, 10, 10 }, 1200).SelectMany(b => b)).ToArray());
    }

    public JobsTests()
    {
        Directory.CreateDirectory(work + "/up");
        // Binding port 0 lets the system pick a free port, which is released again so the upload
        // server can bind it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        server = Process.Start(new ProcessStartInfo("python3", "../../../../stubs/upload_server.py " + port + " " + work + "/up") { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true });
        // Each line the server prints is one request, such as "POST /upload", gathered on a
        // background thread.
        server.OutputDataReceived += (s, e) => requests.AppendLine(e.Data);
        server.BeginOutputReadLine();
        // Waits up to 100 tries of 50 ms for the server to accept connections; if it never does,
        // the loop just ends.
        for (int i = 0; i < 100; i++)
        {
            try { new TcpClient("127.0.0.1", port).Close(); break; }
            catch (SocketException) { System.Threading.Thread.Sleep(50); }
        }
    }

    public void Dispose()
    {
        if (!server.HasExited)
            server.Kill();
    }

    string Requests()
    {
        // The server is killed first so its output ends; WaitForExit without a timeout also waits
        // for the redirected output to be fully read, so requests is complete.
        server.Kill();
        server.WaitForExit();
        return requests.ToString();
    }

    string Settings(string device, long pages, bool adf, string more = "")
    {
        string file = work + "/my settings.xml";
        // The more text lands between UseADF2 and OutputFile, so "<broken" makes the whole file
        // invalid XML.
        File.WriteAllText(file, "<Settings><Device>" + device + "</Device><NumberOfPages>" + pages + "</NumberOfPages><UseADF2>" + adf
            + "</UseADF2>" + more + "<OutputFile>" + work + "/scan.tif</OutputFile><UploadUrl>http://127.0.0.1:" + port
            + "/upload</UploadUrl><RequestUrl>http://127.0.0.1:" + port + "/request/new</RequestUrl></Settings>");
        return file;
    }

    static string Run(string args)
    {
        using (Process p = Process.Start(new ProcessStartInfo("mono", "PelteVik.exe " + args) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output.Trim();
        }
    }

    Image Uploaded()
    {
        // The server stores the upload under up/ with the output file's name, scan.tif.
        return Image.FromFile(work + "/up/scan.tif");
    }

    [Fact]
    public void VersionIsPrintedWithDashS()
    {
        Assert.Equal("Current PelteVik version: 1.0.0.0", Run("-s"));
    }

    [Fact]
    public void FeederJobUploadsEveryPageOpensTheRequestAndLogsTheSteps()
    {
        Assert.Equal("Image successfully scanned and uploaded", Run(Settings("test:0", 3, true, "<UseLog>true</UseLog>") + " -s -m -w"));
        Assert.Equal(3, Uploaded().GetFrameCount(FrameDimension.Page));
        Assert.True(File.ReadAllBytes(work + "/scan.tif").SequenceEqual(File.ReadAllBytes(work + "/up/scan.tif")));
        // Carriage returns are dropped so only the order matters: the upload, then the request.
        Assert.Equal("POST /upload\nGET /request/new", Requests().Trim().Replace("\r", ""));
        string log = File.ReadAllText("/tmp/ScanLog.txt");
        foreach (string step in new[] { "Settings read", "Device test:0", "Page 3 scanned", "3 pages saved", "uploaded", "Request opened" })
            Assert.Contains(step, log);
    }

    [Fact]
    public void FeederJobWithNoCountScansTheWholeFeeder()
    {
        Assert.Equal("Image successfully scanned and uploaded", Run(Settings("test:0", -1, true) + " -s -m -w"));
        // A count of -1 scans everything in the feeder; the test device delivers 10 sheets.
        Assert.Equal(10, Uploaded().GetFrameCount(FrameDimension.Page));
    }

    [Fact]
    public void FlatbedPageIsThePictureAtItsSize()
    {
        Assert.Equal("", Run("-w " + Settings("pnm:0", 1, false) + " -s"));
        Bitmap page = (Bitmap)Uploaded();
        Assert.Equal(new Size(40, 30), page.Size);
        Assert.Equal(Color.FromArgb(200, 10, 10), page.GetPixel(5, 5));
        Assert.Contains("GET /request/new", Requests());
    }

    [Theory]
    [InlineData("test:0", 12, true, "", "Error Scanning: Not enough paper in the document feeder")]
    [InlineData("test:0", 3, true, "<UseDuplex2>true</UseDuplex2>", "Error Scanning: CAP_DUPLEXENABLED is not supported by test:0")]
    [InlineData("nosuch:0", 1, false, "", "Error Scanning: No SANE scanning devices found!")]
    [InlineData("test:0", 1, false, "<broken", "Error Scanning: Settings file ")]
    public void FailedJobsAreReportedAndUploadNothing(string device, long pages, bool adf, string more, string error)
    {
        // StartsWith, because the settings-file message goes on past the text given.
        Assert.StartsWith(error, Run(Settings(device, pages, adf, more) + " -s -m -w"));
        Assert.Empty(Directory.GetFiles(work + "/up"));
    }

    static void AnswerDialog(Action<Form, ListBox> answer)
    {
        // ShowDialog blocks the test, but the modal loop still runs this timer; each tick looks
        // for the newest open form holding a ListBox, and once it finds one the timer stops and
        // the answer acts on it.
        Timer timer = new Timer();
        timer.Tick += (s, e) =>
        {
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Controls.OfType<ListBox>().Any());
            if (dialog == null)
                return;
            timer.Stop();
            answer(dialog, dialog.Controls.OfType<ListBox>().First());
        };
        timer.Start();
    }

    [Fact]
    public void DeviceDialogListsEveryDeviceAndSetsTheChoice()
    {
        Scanner scanner = new Scanner();
        StartUp startup = new StartUp(ref scanner);
        object[] listed = null;
        AnswerDialog((dialog, list) => { listed = list.Items.Cast<object>().ToArray(); dialog.Close(); });
        startup.ShowDevices();
        Assert.Equal(new object[] { "pnm:0", "pnm:1", "test:0", "test:1" }, listed);

        AnswerDialog((dialog, list) => dialog.CancelButton.PerformClick());
        // Cancelling the dialog makes SetDriver throw instead of returning.
        Assert.Equal("Cancel Select Scanner", Assert.Throws<Exception>(() => startup.SetDriver()).Message);

        AnswerDialog((dialog, list) => { list.SelectedItem = "test:1"; dialog.AcceptButton.PerformClick(); });
        startup.SetDriver();
        Assert.Equal("test:1", scanner.Device);
    }

    [Theory]
    [InlineData("pnm:0", 2, false, 2)]
    [InlineData("test:0", 3, true, 1)]
    public void WindowScansUntilTheCountThenUploads(string device, long pages, bool adf, int clicks)
    {
        Scanner scanner = new Scanner();
        Assert.True(scanner.SetPropertiesFromXML(Settings(device, pages, adf)));
        StartUp startup = new StartUp(ref scanner);
        startup.SetDriver();
        startup.CheckCapabilities();
        MyMessages.webBackground = MyMessages.consoleApp = true;
        using (Form form = new EZscanner.ScanForm(ref scanner))
        {
            form.Show();
            // The flatbed scans one page per click, so 2 clicks for 2 pages; the feeder scans all
            // 3 in one click.
            for (int i = 0; i < clicks; i++)
                form.Controls.OfType<Button>().Single().PerformClick();
            Assert.Contains("Page " + pages + " of " + pages, form.Controls.OfType<Label>().Single().Text);
        }
        // Once the count is met, the upload happens during the clicks themselves, so it exists
        // after the window closes.
        Assert.Equal((int)pages, Uploaded().GetFrameCount(FrameDimension.Page));
    }
}
