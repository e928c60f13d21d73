/*
 * Starts the app as a single instance: a named mutex held for the whole run turns away a second
 * launch with a message box. It then sets WinForms rendering defaults and process-wide HTTP
 * settings before running the main form's message loop.
 */
using System;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

internal static class Program {
    [STAThread]
    private static void Main() {
        bool createdNew;
        // The mutex stays held until Application.Run returns and the using block ends.
        using (new Mutex(true, "LRSOneClickServer", out createdNew)) {
            if (!createdNew) {
                MessageBox.Show("LRS 一键开服已经在运行。", "LRS 一键开服");
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 |
                    SecurityProtocolType.Tls13;
            } catch {
                // This runs if the combined protocol set is rejected, leaving only TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 16;
            Application.Run(new MainForm());
        }
    }
}
