using System;
using System.Text;

namespace HelperLibrary
{
    /// <summary>
    /// Text of an exception chain for the error dialog's details.
    /// </summary>
    public static class ExceptionEx
    {
        /// <summary>
        /// The exception and then each inner exception, outermost first: type, message and stack
        /// trace of each.
        /// </summary>
        public static string ToStringRecursive(Exception ex)
        {
            StringBuilder text = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e != ex)
                {
                    text.AppendLine("---> Inner exception:");
                }
                text.AppendLine(string.Format("{0}: {1}", e.GetType().FullName, e.Message));
                if (e.StackTrace != null)
                {
                    text.AppendLine(e.StackTrace);
                }
            }
            return text.ToString();
        }
    }
}
