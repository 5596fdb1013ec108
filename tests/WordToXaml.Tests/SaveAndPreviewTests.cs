/*
 * Drives FlowDocumentCreator.Create through its Windows Forms dialogs and checks its progress form
 * and preview resources. Create runs the Save As dialog modally, so a Forms timer ticking on the
 * same thread plays the user: it reads the dialog's offers, types a path and presses a button, and
 * closes any error box. A stub xdg-open placed first on PATH records which file the creator asks
 * to open. The preview test reads the library's non-public resources by reflection and checks the
 * HTML page and the Silverlight package inside them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Office.Interop.Word;
using Synergist.WordToXamlLibrary;
using Xunit;

namespace WordToXaml.Tests
{
	/// <summary>
	/// The save flow with its dialogs (Windows Forms under Mono and Xvfb) and the preview's resources.
	/// </summary>
	public partial class FlowDocumentCreatorTests
	{
		[Theory]
		[InlineData("Save", 1)]
		[InlineData("Cancel", 1)]
		[InlineData("Save", 60)]
		public void CreateSavesTheFileChosenInTheSaveAsDialogAndOpensIt(string button, int nameRepeats)
		{
			// xdg-open, to which Mono hands a document to open, is replaced by one recording its argument.
			string opened = Path.Combine(this.folder, "opened");
			// The script writes its first argument into the opened file, so the test can tell
			// which path was opened.
			File.WriteAllText(Path.Combine(this.folder, "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
			Process.Start("chmod", "+x " + Path.Combine(this.folder, "xdg-open")).WaitForExit();
			string path = Environment.GetEnvironmentVariable("PATH");
			// Put in front of PATH, so the stub is found before the system xdg-open.
			Environment.SetEnvironmentVariable("PATH", this.folder + ":" + path);

			Document document = this.Open("<w:p><w:r><w:t>Saved</w:t></w:r></w:p>");
			// 60 repeats make a name longer than the file system allows: the file can't be created.
			string fileName = Path.Combine(this.folder, string.Concat(Enumerable.Repeat("saved", nameRepeats)) + ".XAML");
			string offered = null, error = null;

			// The user reads the dialog, types a full path and presses the button.
			using (Timer timer = new Timer { Interval = 100 })
			{
				timer.Tick += (sender, e) =>
				{
					// Forms are found by caption, because the dialog and the error box are created
					// inside Create.
					Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Save As");
					Form errorBox = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Error Creating XAML File");
					if (errorBox != null)
					{
						error = errorBox.Text;
						errorBox.Close();
					}
					// offered is set on the first pass only, so the dialog is filled and its
					// button pressed once.
					if (dialog != null && offered == null)
					{
						Control[] controls = dialog.Controls.Cast<Control>().ToArray();
						offered = string.Join("|", controls.OfType<ComboBox>().Select(box => box.Text));
						// The name box is the combo box that holds the offered default, doc.XAML,
						// which comes from doc.docx.
						controls.OfType<ComboBox>().First(box => box.Text == "doc.XAML").Text = fileName;
						controls.OfType<Button>().First(b => b.Text == button).PerformClick();
					}
				};
				timer.Start();
				Exception failure = Record.Exception(() => new FlowDocumentCreator(new FlowDocumentOptions { XamlType = XamlType.SilverlightStackPanel, AutoPagePadding = true }).Create(document));
				// Restored only after Create has returned, since the file is opened at the end of
				// Create.
				Environment.SetEnvironmentVariable("PATH", path);

				// The offer starts with the XAML filter and the default name, in that order.
				Assert.StartsWith("XAML Files (*.XAML)|doc.XAML|", offered);
				Assert.Empty(Application.OpenForms);
				if (button == "Cancel" || nameRepeats > 1)
				{
					Assert.Null(failure);
					// An error box shows up only for the name that is too long, never after
					// Cancel.
					Assert.Equal(nameRepeats > 1, error != null);
					Assert.False(File.Exists(fileName) || File.Exists(opened));
					return;
				}

				Assert.Contains("<Run Text=\"Saved\" />", File.ReadAllText(fileName));
				// Mono 6.8 finds xdg-open but does not run it: Process.Start then throws Win32Exception.
				Assert.True(failure == null ? File.ReadAllText(opened).Trim() == fileName : failure is Win32Exception && failure.StackTrace.Contains("Process.Start "), "" + failure);
			}
		}

		[Fact]
		public void CreatingWpfStepsItsBarAndShowsTheStatus()
		{
			// A maximum of 4 steps; Dispose closes the form.
			using (CreatingWpf progress = new CreatingWpf(4))
			{
				progress.StepProgress("Transforming");

				ProgressBar bar = progress.Controls.OfType<ProgressBar>().Single();
				// A single StepProgress call moves the bar by one step, to 1 of 4.
				Assert.Equal(new[] { 1, 4 }, new[] { bar.Value, bar.Maximum });
				Assert.Equal("Transforming", progress.Controls.OfType<Label>().Single().Text);
			}
		}

		[Fact]
		public void PreviewResourcesHoldThePageAndTheViewer()
		{
			Type resources = typeof(FlowDocumentCreator).Assembly.GetType("Synergist.WordToXamlLibrary.Properties.Resources");
			// Resources exposes each resource as a static non-public property, so it is read by
			// reflection.
			Func<string, object> resource = name => resources.GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null, null);

			XmlDocument page = new XmlDocument();
			page.Load(new StringReader((string)resource("preview")));
			Assert.Equal("XamlText", ((XmlElement)page.GetElementsByTagName("textarea")[0]).GetAttribute("id"));
			// The page embeds the Silverlight plug-in with the viewer package as its source.
			Assert.NotNull(page.SelectSingleNode("//object[@type='application/x-silverlight-2']/param[@name='source' and @value='ClientBin/PreviewSilverlight.xap']"));
			Assert.NotNull(page.SelectSingleNode("/html/head[link/@href='Normal.css' and script/@src='SilverlightHandling.js']"));

			// A .xap file is a zip, which holds the manifest and the viewer's assembly.
			using (ZipArchive xap = new ZipArchive(new MemoryStream((byte[])resource("PreviewSilverlight"))))
			{
				Assert.NotNull(xap.GetEntry("AppManifest.xaml"));
				MemoryStream viewer = new MemoryStream();
				xap.GetEntry("PreviewSilverlight.dll").Open().CopyTo(viewer);
				// Loading the assembly from its bytes proves it is loadable and contains the App
				// type; the second argument makes a missing type throw.
				Assert.NotNull(Assembly.Load(viewer.ToArray()).GetType("PreviewSilverlight.App", true));
			}
		}
	}
}
