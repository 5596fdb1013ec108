// The partial class that Silverlight's build generates from ListItem.xaml.
using System;
using System.Windows;
using System.Windows.Controls;

namespace PreviewSilverlight
{
    public partial class ListItem : UserControl
    {
        internal StackPanel LayoutRoot;

        public void InitializeComponent()
        {
            Application.LoadComponent(this, new Uri("/PreviewSilverlight;component/ListItem.xaml", UriKind.Relative));
            this.LayoutRoot = (StackPanel)this.FindName("LayoutRoot");
        }
    }
}
