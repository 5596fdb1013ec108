/*
 * Converts a Word document's flat WordprocessingML package into XAML by running one of three
 * embedded XSLT stylesheets, chosen by the options' XamlType, and then saves, returns or previews
 * the result. Every path compiles the stylesheet with CreateTransform, loads the XML with external
 * resolution turned off, and builds an argument list with SetArguments. That list carries an
 * Imaging extension object plus the layout parameters taken from the options. The Imaging object
 * decides where pictures go: the folder of the output or source file, a temporary Silverlight app
 * folder, or the WPF preview window's resource dictionary.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Windows.Forms;
using Microsoft.Office.Interop.Word;
using System.Collections;
using Synergist.WordToXamlLibrary.Properties;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Synergist.WordToXamlLibrary
{
	public class FlowDocumentCreator
	{
		/// <summary>
		/// The reference is kept rather than copied, so changes to the caller's instance after
		/// construction apply to later conversions.
		/// </summary>
		private FlowDocumentOptions options;

		public FlowDocumentCreator(FlowDocumentOptions options)
		{
			if (options == null)
			{
				throw new ArgumentNullException("options");
			}

			this.options = options;
		}

		/// <summary>
		/// Maps the unit enum to the suffix appended to the PagePadding parameter; a value outside
		/// the two members throws instead of producing a malformed length.
		/// </summary>
		private string PagePaddingUnits
		{
			get
			{
				switch (this.options.PagePaddingUnits)
				{
					case Synergist.WordToXamlLibrary.PagePaddingUnits.Pixels:
						return "px";

					case Synergist.WordToXamlLibrary.PagePaddingUnits.Inches:
						return "in";

					default:
						throw new InvalidOperationException("Invalid Page Padding Units.");
				}
			}
		}

		/// <summary>
		/// Parses a complete XAML string and shows it modally; a root other than FlowDocument
		/// leaves the window's content null, and parse errors are not caught here.
		/// </summary>
		public static void ShowXaml(string xaml)
		{
			// Show a preview window
			PreviewDocument preview = new PreviewDocument();

			XmlTextReader r = new XmlTextReader(xaml, XmlNodeType.Document, null);
			FlowDocument doc = XamlReader.Load(r) as FlowDocument;

			preview.Content = doc;
			preview.ShowDialog();
		}

		/// <summary>
		/// Asks for a target path, then does the conversion inside the progress dialog's Load
		/// handler, so the work starts only once the dialog exists and runs on the UI thread. IO
		/// and XSLT errors are shown in a message box and leave the created flag false, so the
		/// output is opened only after a successful write.
		/// </summary>
		[CLSCompliant(false)]
		public void Create(Microsoft.Office.Interop.Word.Document document)
		{
			using (SaveFileDialog dialog = new SaveFileDialog())
			{
				dialog.FileName = Path.ChangeExtension(document.Name, Resources.FileExtension);
				dialog.Filter = Resources.Filters;
				dialog.DefaultExt = Resources.FileExtension;
				dialog.Title = Resources.SaveAsTitle;

				if (dialog.ShowDialog() == DialogResult.OK)
				{
					Cursor.Current = Cursors.WaitCursor;
					bool created = false;

					// Four steps match the calls made: LoadingTransform here, GettingWordOpenXml
					// and Transforming inside CreateXaml, and Done after it.
					using (CreatingWpf progressForm = new CreatingWpf(4))
					{
						progressForm.Load += (loadSender, loadEventArgs) =>
						{
							progressForm.StepProgress(Resources.LoadingTransform);
							try
							{
									this.CreateXaml(document.WordOpenXML, dialog.FileName, progressForm);
									progressForm.StepProgress(Resources.Done);
									created = true;
							}
							catch (IOException exception)
							{
								MessageBox.Show(exception.Message, "Error Creating XAML File");
								return;
							}
							catch (XsltException exception)
							{
								MessageBox.Show(exception.Message, "Error Transforming XML");
								return;
							}
							finally
							{
								// Closing the form ends the ShowDialog call below on success and
								// failure alike; the dialog has no control box, so it could not
								// otherwise be dismissed.
								progressForm.Close();
							}
						};

						progressForm.ShowDialog();
					}

					// Runs once the dialog has returned, whatever the outcome.
					Cursor.Current = Cursors.Default;
					// Opens the saved file with the program associated with its extension, once it is
					// written.
					if (created)
						Process.Start(dialog.FileName);
				}
			}
		}

		/// <summary>
		/// Writes UTF-8 XAML to fileName; progressForm may be null, in which case no steps are
		/// reported, otherwise it receives two. Imaging points at the output file's folder, so
		/// pictures embedded in the document are saved beside the XAML.
		/// </summary>
		public void CreateXaml(string wordOpenXml, string fileName, IProgress progressForm)
		{
			// The stylesheet is compiled before the XML is loaded, so a broken stylesheet fails
			// before any output file is created.
			XslCompiledTransform transform = CreateTransform(options.XamlType);

			XmlDocument xml = new XmlDocument();
			// With no resolver, DTDs or external entities referenced by the package are not
			// fetched while loading.
			xml.XmlResolver = null;
			if (progressForm != null)
			{
				progressForm.StepProgress(Resources.GettingWordOpenXml);
			}

			xml.LoadXml(wordOpenXml);

			// XmlTextWriter creates or overwrites the file here, before the transform runs.
			XmlTextWriter writer = new XmlTextWriter(fileName, Encoding.UTF8);
			if (progressForm != null)
			{
				progressForm.StepProgress(Resources.Transforming);
			}

			string directory = Path.GetDirectoryName(fileName);
			XsltArgumentList arguments = this.SetArguments(new Imaging(directory));

			try
			{
				transform.Transform(xml, arguments, writer);
			}
			finally
			{
				// Closed in finally so the file handle is released even when the transform throws.
				writer.Close();
			}
		}

		/// <summary>
		/// Starts a separate Word instance, opens the file, captures its WordOpenXML and closes it
		/// without saving, then transforms it in memory and returns the XAML text. Images go to the
		/// source document's folder.
		/// </summary>
		public string CreateXaml(string wordFilename)
		{
			ApplicationClass word = new ApplicationClass();
			try
			{
				object none = null;
				// False is passed as both ReadOnly and AddToRecentFiles when opening, and later as
				// SaveChanges when closing.
				object readOnly = false;
				object missing = System.Type.Missing;
				object fileName = wordFilename;
				Microsoft.Office.Interop.Word.Document document = word.Documents.Open(
					ref fileName, ref missing, ref readOnly, ref readOnly,
					ref missing, ref missing, ref missing, ref missing,
					ref missing, ref missing, ref missing, ref missing,
					ref missing, ref missing, ref missing, ref missing);

				string wordOpenXml = document.WordOpenXML;
				// The document is closed as soon as its XML is captured, so the rest of the work
				// needs no Word objects.
				document.Close(ref readOnly, ref none, ref none);

				XmlDocument xml = new XmlDocument();
				xml.XmlResolver = null;
				xml.LoadXml(wordOpenXml);

				XslCompiledTransform transform = CreateTransform(options.XamlType);
				XsltArgumentList arguments = this.SetArguments(new Imaging(Path.GetDirectoryName(wordFilename)));

				using (StringWriter writer = new StringWriter())
				{
					transform.Transform(xml, arguments, writer);

					writer.Close();
					writer.Flush();

					return writer.ToString();
				}
			}
			finally
			{
				object missing = System.Reflection.Missing.Value;
				// Quit in finally shuts the Word instance down even when opening or transforming
				// fails.
				word.Quit(ref missing, ref missing, ref missing);
			}
		}

		/// <summary>
		/// Transforms in memory and previews the result: WPF output goes to a modal window,
		/// Silverlight output to an HTML page in the default browser. Stylesheet compile errors are
		/// reported with their line and column and end the call, as do XSLT runtime errors.
		/// </summary>
		public void ShowFlowDocument(string wordOpenXml)
		{
			if (string.IsNullOrEmpty(wordOpenXml))
			{
				throw new ArgumentException(Resources.CannontBeNullOrEmpty, "wordOpenXml");
			}

			XslCompiledTransform transform = null;
			try
			{
				transform = CreateTransform(this.options.XamlType);
			}
			catch (XsltException exception)
			{
				string message = string.Format(
					CultureInfo.CurrentCulture,
					Resources.MessageLinePosition,
					exception.Message,
					exception.LineNumber,
					exception.LinePosition);

				MessageBox.Show(message, Resources.ErrorWithTransform);
				return;
			}

			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(wordOpenXml);

			StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture);
			XmlTextWriter writer = new XmlTextWriter(stringWriter);

			// Show a preview window
			PreviewDocument preview = new PreviewDocument();

			// Create an Imaging object
			Imaging imaging = null;
			// The imaging target must match the preview: the Silverlight page's package sits in
			// the same ClientBin folder, while the WPF window resolves pictures from its own
			// resources, which Imaging fills and references as DynamicResource.
			switch (this.options.XamlType)
			{
				case XamlType.SilverlightRichTextBox:
					imaging = new Imaging(Path.GetTempPath() + @"\WordFlowDocumentCreator Silverlight App\ClientBin");
					break;
				case XamlType.SilverlightStackPanel:
					imaging = new Imaging(Path.GetTempPath() + @"\WordFlowDocumentCreator Silverlight App\ClientBin");
					break;
				case XamlType.WPF:
					imaging = new Imaging(preview.Resources);
					break;
			}

			XsltArgumentList arguments = this.SetArguments(imaging);

			try
			{
				transform.Transform(doc, arguments, writer);
			}
			catch (XsltException exception)
			{
				MessageBox.Show(exception.Message, "Error Transforming XML");
				return;
			}

			// Closing the XmlTextWriter flushes it into the StringWriter before the text is read.
			writer.Close();

			string xaml = stringWriter.GetStringBuilder().ToString();
			// Both Silverlight variants share the browser preview.
			if (this.options.XamlType == XamlType.WPF)
			{
				PreviewWPF(preview, xaml);
			}
			else
			{
				PreviewSilverlight(xaml);
			}
		}

		/// <summary>
		/// This method takes the written XAML, and inserts it
		/// into a temporary HTML file and shows it in
		/// the default browser (which will hopefully have
		/// the HTML5 file extention associated with it). This
		/// method also takes care of creating a *.css file and
		/// a JavaScript file in the temporary directory.
		/// </summary>
		/// <param name="xaml">The formatted XAML</param>
		private static void PreviewSilverlight(string xaml)
		{
			// Create a directory for Silverlight application
			string tempDirectory = Path.GetTempPath() + @"\WordFlowDocumentCreator Silverlight App";
			if (!Directory.Exists(tempDirectory))
			{
				Directory.CreateDirectory(tempDirectory);
			}

			// Write the *.css file to that directory
			using (StreamWriter streamWriter = new StreamWriter(tempDirectory + @"\Normal.css"))
			{
				// Each preview run overwrites the stylesheet, script, page and package from the
				// library's resources.
				streamWriter.WriteLine(Resources.Normal);
				streamWriter.Flush();
			}

			// Write the *.js file to that directory
			using (StreamWriter streamWriter = new StreamWriter(tempDirectory + @"\SilverlightHandling.js"))
			{
				streamWriter.WriteLine(Resources.SilverlightHandling);
				streamWriter.Flush();
			}

			XmlDocument document = new XmlDocument();
			// The page template is parsed as XML, so it must be well-formed; only its first
			// textarea receives the XAML.
			document.Load(new StringReader(Resources.preview));

			// Insert the Xml into the textarea element
			XmlNode area = document.GetElementsByTagName("textarea")[0];
			// InnerText escapes the markup, so the XAML becomes text content rather than child
			// elements of the page.
			area.InnerText = xaml;

			// Save the document to a temporary *.html file
			// and show it in the default browser
			string resultHtml = tempDirectory + @"\preview.html";
			document.Save(resultHtml);

			if (!Directory.Exists(tempDirectory + @"\ClientBin"))
			{
				Directory.CreateDirectory(tempDirectory + @"\ClientBin");
			}

			// The package is written into ClientBin, the folder ShowFlowDocument gave Imaging, so
			// images and package share one folder.
			using (FileStream stream = File.Create(tempDirectory + @"\ClientBin\PreviewSilverlight.xap"))
			{
				stream.Write(Resources.PreviewSilverlight, 0, Resources.PreviewSilverlight.Length);
				stream.Flush();
			}

			// Opens the page with whatever program is registered for .html files.
			Process.Start(resultHtml);
		}

		/// <summary>
		/// Shows the XAML in the window whose resources already hold the images, so DynamicResource
		/// references resolve; invalid XAML is reported in a message box rather than thrown.
		/// </summary>
		private static void PreviewWPF(PreviewDocument preview, string xaml)
		{
			XmlTextReader r = new XmlTextReader(xaml, XmlNodeType.Document, null);
			try
			{
				FlowDocument doc = XamlReader.Load(r) as FlowDocument;

				preview.Content = doc;
				IDictionaryEnumerator e = preview.Resources.GetEnumerator();
				e.MoveNext();
				preview.ShowDialog();
			}
			catch (XamlParseException xamlException)
			{
				MessageBox.Show(xamlException.Message, Resources.InvalidXAMLGenerated);
			}
		}

		/// <summary>
		/// Compiles one embedded stylesheet per call, with debugging enabled, the document()
		/// function and embedded script allowed, and includes or imports resolved from assembly
		/// resources. Nothing is cached, so every conversion recompiles.
		/// </summary>
		private static XslCompiledTransform CreateTransform(XamlType xamlType)
		{
			XslCompiledTransform transform = new XslCompiledTransform(true);
			string source = string.Empty;
			switch (xamlType)
			{
				case XamlType.WPF:
					source = Resources.WordMLtoWPF;
					break;
				case XamlType.SilverlightRichTextBox:
					source = Resources.WordMLtoSilverlightRichTextBox;
					break;
				case XamlType.SilverlightStackPanel:
					source = Resources.WordMLtoSilverlightStackPanel;
					break;
			}

			// Set up settings with XSLT document support and embedded script support.
			XsltSettings settings = new XsltSettings()
			{
				EnableDocumentFunction = true,
				EnableScript = true
			};

			using (StringReader stylesheetReader = new StringReader(source))
			{
				// The stylesheet text is read through a schema-validating reader that also reports
				// warnings.
				XmlReaderSettings xmlReaderSettings = new XmlReaderSettings()
				{
					ValidationType = ValidationType.Schema,
					ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings
				};

				XmlReader embeddedXmlReader = XmlReader.Create(stylesheetReader, xmlReaderSettings);

				// Load XSL transform.
				ResourceStreamResolver resolver = new ResourceStreamResolver();
				transform.Load(embeddedXmlReader, settings, resolver);
			}

			return transform;
		}

		/// <summary>
		/// Registers Imaging and TransformUtilities as extension objects the stylesheets call by
		/// namespace, then adds the option parameters; a new list is built per conversion, each
		/// with its own Imaging target.
		/// </summary>
		private XsltArgumentList SetArguments(Imaging imaging)
		{
			XsltArgumentList arguments = new XsltArgumentList();
			arguments.AddExtensionObject("http://blogs.msdn.com/synergist/imaging", imaging);
			arguments.AddExtensionObject("urn:utilities", new TransformUtilities());

			this.SetArguments(arguments);

			return arguments;
		}

		private void SetArguments(XsltArgumentList arguments)
		{
			// Parameters use the empty namespace, so they match plain top-level xsl:param names.
			arguments.AddParam("IsOptimalParagraphEnabled", string.Empty, this.options.IsOptimalParagraphEnabled);
			arguments.AddParam("IsHyphenationEnabled", string.Empty, this.options.IsHyphenationEnabled);
			arguments.AddParam("IsColumnWidthFlexible", string.Empty, this.options.IsColumnWidthFlexible);

			// Drop Shadow
			arguments.AddParam("DropShadowSoftness", string.Empty, this.options.DropShadowSoftness);
			arguments.AddParam("DropShadowNoise", string.Empty, this.options.DropShadowNoise);

			// Page Padding
			string pagePadding = "Auto";
			// Lengths use the invariant culture so decimals always use a point: PagePadding 0.5
			// with Inches gives "0.5in", and AutoPagePadding turns it into "Auto".
			if (!this.options.AutoPagePadding)
			{
				pagePadding = options.PagePadding.ToString(CultureInfo.InvariantCulture) + this.PagePaddingUnits;
			}

			arguments.AddParam("PagePadding", string.Empty, pagePadding);

			// Column Width
			string columnWidth = "Auto";
			if (!this.options.AutoColumnWidth)
			{
				// Units are appended as given: 300 with "px" gives "300px", and a null unit string
				// adds nothing, giving "300".
				columnWidth = this.options.ColumnWidth.ToString(CultureInfo.InvariantCulture) + options.ColumnWidthUnits;
			}

			arguments.AddParam("ColumnWidth", string.Empty, columnWidth);
		}
	}
}
