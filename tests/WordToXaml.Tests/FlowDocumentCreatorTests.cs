/*
 * Tests that FlowDocumentCreator turns WordprocessingML into WPF or Silverlight XAML, writes the
 * pictures it refers to and reports its progress. Each test builds a small .docx with Docx, and
 * the tests that need Word's own OpenXML open it in Word through Open. The class is its own
 * IProgress, so StepProgress collects the reported statuses in steps for the asserts. Each
 * instance gets a fresh temporary folder that holds the .docx, its pictures and the XAML output;
 * Dispose deletes that folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Microsoft.Office.Interop.Word;
using Synergist.WordToXamlLibrary;
using Xunit;

namespace WordToXaml.Tests
{
	public partial class FlowDocumentCreatorTests : IProgress, IDisposable
	{
		private const string Namespaces = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" xmlns:v=\"urn:schemas-microsoft-com:vml\"";

		/// <summary>
		/// VML shapes whose sizes, shadow and paths the stylesheets turn into XAML values; the {0}
		/// in the text checks that braces get escaped.
		/// </summary>
		private const string Shapes = "<w:p><w:r><w:t>Price {0}</w:t><w:pict><v:roundrect arcsize=\"32768f\" style=\"width:100pt;height:50pt\"><v:shadow on=\"t\" offset=\"3pt,4pt\"/></v:roundrect><v:shape path=\"m 0 0l 100 0 100 100x e\" style=\"width:10pt;height:10pt\"/><v:roundrect arcsize=\"10%\" style=\"width:100pt;height:50pt\"/><v:shape path=\"m 0 0 l 10 10 qx 20 20 l 30 30\" style=\"width:10pt;height:10pt\"/></w:pict></w:r></w:p>";

		/// <summary>
		/// One of each construct the transform handles: a heading style, a formatted run with a
		/// break, a table, a numbered item, an embedded picture and the shapes.
		/// </summary>
		private const string Body = "<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr><w:r><w:t>Title</w:t></w:r></w:p><w:p><w:r><w:rPr><w:b/><w:i/><w:u w:val=\"single\"/><w:sz w:val=\"24\"/><w:color w:val=\"FF0000\"/></w:rPr><w:t>Bold</w:t><w:br/></w:r></w:p><w:tbl><w:tr><w:tc><w:p><w:r><w:t>A1</w:t></w:r></w:p></w:tc></w:tr></w:tbl><w:p><w:pPr><w:numPr><w:numId w:val=\"1\"/></w:numPr></w:pPr><w:r><w:t>Item</w:t></w:r></w:p><w:p><w:r><w:drawing><wp:extent cx=\"19050\" cy=\"19050\"/><a:blip r:embed=\"rId1\"/></w:drawing></w:r></w:p>" + Shapes;

		/// <summary>
		/// Statuses in the order StepProgress received them, so a test can assert the exact
		/// sequence of steps.
		/// </summary>
		private List<string> steps = new List<string>();

		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets its own unique folder.
		/// </summary>
		private string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

		public void StepProgress(string statusText)
		{
			this.steps.Add(statusText);
		}

		public void Dispose()
		{
			// Deletes recursively, because the tests write the docx, pictures and media subfolders
			// here.
			Directory.Delete(this.folder, true);
		}

		[Theory]
		[InlineData(XamlType.WPF, "FlowDocument", "PagePadding=\"0.5in\" ColumnWidth=\"Auto\"", "<List MarkerStyle=\"Disc\">", "<TableCell>", "<InlineUIContainer>")]
		[InlineData(XamlType.SilverlightStackPanel, "StackPanel", "<TextBlock Synergist:Text.IgnoreWhiteSpace=\"True\">", "<Run Text=\"• \" />")]
		[InlineData(XamlType.SilverlightRichTextBox, "RichTextBox", "<Paragraph>", "<Run Text=\"• \" />", "<InlineUIContainer>")]
		public void CreateXamlWritesEachXamlTypeWithItsPictures(XamlType xamlType, string root, params string[] parts)
		{
			FlowDocumentOptions options = new FlowDocumentOptions { XamlType = xamlType, PagePadding = 0.5, PagePaddingUnits = PagePaddingUnits.Inches, AutoColumnWidth = true };
			string fileName = Path.Combine(this.folder, "doc.xaml");
			// The test passes itself as the progress sink, which fills steps.
			new FlowDocumentCreator(options).CreateXaml(this.WordOpenXml(Body), fileName, this);

			string xaml = File.ReadAllText(fileName);
			XmlDocument document = new XmlDocument();
			document.LoadXml(xaml);
			Assert.Equal(root, document.DocumentElement.LocalName);
			// w:sz is in half-points: 24 gives 12pt, and 12 × 96 / 72 gives FontSize 16.
			Assert.Contains("<Run Text=\"Bold\" FontWeight=\"Bold\" FontStyle=\"Italic\" TextDecorations=\"Underline\" FontSize=\"16\" Foreground=\"#FF0000\" />", xaml);
			Assert.Contains("<LineBreak />", xaml);
			// The extent is in EMU, at 9525 per pixel: 19050 / 9525 gives Width and Height 2.
			Assert.Contains("<Image Source=\"media/image1.png\" Width=\"2\" Height=\"2\" />", xaml);
			Assert.True(File.Exists(Path.Combine(this.folder, "media", "image1.png")));
			Assert.All(parts, part => Assert.Contains(part, xaml));
			Assert.Equal(new[] { "Getting Word OpenXML", "Transforming" }, this.steps);
		}

		[Fact]
		public void CreateXamlRejectsUnknownUnitsAndTextThatIsNotXml()
		{
			// A PagePaddingUnits cast from a bare integer is rejected even though the input is
			// well-formed XML.
			FlowDocumentOptions options = new FlowDocumentOptions { PagePaddingUnits = (PagePaddingUnits)2 };
			string fileName = Path.Combine(this.folder, "doc.xaml");
			Assert.Throws<InvalidOperationException>(() => new FlowDocumentCreator(options).CreateXaml("<x/>", fileName, null));
			Assert.Throws<XmlException>(() => new FlowDocumentCreator(new FlowDocumentOptions()).CreateXaml("not xml", fileName, null));
		}

		[Fact]
		public void CreateXamlOfAWordFileQuitsWordEvenWhenItFails()
		{
			string docx = this.Docx(Body);
			FlowDocumentOptions options = new FlowDocumentOptions { XamlType = XamlType.SilverlightStackPanel, AutoPagePadding = true };
			// This overload takes the .docx path itself, so the creator drives Word to read it.
			string xaml = new FlowDocumentCreator(options).CreateXaml(docx);

			Assert.StartsWith("<StackPanel", xaml);
			Assert.Contains("<Run Text=\"Title\" />", xaml);
			// The embedded picture is extracted to a media folder beside the .docx.
			Assert.True(File.Exists(Path.Combine(this.folder, "media", "image1.png")));

			options.AutoPagePadding = false;
			// Turning AutoPagePadding off makes the creator read the invalid units, so the second
			// run fails partway.
			options.PagePaddingUnits = (PagePaddingUnits)2;
			Assert.Throws<InvalidOperationException>(() => new FlowDocumentCreator(options).CreateXaml(docx));
			// Even after that failure, no Word application may still be counted as running.
			Assert.Equal(0, ApplicationClass.Running);
		}

		[Fact]
		public void CreateXamlCopiesALinkedPictureBesideTheFile()
		{
			string fileName = Path.Combine(this.folder, "doc.xaml");
			// A picture given by r:link instead of r:embed; rId2 points at the external file Docx
			// writes.
			string linked = "<w:p><w:r><w:drawing><a:blip r:link=\"rId2\"/></w:drawing></w:r></w:p>";
			new FlowDocumentCreator(new FlowDocumentOptions { AutoPagePadding = true }).CreateXaml(this.WordOpenXml(linked), fileName, null);

			// The linked file is copied next to the XAML and referred to by its bare file name.
			Assert.Contains("<Image Source=\"linked.png\" />", File.ReadAllText(fileName));
			Assert.True(File.Exists(Path.Combine(this.folder, "linked.png")));
		}

		[Fact]
		public void StylesheetsUseTheTransformUtilities()
		{
			string xaml = new FlowDocumentCreator(new FlowDocumentOptions { AutoPagePadding = true }).CreateXaml(this.Docx(Shapes));

			// {} escapes the brace, so XAML doesn't read {0} as a markup extension.
			Assert.Contains("<Run Text=\"Price {}{0}\" />", xaml);
			Assert.Contains("CornerRadius=\"33.333", xaml);
			// The shadow offset of 3pt,4pt is 5pt long, and 5 × 4 / 3 gives about 6.666 pixels.
			Assert.Contains("ShadowDepth=\"6.666", xaml);
			// atan2(-4, 3) is about -53.131°, and adding 360 gives about 306.869.
			Assert.Contains("Direction=\"306.869", xaml);
			// The commands are spaced out, coordinate pairs are joined by commas, x becomes z and
			// the e end marker is dropped.
			Assert.Contains("Data=\"m 0,0 l 100,0 100,100 z\"", xaml);
			// 10% of the 50pt short side is 5pt, which is about 6.666 pixels.
			Assert.Contains("CornerRadius=\"6.666", xaml);
			// The qx segment is dropped and only the line segments remain.
			Assert.Contains("Data=\"m 0,0 l 10,10 l 30,30 \"", xaml);
		}

		[Fact]
		public void WpfStartsAListForEachNumbering()
		{
			string item = "<w:p><w:pPr><w:numPr><w:numId w:val=\"{0}\"/></w:numPr></w:pPr><w:r><w:t>{1}</w:t></w:r></w:p>";
			// Two items under numId 1, which is bullet in numbering.xml, then two under numId 2,
			// which is decimal.
			string body = string.Format(item, 1, "Red") + string.Format(item, 1, "Blue") + string.Format(item, 2, "One") + string.Format(item, 2, "Two");
			XmlDocument document = new XmlDocument();
			document.LoadXml(new FlowDocumentCreator(new FlowDocumentOptions { AutoPagePadding = true }).CreateXaml(this.Docx(body)));

			List<string> lists = new List<string>();
			foreach (XmlElement list in document.GetElementsByTagName("List"))
			{
				// Records each List's marker and its run texts, in document order, as
				// "marker:text,text".
				lists.Add(list.GetAttribute("MarkerStyle") + ":" + string.Join(",", list.SelectNodes(".//@Text").Cast<XmlAttribute>().Select(text => text.Value)));
			}
			// A change of numId starts a new List, and each List takes its marker from its own
			// numbering format.
			Assert.Equal(new[] { "Disc:Red,Blue", "Decimal:One,Two" }, lists);
		}

		private string WordOpenXml(string body)
		{
			// Takes WordOpenXML from the document Open returns, which is the input the
			// three-argument CreateXaml expects.
			return this.Open(body).WordOpenXML;
		}

		/// <summary>
		/// Opens the body's .docx in Word, as the add-in hands its document on, and quits Word.
		/// </summary>
		private Document Open(string body)
		{
			// Documents.Open takes every argument by ref as object, so the path and Type.Missing
			// are boxed into locals.
			object name = this.Docx(body);
			object none = Type.Missing;
			ApplicationClass word = new ApplicationClass();
			Document document = word.Documents.Open(ref name, ref none, ref none, ref none, ref none, ref none, ref none, ref none, ref none, ref none, ref none, ref none, ref none, ref none, ref none, ref none);
			word.Quit(ref none, ref none, ref none);
			return document;
		}

		/// <summary>
		/// Writes a small .docx holding the body, a bullet list format and a picture, and a picture
		/// it links to.
		/// </summary>
		private string Docx(string body)
		{
			// Rewritten on every call; the relationship rId2 refers to linked.png here by an
			// absolute file URI.
			string pictures = Path.Combine(this.folder, "pictures");
			Directory.CreateDirectory(pictures);
			MemoryStream png = new MemoryStream();
			// The picture is a 2 × 2 PNG, which is why the embedded image comes out with Width and
			// Height 2.
			new Bitmap(2, 2).Save(png, ImageFormat.Png);
			File.WriteAllBytes(Path.Combine(pictures, "linked.png"), png.ToArray());

			// Every call writes the same doc.docx, so the XAML derived from it is named doc.XAML.
			string docx = Path.Combine(this.folder, "doc.docx");
			using (ZipArchive zip = new ZipArchive(File.Create(docx), ZipArchiveMode.Create))
			{
				Write(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/></Types>");
				Write(zip, "word/document.xml", "<w:document " + Namespaces + "><w:body>" + body + "</w:body></w:document>");
				// Two concrete numberings, 1 for bullet and 2 for decimal, each backed by its own
				// abstractNum.
				Write(zip, "word/numbering.xml", "<w:numbering " + Namespaces + "><w:abstractNum w:abstractNumId=\"0\"><w:lvl w:ilvl=\"0\"><w:numFmt w:val=\"bullet\"/></w:lvl></w:abstractNum><w:num w:numId=\"1\"><w:abstractNumId w:val=\"0\"/></w:num><w:abstractNum w:abstractNumId=\"1\"><w:lvl w:ilvl=\"0\"><w:numFmt w:val=\"decimal\"/></w:lvl></w:abstractNum><w:num w:numId=\"2\"><w:abstractNumId w:val=\"1\"/></w:num></w:numbering>");
				Write(zip, "word/_rels/document.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"image\" Target=\"media/image1.png\"/><Relationship Id=\"rId2\" Type=\"image\" Target=\"" + new Uri(Path.Combine(pictures, "linked.png")).AbsoluteUri + "\" TargetMode=\"External\"/></Relationships>");
				// The same PNG bytes are stored in the package, as the target of rId1.
				using (Stream stream = zip.CreateEntry("word/media/image1.png").Open())
				{
					png.WriteTo(stream);
				}
			}

			return docx;
		}

		private static void Write(ZipArchive zip, string name, string text)
		{
			// Disposing the writer flushes the text and closes the entry before the next one is
			// created.
			using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
			{
				writer.Write(text);
			}
		}
	}
}
