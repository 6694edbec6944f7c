/*
 * Carries a Common.Alert as a network message: the three-byte NetMessage header (a two-byte ID
 * from BitConverter plus one originator byte) followed by UTF-8 XML under a data root. Serialize
 * appends that XML to the header, and the byte[] constructor reverses this by reading the header
 * and then passing the root's inner XML to Common.Alert. Parse errors are written to the console
 * and leave IsValid false.
 */
using System;
using System.Text;
using System.Xml;

namespace FenviVo.Net
{
	public class Alert : NetMessage
	{
		private Common.Alert _data = null;

		public Alert(Common.eOriginatorType originatorType, Common.Alert data) : base(ID_ALERT, originatorType)
		{
			// A null argument is replaced by a fresh Common.Alert, so Data is not null after this
			// constructor.
			_data = (data == null ? new Common.Alert() : data);
		}

		public Alert(byte[] msg)
		{
			this.DeSerialize(Common.eSerializationVersion.v1, msg);
		}

		protected override int DeSerialize(Common.eSerializationVersion version, byte[] msg)
		{
			int pos = base.DeSerialize(version, msg);
			// The base returns 3 on success or -1 for a null or too-short array. A header with
			// nothing after it is also rejected, so IsValid keeps its default of false.
			if (pos > 0 && (msg.Length - pos) > 0)
			{
				_data = XmlToData(msg, pos,msg.Length - pos);
				_isValid = (_data != null);
				return pos;
			}
			return -1;
		}

		public override byte[] Serialize(Common.eSerializationVersion version)
		{
			byte[] raw = base.Serialize(version);
			byte[] data = DataToXml();

			byte[] ret = new byte[raw.Length + data.Length];
			int idx = 0;
			Generic.Util.CopyArray(raw, 0, ret, idx, raw.Length);
			idx += raw.Length;
			Generic.Util.CopyArray(data, 0, ret, idx, data.Length);
			idx += data.Length;
			return ret;
		}

		public Common.Alert Data
		{
			get { return this._data; }
		}

		public override string ToString()
		{
			return string.Format("Alert:{0},user={1}", base.ToString(), _data);
		}

		private byte[] DataToXml()
		{
			try
			{
				XmlDocument xmldoc = new XmlDocument();

				xmldoc.LoadXml(String.Format("<{0}></{1}>", "data", "data"));
				// The alert object writes its own child nodes under the data root.
				this._data.ToXmlNode(xmldoc, xmldoc.DocumentElement);

				return Encoding.UTF8.GetBytes(xmldoc.OuterXml);
			}
			catch (Exception e)
			{
				Console.WriteLine("### " + e.Message);
				return null;
			}
		}

		public Common.Alert XmlToData(byte[] raw, int index, int count)
		{
			Common.Alert ret = null;
			try
			{
				XmlDocument xmldoc = new XmlDocument();
				xmldoc.XmlResolver = null;

				string data = Encoding.UTF8.GetString(raw, index, count);
				xmldoc.LoadXml(data);

				// Only the markup inside the root is handed on, so the data wrapper is not part of
				// what Common.Alert receives.
				ret = new Common.Alert(xmldoc.DocumentElement.InnerXml);
			}
			catch (Exception e)
			{
				Console.WriteLine("### " + e.Message);
			}

			return ret;
		}

	}
}
