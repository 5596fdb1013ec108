// Stand-in for Silverlight's controls (System.Windows.Controls) that PreviewSilverlight and the XAML
// it is given use. Nothing is drawn: properties hold what the markup sets, and values Silverlight
// converts to brushes, thicknesses or images are kept as the markup's text.
using System.Collections.ObjectModel;
using System.Text;
using System.Windows.Documents;
using System.Windows.Markup;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        protected UIElement Content { get; set; }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class ScrollViewer : ContentControl
    {
    }

    public class UIElementCollection : Collection<UIElement>
    {
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        private readonly UIElementCollection children = new UIElementCollection();

        public UIElementCollection Children
        {
            get { return this.children; }
        }
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    [ContentProperty("Inlines")]
    public class TextBlock : FrameworkElement
    {
        private readonly InlineCollection inlines = new InlineCollection();

        public InlineCollection Inlines
        {
            get { return this.inlines; }
        }

        /// <summary>
        /// The text of the runs; setting it leaves one run holding the text.
        /// </summary>
        public string Text
        {
            get
            {
                StringBuilder text = new StringBuilder();
                foreach (Inline inline in this.inlines)
                {
                    Run run = inline as Run;
                    if (run != null)
                    {
                        text.Append(run.Text);
                    }
                }
                return text.ToString();
            }
            set
            {
                this.inlines.Clear();
                this.inlines.Add(new Run() { Text = value });
            }
        }
    }

    public class Image : FrameworkElement
    {
        public string Source { get; set; }
    }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        public UIElement Child { get; set; }

        public string CornerRadius { get; set; }

        public string BorderBrush { get; set; }

        public string BorderThickness { get; set; }

        public string Background { get; set; }
    }

    [ContentProperty("Blocks")]
    public class RichTextBox : Control
    {
        private readonly BlockCollection blocks = new BlockCollection();

        public BlockCollection Blocks
        {
            get { return this.blocks; }
        }
    }
}
