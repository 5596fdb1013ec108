// Stand-in for Silverlight's text elements (System.Windows.Documents) that PreviewSilverlight and the
// XAML it is given use. Values Silverlight converts to fonts and brushes are kept as the markup's text.
using System.Collections.ObjectModel;
using System.Windows.Markup;

namespace System.Windows.Documents
{
    public abstract class TextElement : DependencyObject
    {
        public double FontSize { get; set; }

        public string FontWeight { get; set; }

        public string FontStyle { get; set; }

        public string Foreground { get; set; }
    }

    public abstract class Inline : TextElement
    {
        public string TextDecorations { get; set; }
    }

    public class InlineCollection : Collection<Inline>
    {
    }

    [ContentProperty("Text")]
    public sealed class Run : Inline
    {
        public string Text { get; set; }
    }

    public sealed class LineBreak : Inline
    {
    }

    [ContentProperty("Child")]
    public sealed class InlineUIContainer : Inline
    {
        public UIElement Child { get; set; }
    }

    public abstract class Block : TextElement
    {
    }

    public class BlockCollection : Collection<Block>
    {
    }

    [ContentProperty("Inlines")]
    public sealed class Paragraph : Block
    {
        private readonly InlineCollection inlines = new InlineCollection();

        public InlineCollection Inlines
        {
            get { return this.inlines; }
        }
    }
}
