// Stand-in for Silverlight's text elements (System.Windows.Documents) that PreviewSilverlight and the
// XAML it is given use.
using System.Collections.ObjectModel;
using System.Windows.Markup;

namespace System.Windows.Documents
{
    public abstract class TextElement : DependencyObject
    {
    }

    public abstract class Inline : TextElement
    {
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
}
