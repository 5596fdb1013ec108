// Stand-in for Silverlight's controls (System.Windows.Controls) that PreviewSilverlight and the XAML
// it is given use. Nothing is drawn: properties hold what the markup sets.
using System.Collections.ObjectModel;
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
    }
}
