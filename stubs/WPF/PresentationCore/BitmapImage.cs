// Stand-in for WPF's PresentationCore, which does not run here: only the types that must load for
// the library's non-WPF paths to run under Mono. Their members throw.
using System;
using System.IO;

namespace System.Windows.Media.Imaging
{
	public enum BitmapCacheOption
	{
		OnLoad = 1
	}

	public class BitmapImage
	{
		public BitmapImage()
		{
			throw new NotSupportedException("WPF does not run here.");
		}

		public BitmapImage(Uri uriSource)
		{
			throw new NotSupportedException("WPF does not run here.");
		}

		public BitmapCacheOption CacheOption
		{
			get { throw new NotSupportedException("WPF does not run here."); }
			set { throw new NotSupportedException("WPF does not run here."); }
		}

		public Stream StreamSource
		{
			get { throw new NotSupportedException("WPF does not run here."); }
			set { throw new NotSupportedException("WPF does not run here."); }
		}

		public void BeginInit()
		{
			throw new NotSupportedException("WPF does not run here.");
		}

		public void EndInit()
		{
			throw new NotSupportedException("WPF does not run here.");
		}
	}
}
