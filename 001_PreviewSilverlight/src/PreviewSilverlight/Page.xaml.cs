using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Diagnostics;
using System.Windows.Browser;

namespace PreviewSilverlight
{
    public partial class Page : UserControl
    {
        /// <summary>
        /// Root visual created by App at startup; its Loaded handler reads the page markup once and
        /// renders it.
        /// </summary>
        public Page()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                
                // Read the markup from the XamlText field of the hosting page.
                System.Windows.Browser.HtmlElement field = HtmlPage.Document.GetElementById("XamlText");
                // Null when the hosting page has no element with id XamlText or its value is not a
                // string; the catch below absorbs the failure.
                string xamlText = field.GetProperty("value") as String;

                // Any parse or creation error is written to the debug output only, leaving the
                // previous content in place.
                object control = XamlReader.Load(xamlText);
                // Add the new control to the page.
                TextParent.Content = control;

   

            } catch (Exception ex)
            {
                // This exception is thrown if a XAML parsing or creation error occurs.
                Debug.WriteLine(ex.Message);
            }

        }
    }
}
