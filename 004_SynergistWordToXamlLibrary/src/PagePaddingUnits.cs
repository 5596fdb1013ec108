/*
 * Unit for PagePadding, turned into the suffix px or in.
 */
namespace Synergist.WordToXamlLibrary
{
	public enum PagePaddingUnits
	{
		Pixels,
		Inches
	}
}
