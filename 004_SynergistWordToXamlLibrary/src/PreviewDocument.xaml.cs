using System.Windows.Navigation;

namespace Synergist.WordToXamlLibrary
{
	/// <summary>
	/// Interaction logic for PreviewDocument.xaml
	/// </summary>
	public sealed partial class PreviewDocument : NavigationWindow
	{
		/// <summary>
		/// Window that shows the generated FlowDocument; in WPF mode its resources hold the
		/// embedded images.
		/// </summary>
		public PreviewDocument()
		{
			InitializeComponent();
		}
	}
}
