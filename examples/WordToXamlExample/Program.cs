using System;
using System.IO;
using Synergist.WordToXamlLibrary;

namespace WordToXamlExample
{
	/// <summary>
	/// Converts the .docx named first to the XamlType named second (WPF, SilverlightStackPanel or
	/// SilverlightRichTextBox) through Word, and prints the XAML; pictures go beside the .docx.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			FlowDocumentOptions options = new FlowDocumentOptions();
			options.XamlType = (XamlType)Enum.Parse(typeof(XamlType), args[1]);
			options.AutoPagePadding = true;
			options.AutoColumnWidth = true;

			FlowDocumentCreator creator = new FlowDocumentCreator(options);
			// A full path, so the pictures have a folder to go to.
			Console.WriteLine(creator.CreateXaml(Path.GetFullPath(args[0])));
		}
	}
}
