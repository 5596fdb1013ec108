// The partial class that Silverlight's build generates from List.xaml.
using System;
using System.Windows;
using System.Windows.Controls;

namespace PreviewSilverlight
{
    public partial class List : UserControl
    {
        internal StackPanel LayoutRoot;

        public void InitializeComponent()
        {
            Application.LoadComponent(this, new Uri("/PreviewSilverlight;component/List.xaml", UriKind.Relative));
            this.LayoutRoot = (StackPanel)this.FindName("LayoutRoot");
        }
    }
}
