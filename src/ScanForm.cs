using System;
using System.Windows.Forms;
using EZScanner;

namespace EZscanner
{
    /// <summary>
    /// The scan window. Each click of Scan scans the next page, or the feeder's batch; the NoForm it
    /// holds saves, uploads and opens the request when the count is met, by the same rule as without
    /// a window.
    /// </summary>
    public class ScanForm : Form
    {
        private Scanner scanner;
        private Button btnScan = new Button();
        private Label lblPages = new Label();
        private PictureBox picPage = new PictureBox();

        public ScanForm(ref Scanner scanner)
        {
            this.scanner = scanner;
            scanner.PageScanned2 += new Scanner.PageScannedEventHandler(scanner_PageScanned);
            new NoForm(ref scanner);
            Text = "PelteVik";
            btnScan.Text = "Scan";
            btnScan.Dock = DockStyle.Top;
            btnScan.Click += new EventHandler(btnScan_Click);
            lblPages.Dock = DockStyle.Top;
            picPage.Dock = DockStyle.Fill;
            picPage.SizeMode = PictureBoxSizeMode.Zoom;
            Controls.AddRange(new Control[] { picPage, lblPages, btnScan });
        }

        private void btnScan_Click(object sender, EventArgs e)
        {
            if (scanner.UseADF2)
                scanner.ScanAll2();
            else
                scanner.ScanOne();
        }

        private void scanner_PageScanned(short PagesScanned)
        {
            lblPages.Text = "Page " + PagesScanned + " of " + scanner.NumberOfPages;
            picPage.Image = scanner.Pages[PagesScanned - 1];
        }
    }
}
