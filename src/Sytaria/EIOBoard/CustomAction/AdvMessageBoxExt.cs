using adv = HelperLibrary;
using wf = System.Windows.Forms;
using System.Diagnostics;
using System;
using System.Linq;

namespace Sytaria.EIOBoard.CustomAction
{    
    /// <summary>
    /// Class which wraps the custom messagebox.
    /// It passes the path of the log file to the messagebox.
    /// It also implements copying the error string to clipboard functionality.
    /// </summary>
    public class AdvMessageBoxExt
    {
        #region Properties

        /// <summary>
        /// Gets or sets the path of the log file.
        /// </summary>
        /// <value>The log file path.</value>
        public static string LogFilePath
        {
            get
            {
                return logFilePath;
            }

            set
            {
                logFilePath = value;
            }
        }

        /// <summary>
        /// Gets or sets the report error.
        /// </summary>
        /// <value>The report error.</value>
        public static adv.ReportError ReportError
        {
            get
            {
                return reportError;
            }

            set
            {
                reportError = value;
            }
        }

        #endregion

        #region Static Methods

        #region Show() Overloading

        /// <summary>
        /// Displays the specified Message.
        /// </summary>
        /// <param name="Message">The message string.</param>
        /// <param name="Title">The title of the message box.</param>
        /// <param name="msgType">Type of the MSG.</param>
        /// <param name="strLogFilePath">The full path of the log file.</param>
        /// <returns>DialogResult</returns>
        public static wf.DialogResult Show(string Message, string Title, adv.MessageType msgType, string strLogFilePath)
        {
            try
            {
                // LogFilePath and ReportError are static and shared, so each call overwrites the
                // values left by the previous one.
                LogFilePath = strLogFilePath;
                ReportError.Error = Message;
                adv.AdvMessageBox msgObj = new adv.AdvMessageBox();
                
                // Set the member variables, which are not passed as arguments.
                msgObj.Init(Message, Title, msgType, LogFilePath);
                
                // Dependency Injection.
                msgObj.CopyToClipboardInvoker = new wf.MethodInvoker(ReportError.CopyToClipboard);
                // Now show the message box.

                msgObj.ShowDialog();
                return (msgObj.DlgResult);
            }
            catch (Exception ex)
            {
                // If the dialog itself fails, the message is still shown in a plain message box,
                // so the user always gets some notice of the error.
                Trace.WriteLine("[Partially Handled Exception]: " + PrintExceptionRec(ex));

                try
                {
                    wf.MessageBox.Show(Message, Title);
                }
                catch (Exception ex2)
                {
                    // A failure in the fallback box is only traced; nothing propagates to the
                    // installer, and DialogResult.None is returned below.
                    Trace.WriteLine("[Unhandled Exception]: " + PrintExceptionRec(ex2));
                }
            }
            
            // Reached only when the dialog threw; callers can tell a failed display from a user
            // choice by DialogResult.None.
            return (wf.DialogResult.None);
        }

        /// <summary>
        /// Displays the specified exception Ex.
        /// </summary>
        /// <param name="Ex">The exception</param>
        /// <param name="Title">The title of the message box.</param>
        /// <param name="msgType">Type of the MSG.</param>
        /// <param name="strLogFilePath">The full path of the log file.</param>
        /// <returns>DialogResult</returns>
        public static wf.DialogResult Show(Exception Ex, string Title, adv.MessageType msgType, string strLogFilePath)
        {
            // Declared outside the try so the fallback below can still show the formatted
            // exception text if it was built before the failure.
            string exRec = string.Empty;
            
            try
            {
                LogFilePath = strLogFilePath;
                exRec = PrintExceptionRec(Ex);
                // The shared ReportError holds the text that the copy-to-clipboard button will
                // place on the clipboard, so it must be set before the dialog is shown.
                ReportError.Error = exRec;
                
                adv.AdvMessageBox msgObj = new adv.AdvMessageBox
                {
                    StrExceptionRec = exRec
                };
                
                // Set the member variables, which are not passed as arguments.
                msgObj.Init(Ex, Title, msgType, LogFilePath);
                
                // Dependency Injection.
                msgObj.CopyToClipboardInvoker = new wf.MethodInvoker(ReportError.CopyToClipboard);                

                // Now show the message box.
                msgObj.ShowDialog();
                return (msgObj.DlgResult);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Partially Handled Exception]: " + PrintExceptionRec(ex));

                try
                {
                    // If PrintExceptionRec itself threw, exRec is still empty and no fallback box
                    // is shown at all.
                    if (!string.IsNullOrEmpty(exRec))
                    {
                        wf.MessageBox.Show(exRec, Title);
                    }
                }
                catch (Exception ex2)
                {
                    Trace.WriteLine("[Unhandled Exception]: " + PrintExceptionRec(ex2));
                }
            }
            
            return (wf.DialogResult.None);
        }

        #endregion
        
        /// <summary>
        /// This method returns the string of exceptions using recursion
        /// </summary>
        /// <param name="ex">The exception to be used</param>
        /// <returns>The string of exceptions</returns>
        public static string PrintExceptionRec(Exception ex)
        {
            return (adv.AdvMessageBox.PrintExceptionRec(ex));
        }

        /// <summary>
        /// This method will check the given type in the list fo inner exceptions.
        /// </summary>
        /// <param name="ex">The exception. Usually, this will be passed as
        /// "System.Exception". But this can accept other types also which extend from "System.Exception"</param>
        /// <param name="type">The type to be checked in the inner exceptions. 
        /// Usually, this will be passed as "System.Exception". But this can accept
        /// other types also which extend from "System.Exception"</param>
        /// <returns>True if the type is found in the exception chain.</returns>
        public static bool HasTException(Exception ex, System.Type type)
        {
            Exception currEx = ex;

            // Walks the InnerException chain from the outermost exception inward; a null ex
            // returns false.
            while (currEx != null)
            {
                System.Type currType = currEx.GetType();
                System.Type baseType = currType.BaseType;
                
                // An exact match on the runtime type is checked first, then every base class, so
                // passing a base type such as System.Exception matches any exception in the chain.
                if (currType == type)
                {
                    return (true);
                }

                // Checks stop at object, whose BaseType is null. Only class inheritance is
                // followed, so an interface type never matches.
                while (baseType != null)
                {
                    if (baseType == type)
                    {
                        return (true);
                    }

                    baseType = baseType.BaseType;
                }

                // Only InnerException is followed; for an AggregateException, only its first inner
                // exception is examined, not the full InnerExceptions list.
                currEx = currEx.InnerException;
            }

            return (false);
        }

        #endregion

        /// <summary>
        /// The path of the log file
        /// </summary>
        private static string logFilePath = string.Empty;

        /// <summary>
        /// The report error object
        /// </summary>
        private static adv.ReportError reportError = new adv.ReportError();
    }
}
