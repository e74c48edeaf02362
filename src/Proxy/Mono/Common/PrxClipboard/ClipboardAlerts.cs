namespace Proxy.Mono.Common.PrxClipboard {
    using System.Text;
    using AppKit;
    using Foundation;

    /// <summary>
    /// Gathers the files that could not be pasted and shows them together in one alert.
    /// </summary>
    public class ClipboardAlerts : NSObject {
        public int nAlerts_ = 0;
        private readonly StringBuilder text_ = new StringBuilder();

        public void AddFileAlert(string filename, int hr) {
            text_.AppendLine(string.Format("{0} (error 0x{1:x8})", filename, hr));
            nAlerts_++;
        }

        /// <summary>Shows the gathered errors, if any, and starts a new list.</summary>
        public void RunModal() {
            if (nAlerts_ == 0)
                return;
            var alert = new NSAlert {
                MessageText = "Some files could not be pasted",
                InformativeText = text_.ToString().TrimEnd(),
                AlertStyle = NSAlertStyle.Warning
            };
            alert.AddButton("OK");
            nAlerts_ = 0;
            text_.Clear();
            alert.RunModal();
        }
    }
}
