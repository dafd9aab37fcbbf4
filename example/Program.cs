/*
 * Hosts an IeBrowserCtrl's WinForms control in a form and hooks a console printer to most of the
 * control's events. It runs without Application.Run: a DispatcherTimer calls Application.DoEvents,
 * so WinForms messages are handled inside the WPF Dispatcher loop. Closing the form shuts that
 * loop down, and Main then disposes the control. An optional first argument is navigated to once
 * the form is shown.
 */
using System;
using System.Windows.Forms;
using System.Windows.Threading;
using com.sap.nw.nwbc.browser.ie.controls;

namespace Example
{
    /// <summary>
    /// The host's part: a window with the browser control, the WPF host's Dispatcher loop, and
    /// each event of the control printed as one line.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// WinForms and the COM-based browser control both need the main thread to be a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            var browser = new IeBrowserCtrl();
            var form = new Form { Text = "IeBrowserCtrl", Width = 1024, Height = 768 };
            // Control is typed as object; this cast expects a WinForms Control and throws
            // InvalidCastException for anything else.
            var control = (Control)browser.Control;
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);

            browser.NavigationStarting += (s, e) => Print("NavigationStarting", e.Url, "TopLevel=" + e.TopLevel);
            browser.NavigationCompleted += (s, e) => Print("NavigationCompleted", e.Url, "TopLevel=" + e.TopLevel);
            browser.DomContentLoaded += (s, e) => Print("DomContentLoaded", e.Url, "TopLevel=" + e.TopLevel);
            browser.NavigationFailed += (s, e) => Print("NavigationFailed", e.Url, "TopLevel=" + e.TopLevel, "ErrorCode=" + e.ErrorCode);
            browser.FaviconUrlChanged += (s, e) => Print("FaviconUrlChanged", e.Url);
            browser.FileDownload += (s, e) => Print("FileDownload", e.Url, "Progress=" + e.Progress);
            browser.NewWindowRequested += (s, e) => Print("NewWindowRequested", e.Url, "Context=" + e.Context);
            browser.Closing += (s, e) => Print("Closing");
            browser.ScriptObjectAvailable += (s, e) => Print("ScriptObjectAvailable", e.Url);
            browser.UserNewWindow += (s, e) => Print("UserNewWindow");
            browser.UserRefresh += (s, e) => Print("UserRefresh", "Completely=" + e.Completely);
            browser.ResourceDownloadStarting += (s, e) => Print("ResourceDownloadStarting", e.Url);
            browser.ResourceDownloaded += (s, e) => Print("ResourceDownloaded", e.Url);
            browser.JavascriptError += message => Print("JavascriptError", message);
            // Reads the new value by reflection on the sender, using the notified property name;
            // for example, a Busy change prints "PropertyChanged Busy=True".
            browser.PropertyChanged += (s, e) => Print("PropertyChanged", e.PropertyName + "=" + s.GetType().GetProperty(e.PropertyName).GetValue(s));

            // The WPF host pumps the Dispatcher, and WinForms with it.
            var pump = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            // With no Application.Run loop, pending WinForms messages are processed here, up to
            // about 50 times a second at the 20 ms interval.
            pump.Tick += (s, e) => Application.DoEvents();
            pump.Start();
            // Ends the Dispatcher.Run call below so that Main reaches Dispose; the handler runs on
            // this thread, so CurrentDispatcher is the one being run.
            form.FormClosed += (s, e) => Dispatcher.CurrentDispatcher.InvokeShutdown();
            form.Show();
            if (args.Length > 0)
            {
                browser.Navigate(args[0]);
            }
            Dispatcher.Run();
            browser.Dispose();
        }

        private static void Print(string name, params object[] values)
        {
            // Joins the values with spaces after the name; with no values the line ends in a
            // trailing space, as in "Closing ".
            Console.WriteLine(name + " " + string.Join(" ", values));
        }
    }
}
