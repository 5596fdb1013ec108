// Stand-in for the Silverlight namespaces that PreviewSilverlight's files name in their usings and
// use nothing from (System.Windows.Ink, System.Windows.Media.Animation); each holds one of its types.
namespace System.Windows.Ink
{
    public sealed class Stroke : DependencyObject
    {
    }
}

namespace System.Windows.Media.Animation
{
    public sealed class Storyboard : DependencyObject
    {
    }
}
