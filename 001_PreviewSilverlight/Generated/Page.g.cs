// The partial class that Silverlight's build generates from Page.xaml.
using System;
using System.Windows;
using System.Windows.Controls;

namespace PreviewSilverlight
{
    public partial class Page : UserControl
    {
        internal Grid LayoutRoot;

        internal ScrollViewer TextParent;

        public void InitializeComponent()
        {
            Application.LoadComponent(this, new Uri("/PreviewSilverlight;component/Page.xaml", UriKind.Relative));
            this.LayoutRoot = (Grid)this.FindName("LayoutRoot");
            this.TextParent = (ScrollViewer)this.FindName("TextParent");
        }
    }
}
