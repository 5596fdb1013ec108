// Stand-in for the Silverlight effects and shapes (System.Windows.Media.Effects, System.Windows.Shapes)
// that the XAML given to PreviewSilverlight uses. Nothing is drawn: geometry and brushes are kept as
// the markup's text.
namespace System.Windows.Media.Effects
{
    public abstract class Effect : DependencyObject
    {
    }

    public sealed class DropShadowEffect : Effect
    {
        public double ShadowDepth { get; set; }

        public double Direction { get; set; }
    }
}

namespace System.Windows.Shapes
{
    public sealed class Path : FrameworkElement
    {
        public string Data { get; set; }

        public string Stroke { get; set; }

        public string Stretch { get; set; }
    }
}
