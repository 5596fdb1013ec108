using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Diagnostics;
using System.Windows.Browser;

namespace PreviewSilverlight
{
    public partial class App : Application
    {

        public App()
        {
            // Handlers are attached before InitializeComponent so they are in place before any
            // startup work runs.
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;

            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Page becomes the only root visual; RootVisual can be assigned once per application.
            this.RootVisual = new Page();
        }

        private void Application_Exit(object sender, EventArgs e)
        {

        }

        // Code to execute if an unhandled exception is thrown inside this application.
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // Under a debugger the exception stays unhandled so it breaks there; otherwise it is
            // marked handled and reported to the browser.
            if (!Debugger.IsAttached)
            {

                // NOTE: This will allow the application to continue running after an exception has been thrown
                // but not handled. 
                // For production applications this error handling should be replaced with something that will 
                // report the error to the website and stop the application.
                e.Handled = true;
                try
                {
                    string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                    // Double quotes and CRLF would end or split the JavaScript string literal
                    // built below, so they are replaced first.
                    errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", "\\n");

                    // Eval throws a script Error in the hosting page; any failure doing so is
                    // swallowed so reporting cannot raise a new exception.
                    System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight 2 Application " + errorMsg + "\");");
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
