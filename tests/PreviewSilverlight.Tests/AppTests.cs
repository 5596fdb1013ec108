/*
 * Drives App the way the browser plug-in would. Show puts the XAML text in a XamlText textarea on
 * the page, then raises Startup and Loaded on the Page that App sets as RootVisual. It returns
 * what ended up in the TextParent scroll viewer. The facts check that valid markup appears as
 * built objects, that bad markup or a missing field leaves the viewer empty, that an unhandled
 * exception becomes a script error, and how Text.IgnoreWhiteSpace and List behave.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Documents;
using Xunit;

namespace PreviewSilverlight.Tests
{
    public class AppTests
    {
        private const string Namespaces = " xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:s='clr-namespace:Synergist;assembly=PreviewSilverlight' xmlns:p='clr-namespace:PreviewSilverlight;assembly=PreviewSilverlight'";

        // Starts App as the plug-in does, the page's XamlText holding the text (no such element for null).
        private static object Show(string xaml)
        {
            // A field left by an earlier call is removed first, so a null argument really leaves
            // the page without XamlText.
            HtmlElement field = HtmlPage.Document.GetElementById("XamlText");
            if (field != null)
            {
                HtmlPage.Document.Body.RemoveChild(field);
            }
            if (xaml != null)
            {
                field = HtmlPage.Document.CreateElement("textarea");
                field.Id = "XamlText";
                field.SetProperty("value", xaml);
                HtmlPage.Document.Body.AppendChild(field);
            }
            App app = new App();
            app.RaiseStartup();
            Page page = (Page)app.RootVisual;
            page.RaiseLoaded();
            return ((ScrollViewer)page.FindName("TextParent")).Content;
        }

        [Fact]
        public void PageShowsXamlText()
        {
            StackPanel panel = (StackPanel)Show("<StackPanel" + Namespaces + "><TextBlock><Run Text='a'/><Run>b</Run></TextBlock></StackPanel>");
            Assert.Equal(new[] { "a", "b" }, ((TextBlock)panel.Children.Single()).Inlines.Cast<Run>().Select(r => r.Text));
            Assert.Null(Show("<StackPanel" + Namespaces + "><Unknown/></StackPanel>"));
            Assert.Null(Show(null));
        }

        [Fact]
        public void UnhandledExceptionIsReportedToPage()
        {
            TextWriter error = Console.Error;
            StringWriter script = new StringWriter();
            Console.SetError(script);
            try
            {
                // The call returns true, and standard error is captured around it and restored in
                // finally even if the assertion fails.
                Assert.True(new App().RaiseUnhandledException(new Exception("say \"hi\"\r\nnow")));
            }
            finally
            {
                Console.SetError(error);
            }
            // Traced on the message: the double quotes become single quotes, and the CR LF pair
            // becomes an escaped \n inside a JavaScript throw statement.
            Assert.Equal("throw new Error(\"Unhandled Error in Silverlight 2 Application say 'hi'\\nnow\");", script.ToString().Trim());
        }

        [Fact]
        public void IgnoreWhiteSpaceDropsSingleSpaceRuns()
        {
            TextBlock block = (TextBlock)Show("<TextBlock s:Text.IgnoreWhiteSpace='True'" + Namespaces + "><Run Text='a'/><Run Text=' '/><LineBreak/><Run Text='b'/><Run Text='  '/><Run Text=''/><Run Text=' '/></TextBlock>");
            // Of the seven inlines, the two runs of exactly one space go; the LineBreak (null
            // here), the two-space run and the empty run stay.
            Assert.Equal(new[] { "a", null, "b", "  ", "" }, block.Inlines.Select(i => i is Run ? ((Run)i).Text : null));
        }

        [Fact]
        public void ListHoldsListItems()
        {
            List list = (List)Show("<p:List" + Namespaces + "><p:ListItem/><p:ListItem/></p:List>");
            Assert.Equal(2, list.ListItems.Count);
            Assert.Empty(((List)Show("<p:List" + Namespaces + "/>")).ListItems);
        }
    }
}
