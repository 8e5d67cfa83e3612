using System;

namespace HelperLibrary
{
    /// <summary>
    /// Passed to AdvMessageBox.BeforeShow: how many boxes of this icon type are open, and Cancel
    /// to suppress this one.
    /// </summary>
    public class AdvMessageBoxEventArgs : EventArgs
    {
        public int Count { get; set; }

        public AdvMessageBoxIcon Icontype { get; set; }

        public bool Cancel { get; set; }
    }
}
