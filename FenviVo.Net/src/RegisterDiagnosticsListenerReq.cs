using System;
using System.Text;
using System.Xml;
using System.Collections;
using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
	/// <summary>
    /// Register diagnostic listener request
	/// <para/>
	/// </summary>
	public class RegisterDiagnosticsListenerReq : NetMessage
	{
		/// <summary>
		/// Stays null when the payload holds no type elements, so callers must handle null as well
		/// as a list.
		/// </summary>
		ArrayList _diagnosticsTypes = null;

		/// <summary>
		/// Class Constructor
		/// <para/>
		/// <param name="originatorType"></param>
		/// <param name="diagnosticsTypes"></param>
		/// </summary>
        public RegisterDiagnosticsListenerReq( FenviVo.Common.eOriginatorType originatorType,
											   ArrayList diagnosticsTypes)
            : base(NetMessage.ID_REGISTER_DIAGNOSTICS_LISTENER_REQ, originatorType)
		{
			_diagnosticsTypes = diagnosticsTypes;
		}

		/// <summary>
		/// Deserializes this object
		/// <para/>
		/// <param name="msg"></param>
		/// </summary>
        public RegisterDiagnosticsListenerReq(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}

		/// <summary>
		/// This function overrides base class functionality
		/// <para/>
		/// Performs the deserialization of this object out of an array of bytes
		/// <param name="version"></param>
		/// <param name="msg"></param>
		/// <returns></returns>
		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
			int index = base.DeSerialize(version, msg);

			if (index > 0 && msg.Length - index > 0)
			{
				_isValid = XmlToData(msg, index, msg.Length - index);
				return index;
			}
			return -1;
		}

		/// <summary>
		/// Serializes this object
		/// </summary>
		public override byte[] Serialize(eSerializationVersion version)
		{
			byte[] baseArray = base.Serialize(version);
			byte[] dataArray = this.DataToXml();

			byte[] resp = new byte[baseArray.Length + dataArray.Length];
			int index = 0;

			Util.CopyArray(baseArray, 0, resp, index, baseArray.Length);
			index += baseArray.Length;

			Util.CopyArray(dataArray, 0, resp, index, dataArray.Length);
			index += dataArray.Length;

			return resp;
		}

		/// <summary>
        /// Convert object data to XML format
		/// <para/>
		/// <returns></returns>
		/// </summary>
		protected byte[] DataToXml()
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(string.Format("<{0}></{1}>", "data", "data"));

                XmlNode diagnosticsNode = xmlDoc.CreateElement("diagnostics");
                xmlDoc.DocumentElement.AppendChild(diagnosticsNode);

				// A null list still serialises as an empty diagnostics element, keeping the
				// payload non-empty.
				if (_diagnosticsTypes != null)
					foreach (eDiagnosticsType type in _diagnosticsTypes)
					{
						XmlNode typeNode = xmlDoc.CreateElement("type");
						// Types travel as their byte value, so the enum must fit in a byte and
						// both sides must share the numbering.
						typeNode.InnerText = ((byte)type).ToString();
						diagnosticsNode.AppendChild(typeNode);
					}

				return Encoding.UTF8.GetBytes(xmlDoc.OuterXml);
			}
			catch (Exception se)
			{
				System.Console.WriteLine("### " + se.Message);
				return null;
			}
		}

		/// <summary>
        /// Convert XML formated data to class member data
		/// <para/>
		/// <param name="raw"></param>
		/// <param name="index"></param>
		/// <param name="count"></param>
		/// <returns></returns>
		/// </summary>
		protected bool XmlToData(byte[] raw, int index, int count)
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				string str = Encoding.UTF8.GetString(raw, index, count);
				xmlDoc.LoadXml(str);

				// Matches type elements at any depth, not only those under diagnostics.
				XmlNodeList typeList = xmlDoc.GetElementsByTagName("type");
				if ( typeList != null && typeList.Count > 0 )
				{
					_diagnosticsTypes = new ArrayList();

					foreach (XmlNode node in typeList)
						_diagnosticsTypes.Add((FenviVo.Common.eDiagnosticsType)byte.Parse(node.InnerText));
				}

				return true;
			}
			catch (Exception se)
			{
				System.Console.WriteLine("### " + se.Message);
			}
			return false;
		}

		/// <summary>
		/// Accessor
		/// <para/>
		/// </summary>
        public ArrayList DiagnosticsTypes
		{
			get { return _diagnosticsTypes; }
		}

		/// <summary>
		/// This function overrides base class functionality
		/// <para/>
		/// </summary>
		public override string ToString()
		{
            // An ArrayList formats as its type name, so the actual types are not shown here.
            return string.Format("RegisterDiagnosticsListenerReq:{0};client_type={1}",
									base.ToString(), _diagnosticsTypes );
		}
	}
}
