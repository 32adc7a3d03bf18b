using System;
using System.Windows.Forms;
using AutoUpdateUi;
using DorriLor.Core.Library.Classes;

namespace RalviDex.AutoUpdateClient
{
    /// <summary>
    /// This class is a copy of the Magellan.Client MessageBox class.
    /// Its needed to only use MessageBoxOptions that are allowed for the application.
    /// Static helper class that is to display standard Windows message boxes.
    /// These help you comply with the UI standards and guidelines outlined in 
    /// the Windows Style Guide available on the Developers pages at Microsoft.com.
    /// </summary>
    public static class MessageBox
    {
        /// <value>
        /// The caption, that is displayed at the top of the dialog or message box
        /// </value>
        public static string Caption { get; set; } = UpdateStrings.CompanyName;

        /// <summary>
        /// Checks if the current Thread runs as a Unit test.
        /// </summary>
        /// <returns>True, if a Thread of a Unit test runs. False, if not.</returns>
        private static bool IsUnitTesting()
        {
            var currentThread = System.Threading.Thread.CurrentThread;
            // A thread counts as a unit test only if its name starts with "unittest", compared
            // case-sensitively. An unnamed thread (Name null) never does, so the null check has to
            // stay before StartsWith. For example, "unittest-runner" suppresses the box but
            // "UnitTest" does not.
            return ((currentThread.Name != null) && (currentThread.Name.StartsWith("unittest")));
        }

        /// <summary>
        /// Show an error message
        /// </summary>
        /// <param name="text">The text</param>
        public static void ShowError(string text)
        {
            // A null owner leaves the box without an owning window.
            ShowError(null, text);
        }

        /// <summary>
        /// Show an error message
        /// </summary>
        /// <param name="owner">The owning form or window from which to show the message</param>
        /// <param name="text">The text</param>
        public static void ShowError(IWin32Window owner, string text)
        {
            // The text is logged before the blocking Show call, so it reaches the log even while
            // the box waits for the user. Under test only this log entry remains.
            LogWriter.writeDebugMessageToLog($"MessageBox.ShowError: text == {text}", LogEntryDevelopmentStates.Debug);
            if (!IsUnitTesting())
            { 
                System.Windows.Forms.MessageBox.Show(owner, text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// ShowError with exception further information.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="e">The exception.</param>
        public static void ShowError(string text, Exception e)
        {
            ShowError(null, text, e);
        }

        /// <summary>
        /// ShowError with exception further information.
        /// </summary>
        /// <param name="owner">The owning form or window from which to show the message</param>
        /// <param name="text">The text.</param>
        /// <param name="e">The exception.</param>
        public static void ShowError(IWin32Window owner, string text, Exception e)
        {
            // e must not be null. Its Message is read here, before logging, so a null e throws and
            // nothing is logged or shown. For example, text "Download failed" with message
            // "Timeout" gives "Download failed", a blank line, then "Exception: Timeout". Only the
            // message is shown, not the stack trace.
            string fullText = string.Format("{0}\n\nException: {1}", text, e.Message);
            // Interpolating e writes e.ToString(), so the log gets the exception type, message and
            // stack trace that the box leaves out.
            LogWriter.writeDebugMessageToLog($"MessageBox.ShowError: text == { text }; e == { e }", LogEntryDevelopmentStates.Debug);
            if (!IsUnitTesting())
            { 
                System.Windows.Forms.MessageBox.Show(owner, fullText, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Show an information message
        /// </summary>
        /// <param name="text">The text</param>
        public static void ShowInformation(string text)
        {
            ShowInformation(null, text);
        }

        /// <summary>
        /// Show an information message
        /// </summary>
        /// <param name="owner">The owning form or window from which to show the message</param>
        /// <param name="text">The text</param>
        public static void ShowInformation(IWin32Window owner, string text)
        {
            LogWriter.writeDebugMessageToLog($"MessageBox.ShowInformation: text == { text }", LogEntryDevelopmentStates.Debug);
            if (!IsUnitTesting())
            { 
                System.Windows.Forms.MessageBox.Show(owner, text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Show an information message.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="e">The exception.</param>
        public static void ShowInformation(string text, Exception e)
        {
            ShowInformation(null, text, e);
        }

        /// <summary>
        /// Show an information message.
        /// </summary>
        /// <param name="owner">The owning form or window from which to show the message</param>
        /// <param name="text">The text.</param>
        /// <param name="e">The exception.</param>
        public static void ShowInformation(IWin32Window owner, string text, Exception e)
        {
            // e has the same null rule and the text the same layout as in ShowError. Here the log
            // records only the text, not the exception.
            string fullText = string.Format("{0}\n\nException: {1}", text, e.Message);
            LogWriter.writeDebugMessageToLog($"MessageBox.ShowInformation: text == { text }", LogEntryDevelopmentStates.Debug);
            if (!IsUnitTesting())
            { 
                System.Windows.Forms.MessageBox.Show(owner, fullText, Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Displays the Yes and No buttons using the question mark icon
        /// </summary>
        /// <param name="text">The text.</param>
        public static DialogResult ShowQuestion(string text)
        {
            return MessageBox.ShowQuestion(null, text);
        }

        /// <summary>
        /// Displays the Yes and No buttons using the question mark icon
        /// </summary>
        /// <param name="owner">The owning form or window from which to show the message</param>
        /// <param name="text">The text.</param>
        public static DialogResult ShowQuestion(IWin32Window owner, string text)
        {
            // Ignore is what callers get under test, where no box is shown. It is neither Yes nor
            // No, so code that only checks for Yes treats a test run as a refusal.
            DialogResult result = DialogResult.Ignore;
            if (!IsUnitTesting())
            {
                result = System.Windows.Forms.MessageBox.Show(owner, text, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            }
            // Both entries are written after Show returns, so the question appears in the log only
            // once the user has answered it.
            LogWriter.writeDebugMessageToLog($"MessageBox.ShowQuestion: text == { text }", LogEntryDevelopmentStates.Debug);
            LogWriter.writeDebugMessageToLog($"MessageBox.ShowQuestion: result == {result.ToString()}", LogEntryDevelopmentStates.Debug);
            return result;
        }

        /// <summary>
        /// ShowQuestion with HelpFile and HelpTopics
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="helpPath">The path of the help file.</param>
        /// <param name="helpTopic">The help topic.</param>
        /// <returns>The dialog result.</returns>
        public static DialogResult ShowQuestion(string text, string helpPath, string helpTopic)
        {
            return MessageBox.ShowQuestion(null, text, helpPath, helpTopic);
        }

        /// <summary>
        /// ShowQuestion with HelpFile and HelpTopics
        /// </summary>
        /// <param name="owner">The owning form or window from which to show the message</param>
        /// <param name="text">The text.</param>
        /// <param name="helpPath">The path of the help file.</param>
        /// <param name="helpTopic">The help topic.</param>
        /// <returns>The dialog result.</returns>
        public static DialogResult ShowQuestion(IWin32Window owner, string text, string helpPath, string helpTopic)
        {
            DialogResult result = DialogResult.Ignore;
            if (!IsUnitTesting())
            {
                // Button2 makes No the default, so pressing Enter declines. Passing 0 as options
                // sets no MessageBoxOptions flags. The box gets a Help button that opens helpTopic
                // in helpPath as a topic.
                result = System.Windows.Forms.MessageBox.Show(owner, text, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, 0, helpPath, HelpNavigator.Topic, helpTopic);
            }
            LogWriter.writeDebugMessageToLog($"MessageBox.ShowQuestion: text == { text }", LogEntryDevelopmentStates.Debug);
            LogWriter.writeDebugMessageToLog($"MessageBox.ShowQuestion: result == {result.ToString()}", LogEntryDevelopmentStates.Debug);
            return result;
        }

        /// <summary>
        /// Show a warning message
        /// </summary>
        /// <param name="text">The text</param>
        public static void ShowWarning(string text)
        {
            ShowWarning(null, text);
        }

        /// <summary>
        /// Show a warning message
        /// </summary>
        /// <param name="owner">The owning form or window from which to show the message</param>
        /// <param name="text">The text</param>
        public static void ShowWarning(IWin32Window owner, string text)
        {
            LogWriter.writeDebugMessageToLog($"MessageBox.ShowWarning: text == { text }", LogEntryDevelopmentStates.Debug);
            if (!IsUnitTesting())
            {
                System.Windows.Forms.MessageBox.Show(owner, text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// ShowWarning with exception further information.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="e">The exception.</param>
        public static void ShowWarning(string text, Exception e)
        {
            ShowWarning(null, text, e);
        }

        /// <summary>
        /// ShowWarning with exception further information.
        /// </summary>
        /// <param name="owner">The owning form or window from which to show the message</param>
        /// <param name="text">The text.</param>
        /// <param name="e">The exception.</param>
        public static void ShowWarning(IWin32Window owner, string text, Exception e)
        {
            // e has the same null rule and the text the same layout as in ShowError. The log again
            // records only the text.
            string fullText = string.Format("{0}\n\nException: {1}", text, e.Message);
            LogWriter.writeDebugMessageToLog($"MessageBox.ShowWarning: text == { text }", LogEntryDevelopmentStates.Debug);
            if (!IsUnitTesting())
            {
                System.Windows.Forms.MessageBox.Show(owner, fullText, Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shows a warning with Yes and No buttons.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns>The dialog result.</returns>
        public static DialogResult ShowWarningQuestion(string text)
        {
            return ShowWarningQuestion(null, text, MessageBoxButtons.YesNo);
        }

        /// <summary>
        /// Shows a warning with Yes and No buttons.
        /// </summary>
        /// <param name="owner">The owning form or window from which to show the message</param>
        /// <param name="text">The text.</param>
        /// <returns>The dialog result.</returns>
        public static DialogResult ShowWarningQuestion(IWin32Window owner, string text)
        {
            return ShowWarningQuestion(owner, text, MessageBoxButtons.YesNo);
        }

        /// <summary>
        /// Shows a warning with the given buttons.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="buttons">The buttons.</param>
        /// <returns>The dialog result.</returns>
        public static DialogResult ShowWarningQuestion(string text, MessageBoxButtons buttons)
        {
            return ShowWarningQuestion(null, text, buttons);
        }

        /// <summary>
        /// Shows a warning with the given buttons.
        /// </summary>
        /// <param name="owner">The owning form or window from which to show the message</param>
        /// <param name="text">The text.</param>
        /// <param name="buttons">The buttons.</param>
        /// <returns>The dialog result.</returns>
        public static DialogResult ShowWarningQuestion(IWin32Window owner, string text, MessageBoxButtons buttons)
        {
            LogWriter.writeDebugMessageToLog($"MessageBox.ShowQuestion: text == {text}", LogEntryDevelopmentStates.Debug);

            // As in ShowQuestion, Ignore is returned under test because no box is shown.
            DialogResult result = DialogResult.Ignore;
            if (!IsUnitTesting())
            {
                // Button2 is the default whatever buttons are passed, so for YesNo or YesNoCancel
                // it is No and for OKCancel it is Cancel.
                result = System.Windows.Forms.MessageBox.Show(owner, text, Caption, buttons, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            }

            LogWriter.writeDebugMessageToLog($"MessageBox.ShowQuestion: text == {text}", LogEntryDevelopmentStates.Debug);
            LogWriter.writeDebugMessageToLog($"MessageBox.ShowQuestion: result == {result.ToString()}", LogEntryDevelopmentStates.Debug);
            return result;
        }
    }
}
