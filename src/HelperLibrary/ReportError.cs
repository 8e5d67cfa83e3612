using System.Threading;
using System.Windows.Forms;

namespace HelperLibrary
{
    /// <summary>
    /// Holds the error text that the error dialog's Copy to Clipboard button copies.
    /// </summary>
    public class ReportError
    {
        public string Error { get; set; }

        /// <summary>
        /// Puts Error on the clipboard. The clipboard needs an STA thread, so from any other
        /// thread the copy runs on a short STA thread, waited for.
        /// </summary>
        public void CopyToClipboard()
        {
            if (string.IsNullOrEmpty(Error))
            {
                return;
            }
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                Clipboard.SetText(Error);
                return;
            }
            Thread thread = new Thread(() => Clipboard.SetText(Error));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }
    }
}
