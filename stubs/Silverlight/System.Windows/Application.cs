// Stand-in for Silverlight's Application (System.Windows): its events, RootVisual and LoadComponent,
// plus what the plug-in does with the application it starts (RaiseStartup, RaiseUnhandledException).
using System.IO;
using System.Reflection;
using System.Windows.Markup;

namespace System.Windows
{
    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class StartupEventArgs : EventArgs
    {
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            this.ExceptionObject = ex;
            this.Handled = handled;
        }

        public Exception ExceptionObject { get; set; }

        public bool Handled { get; set; }
    }

    public class Application
    {
        public event StartupEventHandler Startup;

        public event EventHandler Exit;

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public UIElement RootVisual { get; set; }

        /// <summary>
        /// Builds the component from its XAML, an embedded resource named as the path after
        /// "component/" in "/Assembly;component/Path.xaml".
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(new string[] { ";component/" }, StringSplitOptions.None);
            Stream stream = Assembly.Load(parts[0]).GetManifestResourceStream(parts[1]);
            if (stream == null)
            {
                throw new ArgumentException("No resource " + resourceLocator.OriginalString);
            }
            using (StreamReader reader = new StreamReader(stream))
            {
                XamlObjectBuilder.Build(reader, component);
            }
        }

        /// <summary>
        /// The plug-in raises Startup once the application object is created.
        /// </summary>
        public void RaiseStartup()
        {
            if (this.Startup != null)
            {
                this.Startup(this, new StartupEventArgs());
            }
        }

        /// <summary>
        /// The plug-in hands an exception nothing caught to UnhandledException; returns whether a
        /// handler marked it handled.
        /// </summary>
        public bool RaiseUnhandledException(Exception exception)
        {
            ApplicationUnhandledExceptionEventArgs args = new ApplicationUnhandledExceptionEventArgs(exception, false);
            if (this.UnhandledException != null)
            {
                this.UnhandledException(this, args);
            }
            return args.Handled;
        }
    }
}
