using System.Windows.Forms;

namespace CalraDex {
    internal sealed partial class MainWindow : Form {
        /// <summary>"取消连接": stops the device-link polling and goes back without signing in.</summary>
        private void KeepSignedOut() {
            if (accountLinkCancellation != null) accountLinkCancellation.Cancel();
            Home();
        }
    }
}
