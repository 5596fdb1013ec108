using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Synergist.WordToXamlLibrary
{
	/// <summary>
	/// Helpers the stylesheets call through the "urn:utilities" extension namespace.
	/// </summary>
	public class TransformUtilities
	{
		public string CleanXaml(string input)
		{
			if (input == null)
			{
				throw new ArgumentNullException("input");
			}

			// Every brace gets the "{}" prefix, so "{x}" becomes "{}{x}" and is not read as a
			// markup extension.
			return input.Replace("{", "{}{");
		}

		public double GetLength(string offset)
		{
			// Split the length at each comma
			double[] point = GetPoint(offset);

			// Distance of the offset from the origin in pixels; "3pt,4pt" gives 4 and 5.33, so the
			// length is about 6.67.
			return Math.Sqrt(Math.Pow(point[0], 2) + Math.Pow(point[1], 2));
		}

		public double GetAngle(string offset)
		{
			// Split the length at each comma
			double[] point = GetPoint(offset);

			// Y is negated so that positive y points up; the result is in degrees from 0 up to
			// 360, e.g. "0,1pt" gives 270.
			double radians = Math.Atan2(-point[1], point[0]);
			double angle = (radians * 180) / Math.PI;
			if (angle < 0)
			{
				angle += 360;
			}

			return angle;
		}

		public string CornerRadius(string arcSize, string widthValue, string heightValue)
		{
			if (string.IsNullOrEmpty(widthValue))
			{
				throw new ArgumentNullException("widthValue");
			}

			if (string.IsNullOrEmpty(heightValue))
			{
				throw new ArgumentNullException("heightValue");
			}

			if (string.IsNullOrEmpty(arcSize))
			{
				throw new ArgumentNullException("arcSize");
			}

			double width = 0;
			double height = 0;

			// Values ending in "pt" are points scaled by 96/72 to pixels; bare numbers are
			// twentieths of a point, so "1440" gives 96.
			if (widthValue.Contains("pt"))
			{
				width = (double.Parse(
					widthValue.Substring(0, widthValue.Length - 2), CultureInfo.InvariantCulture)) * 96.0 / 72.0;
			}
			else
			{
				width = (double.Parse(widthValue, CultureInfo.InvariantCulture) * 96.0 / 72.0) / 20.0;
			}

			if (heightValue.Contains("pt"))
			{
				height = (double.Parse(
					heightValue.Substring(0, heightValue.Length - 2), CultureInfo.InvariantCulture)) * 96.0 / 72.0;
			}
			else
			{
				height = (double.Parse(heightValue, CultureInfo.InvariantCulture) * 96.0 / 72.0) / 20.0;
			}

			double size = 0.0;
			// A trailing "f" marks a fraction of 65536, so "32768f" is 0.5; "%" values are
			// hundredths, so "10%" is 0.1.
			if (arcSize.Contains('f'))
			{
				size = double.Parse(arcSize.Substring(0, arcSize.Length - 1), CultureInfo.InvariantCulture) / 65536;
			}
			else if (arcSize.Contains('%'))
			{
				size = double.Parse(arcSize.Substring(0, arcSize.Length - 1), CultureInfo.InvariantCulture) / 100;
			}
			else
			{
				size = double.Parse(arcSize, CultureInfo.InvariantCulture);
			}

			// The radius is the shorter side times the arc fraction, formatted with the invariant
			// culture for the stylesheet.
			double result = Math.Min(width, height) * size;
			return result.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Turns a VML path into path markup: moves and lines are kept, "x" closes the figure, and
		/// other tokens are skipped; null gives null.
		/// </summary>
		public string GetPathData(string vmlPath)
		{
			if (vmlPath == null)
			{
				return null;
			}

			string[] segtypes = new string[] { "nf", "ns", "ae", "al", "at", "ar", "wa", "wr", "qx", "qy", "qb", "m", "l", "c", "x", "e", "t", "r", "v", };
			string spacedPath = vmlPath.Replace('@', ' ');
			// A space before each segment name lets the split below separate commands from their
			// coordinates; two-letter names come first in the list, so "qx" is not split apart.
			spacedPath = Regex.Replace(spacedPath, string.Join("|", segtypes), " $0");

			string[] args = spacedPath.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "e":
						break;

					case "m":
						sb.AppendFormat("m {0},{1} ", args[i + 1], args[i + 2]);
						i += 2;
						break;

					case "l":
						sb.Append("l ");
						// Coordinate pairs are read until the next segment name or the end of the
						// path, then the index steps back one so the loop increment lands on that name.
						i++;
						do
						{
							sb.AppendFormat("{0},{1} ", args[i], args[i + 1]);
							i += 2;
						}
						while (i + 1 < args.Length && !segtypes.Contains(args[i]));

						i--;
						break;

					case "x":
						sb.Append("z");
						break;

					default:
						break;
				}
			}

			return sb.ToString();
		}

		private static double[] GetPoint(string offset)
		{
			// Split the length at each comma
			string[] offsetSplit = offset.Split(',');
			// A missing or empty component stays 0, and a single value is used for both x and y,
			// so "2pt" gives 2.67,2.67.
			double[] result = new double[2];

			if (offsetSplit[0].Contains("pt"))
			{
				string value = offsetSplit[0].Substring(0, offsetSplit[0].Length - 2);
				result[0] = (double.Parse(value, CultureInfo.InvariantCulture) * 96.0) / 72.0;
			}
			else if (!string.IsNullOrEmpty(offsetSplit[0]))
			{
				result[0] = ((double.Parse(offsetSplit[0], CultureInfo.InvariantCulture) * 96.0) / 72.0) / 20.0;
			}

			if (offsetSplit.Length == 1)
			{
				result[1] = result[0];
			}
			else
			{
				if (offsetSplit[1].Contains("pt"))
				{
					string value = offsetSplit[1].Substring(0, offsetSplit[1].Length - 2);
					result[1] = (double.Parse(value, CultureInfo.InvariantCulture) * 96.0) / 72.0;
				}
				else if (!string.IsNullOrEmpty(offsetSplit[1]))
				{
					result[1] = ((double.Parse(offsetSplit[1], CultureInfo.InvariantCulture) * 96.0) / 72.0) / 20.0;
				}
			}

			return result;
		}
	}
}
