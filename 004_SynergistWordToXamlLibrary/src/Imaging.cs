using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Synergist.WordToXamlLibrary
{
	/// <summary>
	/// Extension object the stylesheets call to place images; it writes them under a directory or
	/// adds them to a resource dictionary, depending on which constructor built it.
	/// </summary>
	internal class Imaging
	{
		private string directory;
		private ResourceDictionary resources;

		internal Imaging(string directory)
		{
			this.directory = directory;
		}

		internal Imaging(ResourceDictionary resources)
		{
			this.resources = resources;
		}

		public string CopyImage(string fileName)
		{
			if (fileName.StartsWith("file:///"))
			{
				fileName = new Uri(fileName).LocalPath;
			}

			if (!File.Exists(fileName))
			{
				// An empty result tells the stylesheet there is no image to reference.
				return string.Empty;
			}

			string shortFileName = Path.GetFileName(fileName);

			// With no directory the image goes into the resource dictionary keyed by its file
			// name, and the returned markup refers to it by that key; a second image with the same
			// name makes Add throw.
			if (string.IsNullOrEmpty(this.directory))
			{
				BitmapImage image = new BitmapImage(new Uri(fileName));
				this.resources.Add(shortFileName, image);
				return "{DynamicResource " + shortFileName + "}";
			}

			string newImagePath = Path.Combine(this.directory, shortFileName);

			string newDirectory = Path.GetDirectoryName(newImagePath);
			if (!Directory.Exists(newDirectory))
			{
				Directory.CreateDirectory(newDirectory);
			}

			// An existing file of the same name is overwritten.
			File.Copy(fileName, newImagePath, true);

			return shortFileName;
		}

		public string SaveImage(string fileName, string base64)
		{
			// transform string into array of bytes
			byte[] bytes = Convert.FromBase64String(base64);

			// create a MemoryStream via the original array of bytes
			using (MemoryStream stream = new MemoryStream(bytes))
			{
				// if the directory is empty, only needs the BitmapImage save to resource
				// otherwise save to a file too
				if (string.IsNullOrEmpty(this.directory))
				{
					BitmapImage image = new BitmapImage();
					image.BeginInit();
					// OnLoad reads the whole stream during EndInit, so the image still works after
					// the using block disposes the stream.
					image.CacheOption = BitmapCacheOption.OnLoad;
					image.StreamSource = stream;
					image.EndInit();

					this.resources.Add(fileName, image);
					return "{DynamicResource " + fileName + "}";
				}
				else
				{
					// Create a System.Drawing.Image from this stream
					using (System.Drawing.Image drawing = System.Drawing.Image.FromStream(stream))
					{
						// Replace any forward slashes with the system's separator
						string newImagePath = Path.Combine(this.directory, fileName.Replace('/', Path.DirectorySeparatorChar));

						// The image must stay inside the output directory
						if (!this.IsInsideDirectory(newImagePath))
						{
							// Paths that resolve outside the output directory are dropped instead
							// of written.
							return string.Empty;
						}

						// Get the directory name from that path
						string directoryName = Path.GetDirectoryName(newImagePath);

						// If that directory does not exist, create it
						if (!Directory.Exists(directoryName))
						{
							Directory.CreateDirectory(directoryName);
						}

						// Save drawing to a file
						drawing.Save(newImagePath);
						return fileName;
					}
				}
			}
		}

		private bool IsInsideDirectory(string path)
		{
			// The trailing separator keeps a sibling such as "C:\out2" from matching a base of
			// "C:\out".
			string basePath = Path.GetFullPath(this.directory)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}
	}
}
