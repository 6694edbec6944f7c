/*
 * Static helpers used by the readers: XPath lookups that turn a single matching node into a typed
 * value with a fallback, byte array copying, comparison and hex conversion, JPEG encoding and
 * image decoding, and conversion between DateTime and milliseconds since the Unix epoch.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Xml;

namespace FenviVo.Generic
{
	/// <summary>
	/// Helpers shared by every part: XML readers, byte array and image conversions, time
	/// conversions.
	/// </summary>
	public static class Util
	{
		/// <summary>
		/// The epoch is marked UTC, so subtracting a ToUniversalTime value is exact.
		/// UnixMillisecondsToDateTime therefore returns UTC, and callers convert to local time
		/// themselves.
		/// </summary>
		private static readonly DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		#region XML

		/// <summary>
		/// Returns the inner text only when exactly one node matches; no match or several matches
		/// both give an empty string.
		/// </summary>
		public static string GetXmlNodeData(XmlNode doc, string nodePath)
		{
			string value = "";
			XmlNodeList xmlNodeList = doc.SelectNodes(nodePath);
			if (xmlNodeList != null && xmlNodeList.Count == 1)
			{
				value = xmlNodeList.Item(0).InnerText;
			}
			return value;
		}

		/// <summary>
		/// As GetXmlNodeData, but the default is returned when the node is missing or repeated.
		/// </summary>
		public static string GetXmlNodeData(XmlNode doc, string nodePath, string def)
		{
			XmlNodeList xmlNodeList = doc.SelectNodes(nodePath);
			if (xmlNodeList != null && xmlNodeList.Count == 1)
				return xmlNodeList.Item(0).InnerText;
			return def;
		}

		public static int GetXmlNodeData(XmlNode doc, string nodePath, int def)
		{
			int value;
			// Each typed overload goes through the string reader without a default, so a missing
			// or repeated node parses an empty string and returns def. Text is trimmed first, so "
			// 80 " parses as 80.
			return Int32.TryParse(GetXmlNodeData(doc, nodePath).Trim(), out value) ? value : def;
		}

		public static long GetXmlNodeData(XmlNode doc, string nodePath, long def)
		{
			long value;
			return Int64.TryParse(GetXmlNodeData(doc, nodePath).Trim(), out value) ? value : def;
		}

		public static byte GetXmlNodeData(XmlNode doc, string nodePath, byte def)
		{
			byte value;
			return Byte.TryParse(GetXmlNodeData(doc, nodePath).Trim(), out value) ? value : def;
		}

		public static ushort GetXmlNodeData(XmlNode doc, string nodePath, ushort def)
		{
			ushort value;
			return UInt16.TryParse(GetXmlNodeData(doc, nodePath).Trim(), out value) ? value : def;
		}

		public static bool GetXmlNodeData(XmlNode doc, string nodePath, bool def)
		{
			bool value;
			// Boolean.TryParse accepts only "true" or "false", in any case, so "1" returns def.
			return Boolean.TryParse(GetXmlNodeData(doc, nodePath).Trim(), out value) ? value : def;
		}

		public static double GetXmlNodeData(XmlNode doc, string nodePath, double def)
		{
			double value;
			// The invariant culture makes "1.5" parse the same whatever the machine's locale.
			return Double.TryParse(GetXmlNodeData(doc, nodePath).Trim(), System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out value) ? value : def;
		}

		public static XmlNode GetXmlNode(XmlNode doc, string nodePath)
		{
			// Unlike GetXmlNodeData, this returns the first match even when the node is repeated,
			// or null when there is none.
			return doc.SelectSingleNode(nodePath);
		}

		public static int GetXmlNodeAttributeValue(XmlNode node, string attribute, int def)
		{
			int value;
			XmlAttribute attr = node.Attributes == null ? null : node.Attributes[attribute];
			return attr != null && Int32.TryParse(attr.Value, out value) ? value : def;
		}

		#endregion

		#region arrays

		public static void CopyArray(byte[] src, int srcOffset, byte[] dst, int dstOffset, int length)
		{
			Array.Copy(src, srcOffset, dst, dstOffset, length);
		}

		public static bool CompareByteArrays(byte[] a, byte[] b)
		{
			// Two nulls compare equal; a single null never does.
			if (a == null || b == null)
				return a == b;
			if (a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}

		public static uint ByteArray2Uinteger(byte[] data, int offset)
		{
			return BitConverter.ToUInt32(data, offset);
		}

		public static string ByteArray2HexString(byte[] data)
		{
			return ByteArray2HexString(data, "");
		}

		public static string ByteArray2HexString(byte[] data, string separator)
		{
			if (data == null)
				return "";
			StringBuilder sb = new StringBuilder(data.Length * (2 + separator.Length));
			for (int i = 0; i < data.Length; i++)
			{
				if (i > 0)
					sb.Append(separator);
				sb.Append(data[i].ToString("x2"));
			}
			return sb.ToString();
		}

		public static byte[] HexString2ByteArray(string hex)
		{
			if (hex == null)
				return new byte[0];
			// An odd trailing character is dropped: "abc" gives the single byte ab. A non-hex pair
			// throws from Convert.ToByte.
			byte[] data = new byte[hex.Length / 2];
			for (int i = 0; i < data.Length; i++)
				data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
			return data;
		}

		#endregion

		#region images

		public static byte[] Image2ByteArray(Image image)
		{
			if (image == null)
				return new byte[0];
			using (MemoryStream ms = new MemoryStream())
			{
				// The result is always JPEG, whatever format the image had.
				image.Save(ms, ImageFormat.Jpeg);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Returns null when the data can't be decoded as an image.
		/// </summary>
		public static Image ByteArray2Image(byte[] data)
		{
			if (data == null || data.Length == 0)
				return null;
			try
			{
				using (MemoryStream ms = new MemoryStream(data))
					return new Bitmap(Image.FromStream(ms));
			}
			catch (Exception)
			{
				return null;
			}
		}

		#endregion

		#region time

		public static long DateTimeToUnixMilliseconds(DateTime time)
		{
			// The time is converted to UTC first, then the fraction is truncated toward zero: 1.9
			// ms past the epoch gives 1.
			return (long)(time.ToUniversalTime() - UNIX_EPOCH).TotalMilliseconds;
		}

		public static DateTime UnixMillisecondsToDateTime(long ms)
		{
			return UNIX_EPOCH.AddMilliseconds(ms);
		}

		public static int SystemDateTimeTicksToMs(long ticks)
		{
			// There are 10,000 ticks per millisecond, so 25,000 ticks gives 2.
			return (int)(ticks / TimeSpan.TicksPerMillisecond);
		}

		#endregion

		/// <summary>
		/// The login without its decoration: the part before '@', trimmed.
		/// </summary>
		public static string UndecorateLogin(string login)
		{
			if (login == null)
				return "";
			int at = login.IndexOf('@');
			// For example, " john@host" gives "john"; a login without '@' is only trimmed.
			return (at >= 0 ? login.Substring(0, at) : login).Trim();
		}

		public static string WorkingDir
		{
			// The trailing directory separator is removed, so callers add their own.
			get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar); }
		}
	}
}
