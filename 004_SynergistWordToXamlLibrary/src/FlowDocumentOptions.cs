/*
 * Settings bag that FlowDocumentCreator reads to pick the stylesheet and fill its parameters.
 * Every property starts at its type's default (false, 0, null, Pixels, WPF) except
 * DropShadowSoftness, which starts at 0.1.
 */
namespace Synergist.WordToXamlLibrary
{
	public class FlowDocumentOptions
	{
		public FlowDocumentOptions()
		{
			this.DropShadowSoftness = 0.1;
		}

		public double DropShadowSoftness { get; set; }

		public double DropShadowNoise { get; set; }

		public bool IsOptimalParagraphEnabled { get; set; }

		public bool IsHyphenationEnabled { get; set; }

		public bool IsColumnWidthFlexible { get; set; }

		public double ColumnWidth { get; set; }

		public string ColumnWidthUnits { get; set; }

		public bool AutoColumnWidth { get; set; }

		public double PagePadding { get; set; }

		public PagePaddingUnits PagePaddingUnits { get; set; }

		public bool AutoPagePadding { get; set; }

		public XamlType XamlType { get; set; }
	}
}
