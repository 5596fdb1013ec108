// Does what the Silverlight plug-in does for the preview page, and no more: the page's XamlText element
// holds the text of the XAML file given, App is created and started, Loaded is raised on its root visual
// and what nothing caught goes to the application. Then prints the element tree it shows.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Markup;
using PreviewSilverlight;

namespace PreviewSilverlightHost
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            HtmlElement field = HtmlPage.Document.CreateElement("textarea");
            field.Id = "XamlText";
            field.SetProperty("value", File.ReadAllText(args[0]));
            HtmlPage.Document.Body.AppendChild(field);

            App app = new App();
            try
            {
                app.RaiseStartup();
                ((FrameworkElement)app.RootVisual).RaiseLoaded();
            }
            catch (Exception exception)
            {
                if (!app.RaiseUnhandledException(exception))
                {
                    throw;
                }
            }
            Print(app.RootVisual, string.Empty);
        }

        // Each element's type and text, then the elements its content property holds.
        private static void Print(object element, string indent)
        {
            Type type = element.GetType();
            PropertyInfo text = type.GetProperty("Text");
            Console.WriteLine(indent + type.Name + (text == null ? string.Empty : " \"" + text.GetValue(element, null) + "\""));

            ContentPropertyAttribute content = (ContentPropertyAttribute)Attribute.GetCustomAttribute(type, typeof(ContentPropertyAttribute), true);
            object children = (content == null) ? null : type.GetProperty(content.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(element, null);
            if (children is IEnumerable && !(children is string))
            {
                foreach (object child in (IEnumerable)children)
                {
                    Print(child, indent + "  ");
                }
            }
            else if (children != null && !(children is string))
            {
                Print(children, indent + "  ");
            }
        }
    }
}
