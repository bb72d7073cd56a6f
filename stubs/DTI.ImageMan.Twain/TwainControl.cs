// Stands in for the commercial DTI.ImageMan.Twain TWAIN library, which no registry serves: it holds
// only the members PelteVik calls and hands the scanning on to SANE's scanimage (Debian's sane-utils).
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DTI.ImageMan.Twain
{
    public enum Capabilities
    {
        CAP_AUTOFEED,
        CAP_DUPLEXENABLED
    }

    public delegate void PageAcquiredEventHandler(Image page);

    public class TwainControl
    {
        private const string Feeder = "Automatic Document Feeder";
        private string source = Feeder;

        /// <summary>Kept as given: the stand-in checks and unlocks nothing with it.</summary>
        public string RegistrationKey { get; set; }

        /// <summary>The most sheets a feeder job scans; -1 scans all.</summary>
        public int MaxPages { get; set; } = -1;

        public string Device { get; set; } = "";

        public event PageAcquiredEventHandler PageAcquired;
        public event Action JobComplete;

        public string[] Devices
        {
            get
            {
                return ScanImage("-f \"%d%n\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>Lists the devices in a dialog; true when one was chosen.</summary>
        public bool SelectScanner()
        {
            using (Form dialog = new Form())
            {
                ListBox list = new ListBox();
                list.Dock = DockStyle.Fill;
                list.Items.AddRange(Devices);
                Button ok = new Button();
                ok.Text = "OK";
                ok.Dock = DockStyle.Bottom;
                ok.DialogResult = DialogResult.OK;
                Button cancel = new Button();
                cancel.Text = "Cancel";
                cancel.Dock = DockStyle.Bottom;
                cancel.DialogResult = DialogResult.Cancel;
                dialog.Text = "Select Scanner";
                dialog.Controls.AddRange(new Control[] { list, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog() != DialogResult.OK || list.SelectedItem == null)
                    return false;
                Device = (string)list.SelectedItem;
                return true;
            }
        }

        /// <summary>False when the device does not offer what is asked for.</summary>
        public bool SetCapability(Capabilities capability, bool value)
        {
            if (!value)
                return true;
            string line = ScanImage("-d \"" + Device + "\" -A").Split('\n').FirstOrDefault(l => l.Trim().StartsWith("--source "));
            string[] sources = line == null ? new string[0] : line.Trim().Substring(9).Split('[')[0].Trim().Split('|');
            if (capability == Capabilities.CAP_AUTOFEED)
                return sources.Contains(Feeder);
            source = sources.FirstOrDefault(s => s.Contains("Duplex"));
            return source != null;
        }

        /// <summary>Scans one page from the device's default source.</summary>
        public Image Scan()
        {
            string file = Path.GetTempFileName();
            ScanImage("-d \"" + Device + "\" --format=png -o \"" + file + "\"");
            return ReadPage(file);
        }

        /// <summary>Scans the sheets in the feeder, at most MaxPages, a PageAcquired each, then JobComplete.</summary>
        public void ScanBatch()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            ScanImage("-d \"" + Device + "\" --source \"" + source + "\" --format=png --batch=\"" + folder + "/p%d.png\""
                + (MaxPages > 0 ? " --batch-count=" + MaxPages : ""));
            for (int i = 1; File.Exists(folder + "/p" + i + ".png"); i++)
                PageAcquired?.Invoke(ReadPage(folder + "/p" + i + ".png"));
            Directory.Delete(folder);
            JobComplete?.Invoke();
        }

        private static Image ReadPage(string file)
        {
            Image page = Image.FromStream(new MemoryStream(File.ReadAllBytes(file)));
            File.Delete(file);
            return page;
        }

        /// <summary>Runs scanimage; exit code 7 is SANE's "no more documents", the end of a feeder job.</summary>
        private static string ScanImage(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("scanimage", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0 && process.ExitCode != 7)
                    throw new Exception("scanimage: " + error.Result.Trim());
                return output;
            }
        }
    }
}
