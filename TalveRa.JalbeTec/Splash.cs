using System.Drawing;
using System.Windows.Forms;

namespace TalveRa.JalbeTec
{
    /// <summary>
    /// Start-up splash window, shown on the main thread in interactive runs. Every member does
    /// nothing when no splash is shown (command-line runs, or after CloseForm).
    /// </summary>
    internal class Splash : Form
    {
        private static Splash splash;
        private readonly Label lblStatus;

        private Splash()
        {
            FormBorderStyle = FormBorderStyle.FixedSingle;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(400, 100);
            Text = "CM Web Shop Link";
            Controls.Add(new Label { Text = "TalveRa - CM Web Shop Link", Font = new Font(Font.FontFamily, 14F, FontStyle.Bold), Location = new Point(12, 20), Size = new Size(376, 30) });
            lblStatus = new Label { Location = new Point(12, 64), Size = new Size(376, 20) };
            Controls.Add(lblStatus);
        }

        public static void ShowSplashScreen()
        {
            if (splash != null) return;
            splash = new Splash();
            splash.Show();
            Paint();
        }

        /// <summary>Start-up keeps the main thread busy, so the splash paints now what it shows.</summary>
        private static void Paint()
        {
            splash.Refresh();
            Application.DoEvents();
        }

        public static void StatusUpdate(string message)
        {
            if (splash == null || splash.IsDisposed) return;
            splash.lblStatus.Text = message;
            Paint();
        }

        public static void HideForm()
        {
            if (splash != null && !splash.IsDisposed) splash.Hide();
        }

        public static void UnHideForm()
        {
            if (splash == null || splash.IsDisposed) return;
            splash.Show();
            Paint();
        }

        public static void CloseForm()
        {
            if (splash == null) return;
            if (!splash.IsDisposed)
            {
                splash.Close();
                splash.Dispose();
            }
            splash = null;
        }
    }
}
