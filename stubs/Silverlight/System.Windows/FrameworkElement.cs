// Stand-in for Silverlight's UIElement and FrameworkElement (System.Windows): Effect, Width, Height, the
// Loaded event, which the plug-in raises through RaiseLoaded, and FindName over the names of the XAML
// that built the element.
using System.Collections.Generic;
using System.Windows.Markup;
using System.Windows.Media.Effects;

namespace System.Windows
{
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
    }

    public class UIElement : DependencyObject
    {
        public Effect Effect { get; set; }
    }

    public class FrameworkElement : UIElement
    {
        internal Dictionary<string, object> Names;

        public event RoutedEventHandler Loaded;

        public double Width { get; set; }

        public double Height { get; set; }

        public object FindName(string name)
        {
            object element = null;
            if (this.Names != null)
            {
                this.Names.TryGetValue(name, out element);
            }
            return element;
        }

        /// <summary>
        /// The plug-in raises Loaded once the element is in the shown tree, then on the elements
        /// it holds, including those its handlers put there.
        /// </summary>
        public void RaiseLoaded()
        {
            if (this.Loaded != null)
            {
                this.Loaded(this, new RoutedEventArgs());
            }
            foreach (object child in XamlObjectBuilder.ContentOf(this))
            {
                FrameworkElement element = child as FrameworkElement;
                if (element != null)
                {
                    element.RaiseLoaded();
                }
            }
        }
    }
}
