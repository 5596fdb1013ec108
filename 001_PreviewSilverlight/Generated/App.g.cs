// The partial class that Silverlight's build generates from App.xaml.
using System;
using System.Windows;
using System.Windows.Controls;

namespace PreviewSilverlight
{
    public partial class App : Application
    {
        public void InitializeComponent()
        {
            Application.LoadComponent(this, new Uri("/PreviewSilverlight;component/App.xaml", UriKind.Relative));
        }
    }
}
