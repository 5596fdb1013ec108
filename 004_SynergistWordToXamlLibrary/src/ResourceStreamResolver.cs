/*
 * Resolves stylesheet includes and imports from this assembly's embedded resources, using only the
 * file name at the end of the URI.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml;

namespace Synergist.WordToXamlLibrary
{
	public class ResourceStreamResolver : XmlResolver
	{
		/// <summary>
		/// Embedded resources need no credentials, so any value set is ignored.
		/// </summary>
		public override ICredentials Credentials
		{
			// Embedded resources need no credentials.
			set { }
		}

		/// <summary>
		/// A URI ending in common.xsl maps to the resource Synergist.WordToXamlLibrary.common.xsl;
		/// a missing resource yields null.
		/// </summary>
		public override object GetEntity(Uri absoluteUri, string role, Type typeOfObjectToReturn)
		{
			if (absoluteUri == null)
			{
				throw new ArgumentNullException("absoluteUri");
			}

			Type type = this.GetType();
			string nameSpace = type.Namespace;
			string filename = Path.GetFileName(absoluteUri.ToString());

			string selector = nameSpace + "." + filename;
			return type.Assembly.GetManifestResourceStream(selector);
		}
	}
}
