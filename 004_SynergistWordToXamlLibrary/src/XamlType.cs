/*
 * Selects the stylesheet and the preview path; WPF is the default value.
 */
namespace Synergist.WordToXamlLibrary
{
	public enum XamlType
	{
		WPF,
		SilverlightStackPanel,
		SilverlightRichTextBox
	}
}
