using System;
using System.Text;
using System.Xml;
using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Net
{
	/// <summary>
	/// Registration reply carrying the account status and an optional error description.
	/// </summary>
	public class RegistrationResp : NetMessage
	{
        /// <summary>
        /// Defaults to sUnknown so a reply built or parsed without a status never reads as success.
        /// </summary>
        FenviVo.Common.eUserAccountStatus _userAccountStatus = eUserAccountStatus.sUnknown;
		string _errorDescription = "";

		/// <summary>
		/// Class Constructor
		/// <para/>
		/// <param name="originatorType"></param>
		/// <param name="userAccountStatus"></param>
		/// </summary>
		public RegistrationResp(	FenviVo.Common.eOriginatorType originatorType,
									FenviVo.Common.eUserAccountStatus userAccountStatus,
		                          	string errorDescription)
            : base(NetMessage.ID_REGISTRATION_RESP, originatorType)
		{
			_userAccountStatus = userAccountStatus;
			_errorDescription = errorDescription;
		}

		/// <summary>
		/// Leaves the description empty; it is still sent as an empty descr element.
		/// </summary>
		public RegistrationResp(FenviVo.Common.eOriginatorType originatorType,
                                FenviVo.Common.eUserAccountStatus userAccountStatus)
			: base(NetMessage.ID_REGISTRATION_RESP, originatorType)
		{
			_userAccountStatus = userAccountStatus;
		}

		/// <summary>
		/// Deserializes this object
		/// <para/>
		/// <param name="msg"></param>
		/// </summary>
		public RegistrationResp(byte[] msg)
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

				XmlNode node = null;

				node = xmlDoc.CreateElement("account_status");
                // The status travels as its byte value, so both sides must share the enum
                // numbering.
                node.InnerText = ((byte)_userAccountStatus).ToString();
				xmlDoc.DocumentElement.AppendChild(node);

                node = xmlDoc.CreateElement("descr");
                node.InnerText = _errorDescription;
                xmlDoc.DocumentElement.AppendChild(node);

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

				XmlNode rootNode = xmlDoc.FirstChild;

                // A missing account_status becomes sUnknown rather than failing the parse.
                _userAccountStatus = (eUserAccountStatus)Util.GetXmlNodeData(rootNode, "account_status", (byte)eUserAccountStatus.sUnknown);
                // FirstChild as root assumes no XML declaration precedes data, which holds for
                // payloads from DataToXml.
                _errorDescription = Util.GetXmlNodeData(rootNode, "descr");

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
		/// </summary>
		public string ErrorDescription
		{
			get { return _errorDescription; }
		}

		/// <summary>
		/// Accessor
		/// </summary>
        public FenviVo.Common.eUserAccountStatus UserAccountStatus
		{
			get { return _userAccountStatus; }
		}
	
		/// <summary>
		/// This function overrides base class functionality
		/// <para/>
		/// </summary>
		public override string ToString()
		{
			return String.Format("RegistrationResp:{0}:user_account_status={1}:err_descr={2}",
									base.ToString(), _userAccountStatus, _errorDescription);
		}
	}
}
