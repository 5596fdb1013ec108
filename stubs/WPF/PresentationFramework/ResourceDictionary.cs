// Stand-in for WPF's PresentationFramework, which does not run here: only the type that must load
// for the library's non-WPF paths to run under Mono. Its members throw.
using System;

namespace System.Windows
{
	public class ResourceDictionary
	{
		public void Add(object key, object value)
		{
			throw new NotSupportedException("WPF does not run here.");
		}
	}
}
