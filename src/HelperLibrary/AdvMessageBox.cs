/*
 * A modal dialog for errors and notices. A caller creates it, calls one of the Init overloads with
 * an exception or a message plus title, MessageType and log path, then calls ShowDialog and reads
 * DlgResult once it closes. Init picks the icon and the button panel, adds the retry footer for
 * two error types, and lets showMessage place the text in a label or in a scrolling rich text box.
 * A static per-icon counter rises in Load and falls in FormClosed, and ShowDialog passes the
 * current count to the static BeforeShow event, whose handlers may cancel the display. Clipboard
 * copies go through strCopy and run on an STA thread.
 */
namespace HelperLibrary
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using System.ServiceModel.Configuration;
    using System.Media;
    using System.Linq;


    /******************************************************************************/
    /*                         UTILITY FUNCTIONS                                  */
    /******************************************************************************/
    public class AdvMessageBox : Form
    {

        /// <summary>
        /// Imported for isVerticalScrollBarVisible, the only caller, to read a native window's
        /// style bits.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hWnd, int index);

        /// <summary>
        /// Reading ctl.Handle creates the native window if it does not exist yet, so this can be
        /// called before the form is shown.
        /// </summary>
        public static bool isVerticalScrollBarVisible(Control ctl)
        {
            const int WS_VSCROLL = 0x00200000;

            // -16 is the GWL_STYLE index, so the result is the window style, and the WS_VSCROLL
            // bit is set while the vertical scroll bar is displayed.
            int style = GetWindowLong(ctl.Handle, -16);
            return (style & WS_VSCROLL) > 0;
        }

        #region Private members

        private bool isDetails;
        /// <summary>
        /// Assign through the Ex property, whose setter also fills the message and details boxes.
        /// </summary>
        private Exception ex;
        private String title;
        /// <summary>
        /// Cache for StrExceptionRec. The Ex setter clears it when a different exception replaces
        /// an earlier one.
        /// </summary>
        private String strExceptionRec;
        /// <summary>
        /// Set by both Init overloads. Load, FormClosed and ShowDialog use it as the index into
        /// OpenedFormsCount, so until Init runs it holds the enum's default value.
        /// </summary>
        private AdvMessageBoxIcon iconType;
        #endregion

        #region Public members
        /// <summary>
        /// When set, the Copy button calls this instead of copying any text itself.
        /// </summary>
        public MethodInvoker CopyToClipboardInvoker;
        #endregion
        #region Protected members

        /// <summary>
        /// Set by Init and opened by the View Log link, but only if the file exists.
        /// </summary>
        private string LogFilePath = string.Empty;

        // Save original thread copy value and use
        // it in internal function which runs in the STA thread
        private string strCopy = string.Empty;

        /// <summary>
        /// These four bitmaps are static, so every box shares them once the matching property has
        /// built them.
        /// </summary>
        private static Image sysInfo;
        private static Image sysError;
        private static Image sysWarning;
        private static Image sysQuestion;
        /// <summary>
        /// Holds one live-box counter per AdvMessageBoxIcon value and is created lazily by
        /// OpenedFormsCount.
        /// </summary>
        private static int[] openedFormsCount;

        /// <summary>
        /// Added only for ErrorMsg and ErrorMsgWithIgnore. The leading space and newline put the
        /// instruction on its own line below the message.
        /// </summary>
        private string msgFooter = string.Format(" {0}Click 'Retry' to try again. If the problem continues, click 'Cancel' to abort, and then contact the EIOBoard Helpdesk.", Environment.NewLine);
        #endregion
        #region Events

        /// <summary>
        /// Event triggered before show the message box
        /// Intended to use from message box counter
        /// </summary>
        public static event System.EventHandler<AdvMessageBoxEventArgs> BeforeShow;
        #endregion
        #region Public Properties

        /// <summary>
        /// result returned from dialog
        /// </summary>
        public DialogResult DlgResult { get; set; }

        /// <summary>
        /// Return string presentation for exception (with all sibling)
        /// </summary>
        public virtual String StrExceptionRec
        {
            get
            {
                // A null Ex formats to an empty string, which fails this test again, so reads keep
                // reformatting. Setting the property to empty likewise does not stick: the next
                // read formats Ex again.
                if (String.IsNullOrEmpty(strExceptionRec))
                    strExceptionRec = PrintExceptionRec(this.Ex);
                return strExceptionRec;
            }
            set { strExceptionRec = value; }
        }

        #endregion
        #region protected Properties

        /// <summary>
        /// Stores the number of opened forms of each type
        /// </summary>
        protected static int[] OpenedFormsCount
        {
            get
            {
                // Sized by the number of enum names and indexed by the enum's integer value, so
                // each member maps to one slot only while the values run from zero without gaps.
                if (openedFormsCount == null)
                    openedFormsCount = new int[Enum.GetNames(typeof(AdvMessageBoxIcon)).Length];
                return openedFormsCount;
            }
        }
        #endregion
        #region Utility Functions

        /// <summary>
        /// Print iner exception to string
        /// </summary>
        /// <param name="ex">exception</param>
        /// <returns>string presentation of ex</returns>

        public static String PrintExceptionRec(Exception ex)
        {
            // A null exception yields an empty string without calling ExceptionEx.
            if (ex == null) return String.Empty;
            return ExceptionEx.ToStringRecursive(ex);
        }
        #endregion
        #region Methods

        /// <summary>
        /// Read by ShowDialog to fill the Count it reports through BeforeShow.
        /// </summary>
        public int GetOpenedFormsCount(AdvMessageBoxIcon type)
        {
            return OpenedFormsCount[(int)type];
        }

        protected void IncOpenedFormsCount(AdvMessageBoxIcon type)
        {
            // Called from Load and paired with the decrement in FormClosed, so each slot counts
            // boxes of that icon that have loaded and not yet closed, across all instances.
            OpenedFormsCount[(int)type]++;
        }

        protected void DecOpenedFormsCount(AdvMessageBoxIcon type)
        {
            OpenedFormsCount[(int)type]--;
        }


        public static bool LogErrorsAndMessages
        {
            get { return logErrorsAndMessages; }
            set { logErrorsAndMessages = value; }
        }

        /// <summary>
        /// Static, so it is one switch shared by every box, and it starts out true.
        /// </summary>
        private static bool logErrorsAndMessages = true;

        /// <summary>
        /// Each of the four image properties converts its system icon to a bitmap on the first read
        /// and returns the same bitmap afterwards. Assigning a value replaces the image for every
        /// box.
        /// </summary>
        public static Image SysQuestion
        {
            get
            {
                if (sysQuestion == null)
                    SysQuestion = SystemIcons.Question.ToBitmap();
                return sysQuestion;
            }
            set { sysQuestion = value; }
        }

        public static Image SysWarning
        {
            get
            {
                if (sysWarning == null)
                    sysWarning = SystemIcons.Warning.ToBitmap();
                return sysWarning;
            }
            set { sysWarning = value; }
        }

        public static Image SysError
        {
            get
            {
                if (sysError == null)
                    sysError = SystemIcons.Error.ToBitmap();
                return sysError;
            }
            set { sysError = value; }
        }

        public static Image SysInfo
        {
            get
            {
                if (sysInfo == null)
                    sysInfo = SystemIcons.Information.ToBitmap();
                return sysInfo;
            }
            set { sysInfo = value; }
        }

        /// <summary>
        /// Shows the wait cursor when enabled, the default cursor otherwise
        /// </summary>
        /// <param name="value">enable or disable</param>
        public new bool UseWaitCursor
        {
            get { return base.UseWaitCursor; }
            // Besides the base flag, this sets the form's own Cursor so the change is visible at
            // once. It hides the base member rather than overriding it, so a call through a Form
            // reference sets only the base flag.
            set
            {
                base.UseWaitCursor = value;
                this.Cursor = value ? Cursors.WaitCursor : Cursors.Default;
            }
        }

        public Exception Ex
        {
            get { return ex; }
            set
            {
                string sExceptionRec = String.Empty;
                // A new exception replacing an earlier one drops the earlier one's cached string.
                if (ex != null && ex != value)
                    strExceptionRec = null;
                ex = value;
                // ex is assigned before StrExceptionRec is read because that getter formats
                // this.Ex.
                sExceptionRec = this.StrExceptionRec;
                // A null exception leaves the text boxes and the Details button as they were.
                if (ex != null)
                {
                    // The message area gets only the top-level Message. The whole formatted chain
                    // goes to the details box.
                    tbMessage.Text = string.Format("{0}", ex.Message.Trim());
                    tbDetails.Text = sExceptionRec.Trim();

                    // Details becomes visible if there is an inner exception or a stack trace, and
                    // is hidden again if the formatted text came out empty.
                    if (ex.InnerException != null || ex.StackTrace != null)
                        btnDetails.Visible = true;
                    if (tbDetails.Text.Length == 0)
                        btnDetails.Visible = false;
                    showMessage();
                }
            }
        }

        private void showMessage()
        {
            // Try to understand if MessageBox need to be highligted - there is a vertical scroll bar.
            // It is hard to guess what the result may be if not
            if (isVerticalScrollBarVisible(tbMessage))
            {
                // Only overflowing text uses the rich text box, so its link clicks and Ctrl+A or
                // Ctrl+C handling apply only in that case.
                lbInfo.Visible = false;
                tbMessage.Visible = true;
            }
            else
            {
                // Short text is copied to the label, which occupies the same rectangle and centres
                // the text vertically.
                lbInfo.Text = tbMessage.Text;
                lbInfo.Visible = true;
                tbMessage.Visible = false;
            }

        }

        public String Title
        {
            get { return title; }
            set
            {
                title = value;
                // A null title keeps the current caption, which starts as "Info".
                if (title != null)
                    this.Text = title;
            }
        }

        #endregion

        #region full mode
        public AdvMessageBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// true - open details text box
        /// false (default) close details text box
        /// </summary>
        public bool IsDetails
        {
            get { return isDetails; }
            set
            {
                isDetails = value;
                // The height is reset to a fixed value first, then rebuilt from the non-client
                // size, Height minus ClientSize.Height, plus the bottom of the Copy button.
                this.Height = 166;
                if (isDetails)
                {
                    tbDetails.Visible = true;
                    // At design coordinates the Copy button ends at 123 + 30 = 161, so the client
                    // area becomes 161 + 200 + 8 = 369 here. That leaves room for the details box,
                    // which spans 165 to 365. When collapsed, the client area is 169.
                    this.Height = this.Height - this.ClientSize.Height + btnCopytoClipboard.Location.Y + btnCopytoClipboard.Height + 200 + 8;
                }
                else
                {
                    tbDetails.Visible = false;
                    this.Height = this.Height - this.ClientSize.Height + btnCopytoClipboard.Location.Y + btnCopytoClipboard.Height + 8;
                }

                // The arrow points up while details are open and down while they are closed.
                btnDetails.Image = (IsDetails ? global::Sytaria.EIOBoard.CustomAction.Properties.Resources.UpArrow16 : global::Sytaria.EIOBoard.CustomAction.Properties.Resources.DownArrow16);
            }
        }

        /// <summary>
        /// Any value other than the four icons returns null, leaving the picture box empty.
        /// </summary>
        public static Image GetImage(AdvMessageBoxIcon icon)
        {
            switch (icon)
            {
                case AdvMessageBoxIcon.Error:
                    return SysError;
                case AdvMessageBoxIcon.Info:
                    return SysInfo;
                case AdvMessageBoxIcon.Question:
                    return SysQuestion;
                case AdvMessageBoxIcon.Warning:
                    return SysWarning;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Same mapping as GetImage, but it returns the system Icon for the form's title bar.
        /// Unknown values give null.
        /// </summary>
        public static Icon GetIcon(AdvMessageBoxIcon icon)
        {
            switch (icon)
            {
                case AdvMessageBoxIcon.Error:
                    return SystemIcons.Error;
                case AdvMessageBoxIcon.Info:
                    return SystemIcons.Information;
                case AdvMessageBoxIcon.Question:
                    return SystemIcons.Question;
                case AdvMessageBoxIcon.Warning:
                    return SystemIcons.Warning;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Both Init overloads call this last, after the text and buttons are in place.
        /// </summary>
        public static void PlaySound(AdvMessageBoxIcon icon)
        {
            switch (icon)
            {
                case AdvMessageBoxIcon.Error:
                    SystemSounds.Hand.Play();
                    // Any other value, including one added to AdvMessageBoxIcon later, falls back
                    // to Beep.
                    break;
                case AdvMessageBoxIcon.Info:
                    SystemSounds.Asterisk.Play();
                    break;
                case AdvMessageBoxIcon.Question:
                    SystemSounds.Question.Play();
                    break;
                case AdvMessageBoxIcon.Warning:
                    SystemSounds.Exclamation.Play();
                    break;
                default:
                    SystemSounds.Beep.Play();
                    break;
            }
        }

        public void Init(Exception Ex, String Title, MessageType msgType, string LogFilePath)
        {
            // Everything is hidden first and each message type then re-shows its own controls, so
            // a second Init on the same box does not keep the first call's buttons.
            pnlNormalMode.Visible = false;
            pnlAdvancedMode.Visible = false;
            btnOk.Visible = false;
            this.IsDetails = false;
            // For an exception, Details, View Log and Copy start visible for every type. The Ex
            // setter may then hide Details again.
            btnDetails.Visible = true;
            lnkShowLog.Visible = true;
            btnCopytoClipboard.Visible = true;

            // This assignment fills tbMessage with the exception's message, which is read back
            // just below as the base text. A null exception leaves the previous text in place.
            this.Ex = Ex;
            AdvMessageBoxIcon icon;

            string msg = tbMessage.Text;

            // ErrorMsg shows the Retry/Cancel panel plus the footer, and ErrorMsgWithIgnore shows
            // the Ignore/Retry/Cancel panel plus the footer. ErrorMsgWithNoAction shows only OK,
            // with no footer. Every other type gets the Info icon and OK.
            switch (msgType)
            {
                case MessageType.ErrorMsg:
                case MessageType.ErrorMsgWithNoAction:
                case MessageType.ErrorMsgWithIgnore:
                    icon = AdvMessageBoxIcon.Error;

                    switch (msgType)
                    {
                        case MessageType.ErrorMsg:
                            pnlNormalMode.Visible = true;
                            msg = String.Format("{0}{1}", msg, msgFooter);
                            break;
                        case MessageType.ErrorMsgWithIgnore:
                            pnlAdvancedMode.Visible = true;
                            msg = String.Format("{0}{1}", msg, msgFooter);
                            break;
                        case MessageType.ErrorMsgWithNoAction:
                            btnOk.Visible = true;
                            break;
                    }
                    break;

                default:
                    icon = AdvMessageBoxIcon.Info;
                    btnOk.Visible = true;
                    break;
            }
            // This must be set before ShowDialog, because Load and BeforeShow index the counters
            // with it.
            iconType = icon;
            // Code from the perspect may be optimized
            // but it will be easier to make any changes
            // keeping this chunk of code unchanged
            pictureBox.Image = GetImage(icon);
            tbMessage.Text = msg;
            // A null Title keeps the existing caption through the Title setter.
            this.Title = Title;
            this.LogFilePath = LogFilePath;
            this.Icon = GetIcon(icon);
            // showMessage runs again now that the footer is in, so lbInfo and the scroll bar
            // choice follow the full text.
            showMessage();
            PlaySound(icon);
        }


        /// <summary>
        /// Initialize the dialog box
        /// </summary>
        /// <param name="Message">Recognized by hyperlink</param>
        /// <param name="Title"></param>
        /// <param name="msgType"></param>

        public void Init(String Message, String Title, MessageType msgType, string LogFilePath)
        {
            // The string overload hides Copy, Details and View Log up front. Copy and View Log
            // return only for error types, and Details stays hidden.
            btnCopytoClipboard.Visible = false;
            pnlNormalMode.Visible = false;
            pnlAdvancedMode.Visible = false;
            btnOk.Visible = false;
            IsDetails = false;
            btnDetails.Visible = false;
            lnkShowLog.Visible = false;

            // Message and Title must not be null, since both are trimmed.
            Message = Message.Trim();

            AdvMessageBoxIcon icon;
            switch (msgType)
            {
                case MessageType.ErrorMsg:
                case MessageType.ErrorMsgWithNoAction:
                case MessageType.ErrorMsgWithIgnore:

                    lnkShowLog.Visible = true;
                    btnCopytoClipboard.Visible = true;
                    icon = AdvMessageBoxIcon.Error;

                    switch (msgType)
                    {
                        case MessageType.ErrorMsg:
                            pnlNormalMode.Visible = true;
                            Message = String.Format("{0}{1}", Message, msgFooter);
                            break;
                        case MessageType.ErrorMsgWithIgnore:
                            pnlAdvancedMode.Visible = true;
                            Message = String.Format("{0}{1}", Message, msgFooter);
                            break;
                        case MessageType.ErrorMsgWithNoAction:
                            btnOk.Visible = true;
                            break;
                    }
                    break;

                default:
                    icon = AdvMessageBoxIcon.Info;
                    btnOk.Visible = true;
                    break;
            }
            iconType = icon;
            // Code from the perspect may be optimized
            // but it will be easier to make any changes
            // keeping this chunk of code unchanged
            pictureBox.Image = GetImage(icon);
            tbMessage.Text = Message;
            this.Title = Title.Trim();
            this.LogFilePath = LogFilePath;
            this.Icon = GetIcon(icon);
            showMessage();
            PlaySound(icon);
        }

        private void btnCopytoClipboard_Click(object sender, EventArgs e)
        {
            try
            {
                if (this.CopyToClipboardInvoker != null)
                {
                    this.CopyToClipboardInvoker();
                }
                else if (btnDetails.Visible)
                    this.CopyToClipboard(tbDetails.Text);
                else
                    this.CopyToClipboard(tbMessage.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void AdvMessageBox_Load(object sender, EventArgs e)
        {
            try
            {
                // Cancel is the result unless btn_Click runs, so any other way of closing reports
                // Cancel.
                this.DlgResult = DialogResult.Cancel;
                IncOpenedFormsCount(this.iconType);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void HideIcon()
        {
            this.ShowIcon = false;
        }

        private void tbMessage_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            try
            {
                // The link text is handed to the shell, and the box then closes with DlgResult
                // still at the Cancel value set in Load.
                if (!String.IsNullOrEmpty(e.LinkText))
                {
                    Process.Start(e.LinkText);
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void tbDetails_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Because the form previews keys, General_KeyDown sees Ctrl+C first and marks it
                // handled, so this Ctrl+C branch matters only when that has not happened.
                // General_KeyDown leaves Ctrl+A to this handler.
                if (e.Handled)
                    return;
                if (e.Control)
                {
                    if (e.KeyCode == Keys.A)
                    {
                        this.tbDetails.SelectAll();
                    }
                    else if (e.KeyCode == Keys.C)
                    {
                        this.CopyToClipboard(this.tbDetails.SelectedText);
                    }
                    else
                        return;
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void tbMessage_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Mirrors tbDetails_KeyDown for the message box, with the same preview order.
                if (e.Handled)
                    return;

                if (e.Control)
                {
                    if (e.KeyCode == Keys.A)
                    {
                        this.tbMessage.SelectAll();
                    }
                    else if (e.KeyCode == Keys.C)
                    {
                        this.CopyToClipboard(this.tbMessage.SelectedText);
                    }
                    else
                        return;
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void General_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Runs as the form's key preview and also for the Details, Cancel and Copy
                // buttons. These are the only buttons wired to it.
                if (e.Handled)
                    return;

                // A focused box copies its selection, or its whole text when nothing is selected.
                // With focus elsewhere, the details text is copied if Details is visible,
                // otherwise the message text.
                if (e.Control && e.KeyCode == Keys.C)
                {
                    if (btnDetails.Visible && tbDetails.Focused)
                        this.CopyToClipboard(this.tbDetails.SelectedText.Length > 0 ? this.tbDetails.SelectedText : this.tbDetails.Text);
                    else if (tbMessage.Focused)
                        this.CopyToClipboard(this.tbMessage.SelectedText.Length > 0 ? this.tbMessage.SelectedText : this.tbMessage.Text);
                    else if (btnDetails.Visible)
                        this.CopyToClipboard(this.tbDetails.Text);
                    else
                        this.CopyToClipboard(this.tbMessage.Text);
                }
                else if (e.KeyCode == Keys.Enter && sender is Button)
                {
                    // Enter and Escape go to btn_Click with the button that sent them. The form's
                    // own preview of them, with the form as sender, leaves them to the focused
                    // control.
                    this.btn_Click(sender, e);
                }
                else if (e.KeyCode == Keys.Escape && sender is Button)
                {
                    this.btn_Click(sender, e);
                }
                else
                    return;
                // Marking the key handled keeps the focused control from also acting on it.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        protected void InternalCopyToClipboard()
        {
            try
            {
                // strCopy is written by CopyToClipboard before this runs, either directly or on
                // the STA thread it starts.
                if (this.strCopy == null)
                    return;

                Clipboard.Clear();
                // An empty string only clears the clipboard, because Clipboard.SetText rejects
                // empty text.
                if (strCopy.Length > 0)
                    Clipboard.SetText(strCopy);
            }
            catch (Exception ex)       
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnDetails_Click(object sender, System.EventArgs e)
        {
            // Toggling the property also resizes the form and swaps the arrow image.
            IsDetails = !IsDetails;
        }

        private void btn_Click(object sender, System.EventArgs e)
        {
            // The sender is always a Button here: a click, or Enter or Escape forwarded only when
            // the sender is a Button.
            Button button = (Button)sender;
            // The button's designer-assigned DialogResult becomes the result, for example Ignore
            // for the Ignore button.
            this.DlgResult = button.DialogResult;
            this.Close();
        }

        private void lnkShowLog_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // File.Exists is false for a null or empty path, so the link then does nothing.
                if (File.Exists(LogFilePath))
                {
                    Process openLog = new Process();
                    // Shell execution opens the log with whatever program is associated with its
                    // file type.
                    openLog.StartInfo = new ProcessStartInfo()
                    {
                        UseShellExecute = true,
                        FileName = LogFilePath
                    };
                    openLog.Start();
                }
            }
            catch (Exception exp)
            {
                MessageBox.Show((exp.InnerException ?? exp).Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        public void CopyToClipboard(String str)
        {
            // Null returns at once and leaves strCopy unchanged.
            if (str == null)
                return;

            try
            {
                strCopy = str;
                // Problems with thread STA
                if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                {
                    InternalCopyToClipboard();
                }
                else
                {
                    // The clipboard needs an STA thread. This thread is not joined, so the copy
                    // can complete after this method has returned.
                    Thread myNewThread = new Thread(new ThreadStart(InternalCopyToClipboard));
                    myNewThread.SetApartmentState(ApartmentState.STA);
                    myNewThread.Start();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.InnerException.Message, "Error!");
            }
        }

        private void AdvMessageBox_KeyUp(object sender, KeyEventArgs e)
        {

        }

        private void AdvMessageBox_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                // Balances the increment made in Load for the same iconType.
                this.DecOpenedFormsCount(iconType);
            }
            catch (Exception ex)
            {
                // Failures are traced rather than shown, because the form is already closing.
                Trace.WriteLine(PrintExceptionRec(ex));
            }
        }

        public DialogResult ShowDialog()
        {
            // Routes through the owner overload so that BeforeShow runs on both paths.
            return ShowDialog(null);
        }

        public new DialogResult ShowDialog(IWin32Window ownerWindow)
        {
            AdvMessageBoxEventArgs e = new AdvMessageBoxEventArgs();
            // The count is read before this box's own Load increments it, so with one error box
            // already open a second error box reports 1.
            e.Count = this.GetOpenedFormsCount(iconType);
            e.Icontype = this.iconType;
            if (BeforeShow != null)
                BeforeShow(this, e);
            // A handler that sets Cancel makes this return None without showing the form. Load and
            // FormClosed then never run, and the counts stay unchanged.
            if (e.Cancel)
                return DialogResult.None;
            return base.ShowDialog(ownerWindow);
        }
        #endregion

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btnDetails;
        private System.Windows.Forms.TextBox tbDetails;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnCopytoClipboard;
        /// <summary>
        /// A rich text box, so the LinkClicked handler can respond to links in overflowing text. It
        /// shares its bounds with lbInfo.
        /// </summary>
        private System.Windows.Forms.RichTextBox tbMessage;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.Button btnRetry;
        private System.Windows.Forms.PictureBox pictureBox;
        private System.Windows.Forms.Button btnOk;
        /// <summary>
        /// Holds Retry and Cancel. pnlAdvancedMode holds Ignore with its own Retry and Cancel
        /// copies, btnRetry1 and btnCancel1.
        /// </summary>
        private System.Windows.Forms.Panel pnlNormalMode;
        private System.Windows.Forms.Label lbInfo;
        private System.Windows.Forms.LinkLabel lnkShowLog;
        private System.Windows.Forms.Panel pnlAdvancedMode;
        private System.Windows.Forms.Button btnIgnore;
        private System.Windows.Forms.Button btnRetry1;
        private System.Windows.Forms.Button btnCancel1;

        protected override void Dispose(bool disposing)
        {
            // components holds the tooltip, which is released here along with the form.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. KeyPreview sends keys to General_KeyDown before the focused control,
        /// and CancelButton maps Escape to the Cancel button. Each action button carries the
        /// DialogResult that btn_Click copies into DlgResult. lbInfo and tbMessage overlap so
        /// showMessage can show either one. The form stays topmost and has no control box.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnDetails = new System.Windows.Forms.Button();
            this.tbDetails = new System.Windows.Forms.TextBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnCopytoClipboard = new System.Windows.Forms.Button();
            this.tbMessage = new System.Windows.Forms.RichTextBox();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.btnRetry = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnIgnore = new System.Windows.Forms.Button();
            this.btnRetry1 = new System.Windows.Forms.Button();
            this.btnCancel1 = new System.Windows.Forms.Button();
            this.pictureBox = new System.Windows.Forms.PictureBox();
            this.pnlNormalMode = new System.Windows.Forms.Panel();
            this.lbInfo = new System.Windows.Forms.Label();
            this.lnkShowLog = new System.Windows.Forms.LinkLabel();
            this.pnlAdvancedMode = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
            this.pnlNormalMode.SuspendLayout();
            this.pnlAdvancedMode.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnDetails
            // 
            this.btnDetails.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDetails.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnDetails.Image = global::Sytaria.EIOBoard.CustomAction.Properties.Resources.DownArrow16;
            this.btnDetails.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnDetails.Location = new System.Drawing.Point(531, 123);
            this.btnDetails.Name = "btnDetails";
            this.btnDetails.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.btnDetails.Size = new System.Drawing.Size(75, 30);
            this.btnDetails.TabIndex = 5;
            this.btnDetails.Text = "    &Details";
            this.btnDetails.UseVisualStyleBackColor = true;
            this.btnDetails.Click += new System.EventHandler(this.btnDetails_Click);
            this.btnDetails.KeyDown += new System.Windows.Forms.KeyEventHandler(this.General_KeyDown);
            // 
            // tbDetails
            // 
            this.tbDetails.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbDetails.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbDetails.Location = new System.Drawing.Point(13, 165);
            this.tbDetails.Multiline = true;
            this.tbDetails.Name = "tbDetails";
            this.tbDetails.ReadOnly = true;
            this.tbDetails.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbDetails.Size = new System.Drawing.Size(592, 200);
            this.tbDetails.TabIndex = 6;
            this.tbDetails.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbDetails_KeyDown);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancel.Image = global::Sytaria.EIOBoard.CustomAction.Properties.Resources.Cancel16;
            this.btnCancel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnCancel.Location = new System.Drawing.Point(85, 1);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(72, 30);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "    &Cancel";
            this.toolTip.SetToolTip(this.btnCancel, "Cancel operations and quit the installation process");
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btn_Click);
            this.btnCancel.KeyDown += new System.Windows.Forms.KeyEventHandler(this.General_KeyDown);
            // 
            // btnCopytoClipboard
            // 
            this.btnCopytoClipboard.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCopytoClipboard.Image = global::Sytaria.EIOBoard.CustomAction.Properties.Resources.DocCopy16;
            this.btnCopytoClipboard.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnCopytoClipboard.Location = new System.Drawing.Point(12, 123);
            this.btnCopytoClipboard.Name = "btnCopytoClipboard";
            this.btnCopytoClipboard.Size = new System.Drawing.Size(133, 30);
            this.btnCopytoClipboard.TabIndex = 4;
            this.btnCopytoClipboard.Text = "    Copy to C&lipboard";
            this.btnCopytoClipboard.UseVisualStyleBackColor = true;
            this.btnCopytoClipboard.Click += new System.EventHandler(this.btnCopytoClipboard_Click);
            this.btnCopytoClipboard.KeyDown += new System.Windows.Forms.KeyEventHandler(this.General_KeyDown);
            // 
            // tbMessage
            // 
            this.tbMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbMessage.BackColor = System.Drawing.SystemColors.Control;
            this.tbMessage.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tbMessage.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbMessage.Location = new System.Drawing.Point(57, 19);
            this.tbMessage.Name = "tbMessage";
            this.tbMessage.ReadOnly = true;
            this.tbMessage.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this.tbMessage.Size = new System.Drawing.Size(547, 90);
            this.tbMessage.TabIndex = 7;
            this.tbMessage.Text = "";
            this.tbMessage.Visible = false;
            this.tbMessage.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.tbMessage_LinkClicked);
            this.tbMessage.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbMessage_KeyDown);
            // 
            // btnRetry
            // 
            this.btnRetry.DialogResult = System.Windows.Forms.DialogResult.Retry;
            this.btnRetry.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnRetry.Image = global::Sytaria.EIOBoard.CustomAction.Properties.Resources.Refresh16;
            this.btnRetry.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnRetry.Location = new System.Drawing.Point(2, 1);
            this.btnRetry.Name = "btnRetry";
            this.btnRetry.Size = new System.Drawing.Size(72, 30);
            this.btnRetry.TabIndex = 1;
            this.btnRetry.Text = "    &Retry";
            this.toolTip.SetToolTip(this.btnRetry, "Try the same operation over again. Do this if you have made changes outside the installer that may resolve the issue");
            this.btnRetry.UseVisualStyleBackColor = true;
            this.btnRetry.Click += new System.EventHandler(this.btn_Click);
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnOk.Image = global::Sytaria.EIOBoard.CustomAction.Properties.Resources.Right16;
            this.btnOk.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnOk.Location = new System.Drawing.Point(286, 123);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(72, 30);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "    &Ok";
            this.toolTip.SetToolTip(this.btnOk, "Cancel operations and quit the installation process");
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Visible = false;
            this.btnOk.Click += new System.EventHandler(this.btn_Click);
            // 
            // btnIgnore
            // 
            this.btnIgnore.DialogResult = System.Windows.Forms.DialogResult.Ignore;
            this.btnIgnore.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnIgnore.Image = global::Sytaria.EIOBoard.CustomAction.Properties.Resources.Right16;
            this.btnIgnore.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnIgnore.Location = new System.Drawing.Point(87, 1);
            this.btnIgnore.Name = "btnIgnore";
            this.btnIgnore.Size = new System.Drawing.Size(72, 30);
            this.btnIgnore.TabIndex = 2;
            this.btnIgnore.Text = "    &Ignore";
            this.toolTip.SetToolTip(this.btnIgnore, "Cancel operations and quit the installation process");
            this.btnIgnore.UseVisualStyleBackColor = true;
            this.btnIgnore.Click += new System.EventHandler(this.btn_Click);
            // 
            // btnRetry1
            // 
            this.btnRetry1.DialogResult = System.Windows.Forms.DialogResult.Retry;
            this.btnRetry1.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnRetry1.Image = global::Sytaria.EIOBoard.CustomAction.Properties.Resources.Refresh16;
            this.btnRetry1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnRetry1.Location = new System.Drawing.Point(2, 1);
            this.btnRetry1.Name = "btnRetry1";
            this.btnRetry1.Size = new System.Drawing.Size(72, 30);
            this.btnRetry1.TabIndex = 1;
            this.btnRetry1.Text = "    &Retry";
            this.toolTip.SetToolTip(this.btnRetry1, "Try the same operation over again. Do this if you have made changes outside the installer that may resolve the issue");
            this.btnRetry1.UseVisualStyleBackColor = true;
            this.btnRetry1.Click += new System.EventHandler(this.btn_Click);
            // 
            // btnCancel1
            // 
            this.btnCancel1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel1.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancel1.Image = global::Sytaria.EIOBoard.CustomAction.Properties.Resources.Cancel16;
            this.btnCancel1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnCancel1.Location = new System.Drawing.Point(171, 1);
            this.btnCancel1.Name = "btnCancel1";
            this.btnCancel1.Size = new System.Drawing.Size(72, 30);
            this.btnCancel1.TabIndex = 3;
            this.btnCancel1.Text = "    &Cancel";
            this.toolTip.SetToolTip(this.btnCancel1, "Cancel operations and quit the installation process");
            this.btnCancel1.UseVisualStyleBackColor = true;
            this.btnCancel1.Click += new System.EventHandler(this.btn_Click);
            // 
            // pictureBox
            // 
            this.pictureBox.Location = new System.Drawing.Point(15, 45);
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.Size = new System.Drawing.Size(32, 34);
            this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox.TabIndex = 4;
            this.pictureBox.TabStop = false;
            // 
            // pnlNormalMode
            // 
            this.pnlNormalMode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlNormalMode.Controls.Add(this.btnRetry);
            this.pnlNormalMode.Controls.Add(this.btnCancel);
            this.pnlNormalMode.Location = new System.Drawing.Point(242, 122);
            this.pnlNormalMode.Name = "pnlNormalMode";
            this.pnlNormalMode.Size = new System.Drawing.Size(159, 32);
            this.pnlNormalMode.TabIndex = 22;
            // 
            // lbInfo
            // 
            this.lbInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbInfo.BackColor = System.Drawing.SystemColors.Control;
            this.lbInfo.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbInfo.Location = new System.Drawing.Point(57, 19);
            this.lbInfo.Name = "lbInfo";
            this.lbInfo.Size = new System.Drawing.Size(547, 90);
            this.lbInfo.TabIndex = 23;
            this.lbInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lbInfo.Visible = false;
            // 
            // lnkShowLog
            // 
            this.lnkShowLog.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lnkShowLog.AutoSize = true;
            this.lnkShowLog.Location = new System.Drawing.Point(544, 0);
            this.lnkShowLog.Name = "lnkShowLog";
            this.lnkShowLog.Size = new System.Drawing.Size(64, 18);
            this.lnkShowLog.TabIndex = 24;
            this.lnkShowLog.TabStop = true;
            this.lnkShowLog.Text = "View Log";
            this.lnkShowLog.Visible = false;
            this.lnkShowLog.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkShowLog_LinkClicked);
            // 
            // pnlAdvancedMode
            // 
            this.pnlAdvancedMode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlAdvancedMode.Controls.Add(this.btnIgnore);
            this.pnlAdvancedMode.Controls.Add(this.btnRetry1);
            this.pnlAdvancedMode.Controls.Add(this.btnCancel1);
            this.pnlAdvancedMode.Location = new System.Drawing.Point(199, 122);
            this.pnlAdvancedMode.Name = "pnlAdvancedMode";
            this.pnlAdvancedMode.Size = new System.Drawing.Size(245, 32);
            this.pnlAdvancedMode.TabIndex = 25;
            this.pnlAdvancedMode.Visible = false;
            // 
            // AdvMessageBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(618, 376);
            this.ControlBox = false;
            this.Controls.Add(this.pictureBox);
            this.Controls.Add(this.lnkShowLog);
            this.Controls.Add(this.btnCopytoClipboard);
            this.Controls.Add(this.btnDetails);
            this.Controls.Add(this.tbDetails);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.pnlNormalMode);
            this.Controls.Add(this.pnlAdvancedMode);
            this.Controls.Add(this.lbInfo);
            this.Controls.Add(this.tbMessage);
            this.Font = new System.Drawing.Font("Calibri", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AdvMessageBox";
            this.Padding = new System.Windows.Forms.Padding(0, 0, 0, 18);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Info";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.AdvMessageBox_FormClosed);
            this.Load += new System.EventHandler(this.AdvMessageBox_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.General_KeyDown);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.AdvMessageBox_KeyUp);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
            this.pnlNormalMode.ResumeLayout(false);
            this.pnlAdvancedMode.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

	}

}
