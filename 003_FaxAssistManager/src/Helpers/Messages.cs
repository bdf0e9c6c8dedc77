/*
 * Shows the application's modal alerts and Yes/No prompts and turns the user's choice into a value
 * callers can test. Each method builds an AlertWindow, ConfirmationWindow or
 * EditConfirmationWindow and sets its text and buttons. When a main window exists, the dialog is
 * owned by the window that FindOwnerWindow picks; otherwise it is made Topmost. It then blocks in
 * ShowDialogWindow. All failures are logged and swallowed, and the methods that return a value
 * fall back to false or DialogResult.None.
 */
using FaxAssistManager.ChildWindows;
using log4net;
using System;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace FaxAssistManager.Helpers
{
    public class Messages
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Messages));

        /// <summary>
        /// Shows a one-button warning and returns after it is dismissed. With showInTaskBar true
        /// the alert gets a taskbar entry and is Topmost with no owner. Otherwise it is owned by
        /// FindOwnerWindow's choice whenever a main window exists.
        /// </summary>
        public static void ShowWarningMessage(string message, bool showInTaskBar = false)
        {
            try
            {
                AlertWindow mw = new AlertWindow("Warning", message);
                mw.ShowInTaskbar = showInTaskBar;
                mw.BringIntoView();
                // Topmost is the only thing that keeps the alert in front when no owner is set, so
                // both branches are needed.
                if (!showInTaskBar && Application.Current.MainWindow != null)
                {
                    mw.Owner = FindOwnerWindow(showInTaskBar);
                }
                else
                    mw.Topmost = true;
                mw.okButton.Focus();
                mw.ShowDialogWindow(false);
            }
            catch (Exception e)
            {
                // The caller is not told that the message was never shown; the failure only
                // reaches the log.
                log.Error("Error while showing warning message dialog");
                log.Error("Error Details", e);
            }
        }

        /// <summary>
        /// Follows the same flow as ShowWarningMessage, with the Information title.
        /// </summary>
        public static void ShowInformationMessage(string message, bool showInTaskBar = false)
        {
            try
            {
                AlertWindow window = new AlertWindow("Information", message);
                window.ShowInTaskbar = showInTaskBar;
                window.BringIntoView();
                if (!showInTaskBar && Application.Current.MainWindow != null)
                {
                    window.Owner = FindOwnerWindow(showInTaskBar);
                }
                else
                    window.Topmost = true;
                window.okButton.Focus();
                window.ShowDialogWindow(false);
            }
            catch (Exception e)
            {
                log.Error("Error while showing information message dialog");
                log.Error("Error Details", e);
            }
        }

        /// <summary>
        /// This overload relabels the single button with buttonContent. Here the taskbar entry is
        /// always off, and showInTaskBar only chooses between setting an owner and setting Topmost.
        /// </summary>
        public static void ShowInformationMessage(string message, string buttonContent, bool showInTaskBar = false)
        {
            try
            {
                AlertWindow mw = new AlertWindow("Information", message);
                mw.ShowInTaskbar = false;
                mw.BringIntoView();
                if (!showInTaskBar && Application.Current.MainWindow != null)
                {
                    mw.Owner = FindOwnerWindow(showInTaskBar);
                }
                else
                    mw.Topmost = true;
                mw.okButton.Content = buttonContent;
                mw.okButton.Focus();
                mw.ShowDialogWindow(false);
            }
            catch (Exception e)
            {
                log.Error("Error while showing information message dialog");
                log.Error("Error Details", e);
            }
        }

        /// <summary>
        /// Adds a link button to an information alert, so the user can open a local folder from the
        /// message.
        /// </summary>
        public static void ShowInformationMessageWithHyperlink(string message, string hyperlinkmessage, string navigateURL, bool showInTaskBar = false)
        {
            try
            {
                // Captured by the click handler, which runs after this method has already built
                // the window.
                string folderPath = navigateURL;
                AlertWindow mw = new AlertWindow("Information", message);
                mw.ShowInTaskbar = showInTaskBar;
                mw.BringIntoView();
                mw.hyperLinkButton.Visibility = Visibility.Visible;
                mw.hyperLinkButton.Content = hyperlinkmessage;
                mw.hyperLinkButton.Click += (o, e) =>
                {
                    // A path that is not an existing directory makes the click do nothing. An
                    // existing one starts explorer.exe from the Windows folder with the path as
                    // its argument, e.g. C:\Windows\explorer.exe opening C:\Exports.
                    if (System.IO.Directory.Exists(folderPath))
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                        {
                            Arguments = folderPath,
                            FileName = System.IO.Path.Combine(Environment.GetFolderPath
                                                                 (Environment.SpecialFolder.Windows),
                                                                 "explorer.exe")
                        });
                    }
                };
                mw.okButton.Focus();
                // Here the owner or Topmost is set after the button is focused rather than before,
                // unlike the other alerts.
                if (!showInTaskBar && Application.Current.MainWindow != null)
                {
                    mw.Owner = FindOwnerWindow(showInTaskBar);
                }
                else
                    mw.Topmost = true;
                mw.ShowDialogWindow(false);
            }
            catch (Exception ex)
            {
                log.Error("Error while showing information message dialog with link");
                log.Error("Error Details", ex);
            }
        }

        public static void ShowErrorMessage(string message, bool showInTaskBar = false)
        {
            try
            {
                AlertWindow mw = new AlertWindow("Error", message);
                mw.ShowInTaskbar = showInTaskBar;
                mw.BringIntoView();
                if (!showInTaskBar && Application.Current.MainWindow != null)
                {
                    mw.Owner = FindOwnerWindow(showInTaskBar);
                }
                else
                    mw.Topmost = true;
                mw.okButton.Focus();
                mw.ShowDialogWindow(false);
            }
            catch (Exception e)
            {
                log.Error("Error while showing error message dialog");
                log.Error("Error Details", e);
            }
        }

        /// <summary>
        /// Reduces a Yes/No prompt to a bool. Only DialogResult.Yes gives true, so No, closing the
        /// window without choosing, and any exception all read as false.
        /// </summary>
        public static bool Confirmation(string message)
        {
            try
            {
                ConfirmationWindow mw = new ConfirmationWindow(message);
                mw.ShowInTaskbar = false;
                // There is no taskbar option here, so ownership depends only on whether a main
                // window exists.
                if (Application.Current.MainWindow != null)
                {
                    mw.Owner = FindOwnerWindow(false);
                }
                else
                    mw.Topmost = true;
                mw.Width = 500;
                mw.yesButton.Focus();
                mw.ShowDialogWindow(false);
                if (mw.UserDialogResult == System.Windows.Forms.DialogResult.Yes)
                {
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                log.Error("Error while showing confirmation message dialog");
                log.Error("Error Details", e);
                return false;
            }
        }
        /// <summary>
        /// Never looks for an owner and is always Topmost, so it shows the same way whether or not
        /// a main window exists.
        /// </summary>
        public static bool MigrationConfirmation(string message)
        {
            try
            {
                ConfirmationWindow mw = new ConfirmationWindow(message);
                mw.ShowInTaskbar = false;
                mw.Topmost = true;
                
                mw.Width = 500;
                mw.yesButton.Focus();
                mw.ShowDialogWindow(false);
                if (mw.UserDialogResult == System.Windows.Forms.DialogResult.Yes)
                {
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                log.Error("Error while showing migration confirmation message dialog");
                log.Error("Error Details", e);
                return false;
            }
        }

        /// <summary>
        /// Returns the window's raw result and leaves callers to tell the buttons apart.
        /// DialogResult.None means the dialog itself failed.
        /// </summary>
        public static DialogResult EditConfirmation(string title, string message)
        {
            try
            {
                EditConfirmationWindow mw = new EditConfirmationWindow(title, message);
                mw.ShowInTaskbar = false;
                if (Application.Current.MainWindow != null)
                {
                    mw.Owner = FindOwnerWindow(false);
                }
                else
                    mw.Topmost = true;
                mw.Width = 500;
                mw.saveButton.Focus();
                mw.ShowDialogWindow(false);
                return mw.UserDialogResult;
            }
            catch (Exception e)
            {
                log.Error("Error while showing edit confirmation message dialog");
                log.Error("Error Details", e);
                return DialogResult.None;
            }
        }

        /// <summary>
        /// Shows the same prompt as Confirmation but returns the DialogResult itself, so a caller
        /// can tell an explicit No apart from a failure, which yields None.
        /// </summary>
        public static System.Windows.Forms.DialogResult DialogResultConfirmation(string message)
        {
            try
            {
                ConfirmationWindow mw = new ConfirmationWindow(message);
                mw.ShowInTaskbar = false;
                if (Application.Current.MainWindow != null)
                {
                    mw.Owner = FindOwnerWindow(false);
                }
                else
                    mw.Topmost = true;
                mw.Width = 500;
                mw.yesButton.Focus();
                mw.ShowDialogWindow(false);
                return mw.UserDialogResult;
            }
            catch (Exception e)
            {
                log.Error("Error while showing confirmation message dialog");
                log.Error("Error Details", e);
                return DialogResult.None;
            }
        }

        /// <summary>
        /// Reuses the confirmation window as an OK/CANCEL warning. OK still reports
        /// DialogResult.Yes, and that is what maps to true.
        /// </summary>
        public static bool ShowWarningDialog(string message)
        {
            try
            {
                ConfirmationWindow mw = new ConfirmationWindow(message);
                mw.ShowInTaskbar = false;
                mw.yesButton.Content = "OK";
                mw.noButton.Content = "CANCEL";
                mw.titleTextBlock.Text = "Warning";
                if (Application.Current.MainWindow != null)
                {
                    mw.Owner = FindOwnerWindow(false);
                }
                else
                    mw.Topmost = true;
                mw.Width = 500;
                mw.yesButton.Focus();
                mw.ShowDialogWindow(false);
                if (mw.UserDialogResult == System.Windows.Forms.DialogResult.Yes)
                {
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                log.Error("Error while showing warning confirmation message dialog");
                log.Error("Error Details", e);
                return false;
            }
        }

        /// <summary>
        /// Returns the main window, or, when showInTaskbar is false and the main window owns
        /// windows, the last entry of its OwnedWindows; e.g. with three owned windows, index 2. The
        /// dialog is then owned by that window instead of the main window. With no main window the
        /// result is null.
        /// </summary>
        public static Window FindOwnerWindow(bool showInTaskbar)
        {
            Window result = Application.Current.MainWindow;
            try
            {
                if (!showInTaskbar && Application.Current.MainWindow != null)
                {
                    var windowList = Application.Current.MainWindow.OwnedWindows;
                    if (windowList.Count > 0)
                    {
                        result = windowList[windowList.Count - 1];
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error while finding window owner");
                log.Error("Error Details", e);
                // On any failure it falls back to the main window, so callers still get an owner
                // candidate.
                return Application.Current.MainWindow;
            }

            return result;
        }
    }
}
