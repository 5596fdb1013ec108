// Stand-in for Microsoft Word's interop assembly (Microsoft.Office.Interop.Word): Word is a host
// program that does not run here. Only the members the library calls: ApplicationClass starts a
// "Word", Documents.Open reads a real .docx package, Document.WordOpenXML gives its flat OPC form.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Microsoft.Office.Interop.Word
{
	public class ApplicationClass
	{
		private static int running;

		private Documents documents = new Documents();

		/// <summary>
		/// This stub starts no Word process; the constructor only counts the instance.
		/// </summary>
		public ApplicationClass()
		{
			running++;
		}

		/// <summary>
		/// Number of Word instances started and not yet quit, as a process list would show them.
		/// </summary>
		public static int Running
		{
			get { return running; }
		}

		public Documents Documents
		{
			get { return this.documents; }
		}

		public void Quit(ref object saveChanges, ref object originalFormat, ref object routeDocument)
		{
			running--;
		}
	}

	public class Documents
	{
		/// <summary>
		/// Only fileName is used in this stub; readOnly, visible, the passwords and the other
		/// arguments change nothing, while Word honours them.
		/// </summary>
		public Document Open(
			ref object fileName, ref object confirmConversions, ref object readOnly, ref object addToRecentFiles,
			ref object passwordDocument, ref object passwordTemplate, ref object revert, ref object writePasswordDocument,
			ref object writePasswordTemplate, ref object format, ref object encoding, ref object visible,
			ref object openAndRepair, ref object documentDirection, ref object noEncodingDialog, ref object xmlTransform)
		{
			return new Document((string)fileName);
		}
	}

	public class Document
	{
		private const string PackageNamespace = "http://schemas.microsoft.com/office/2006/xmlPackage";

		private string name;

		private string wordOpenXml;

		internal Document(string fileName)
		{
			this.name = Path.GetFileName(fileName);
			this.wordOpenXml = ReadPackage(fileName);
		}

		public string Name
		{
			get { return this.name; }
		}

		public string WordOpenXML
		{
			get { return this.wordOpenXml; }
		}

		/// <summary>
		/// Close here only drops the XML and ignores saveChanges, so WordOpenXML then gives null.
		/// In Word, a closed document's members throw, and saveChanges decides whether it is saved.
		/// </summary>
		public void Close(ref object saveChanges, ref object originalFormat, ref object routeDocument)
		{
			this.wordOpenXml = null;
		}

		/// <summary>
		/// Writes every part of the package as a pkg:part: xml parts inline, others in base64.
		/// </summary>
		private static string ReadPackage(string fileName)
		{
			using (ZipArchive zip = ZipFile.OpenRead(fileName))
			{
				XmlDocument types = new XmlDocument();
				using (Stream stream = zip.GetEntry("[Content_Types].xml").Open())
				{
					types.Load(stream);
				}

				XmlNamespaceManager ns = new XmlNamespaceManager(types.NameTable);
				ns.AddNamespace("t", "http://schemas.openxmlformats.org/package/2006/content-types");

				StringBuilder result = new StringBuilder();
				using (XmlWriter writer = XmlWriter.Create(result))
				{
					writer.WriteProcessingInstruction("mso-application", "progid=\"Word.Document\"");
					writer.WriteStartElement("pkg", "package", PackageNamespace);
					foreach (ZipArchiveEntry entry in zip.Entries)
					{
						if (entry.FullName == "[Content_Types].xml" || entry.FullName.EndsWith("/"))
						{
							continue;
						}

						string partName = "/" + entry.FullName;
						XmlNode type = types.SelectSingleNode("//t:Override[@PartName='" + partName + "']/@ContentType", ns)
							?? types.SelectSingleNode("//t:Default[@Extension='" + Path.GetExtension(partName).TrimStart('.') + "']/@ContentType", ns);
						string contentType = type == null ? "application/octet-stream" : type.Value;

						writer.WriteStartElement("pkg", "part", PackageNamespace);
						writer.WriteAttributeString("pkg", "name", PackageNamespace, partName);
						writer.WriteAttributeString("pkg", "contentType", PackageNamespace, contentType);
						using (Stream stream = entry.Open())
						{
							if (contentType.EndsWith("xml"))
							{
								XmlDocument part = new XmlDocument();
								part.Load(stream);
								writer.WriteStartElement("pkg", "xmlData", PackageNamespace);
								part.DocumentElement.WriteTo(writer);
							}
							else
							{
								MemoryStream bytes = new MemoryStream();
								stream.CopyTo(bytes);
								writer.WriteStartElement("pkg", "binaryData", PackageNamespace);
								writer.WriteString(Convert.ToBase64String(bytes.ToArray(), Base64FormattingOptions.InsertLineBreaks));
							}
						}

						writer.WriteEndElement();
						writer.WriteEndElement();
					}

					writer.WriteEndElement();
				}

				return result.ToString();
			}
		}
	}
}
