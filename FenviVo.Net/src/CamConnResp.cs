/*
 * Replies to a camera connection request with a success flag and a description. After the base
 * header come one flag byte (1 or 0), one length byte and that many UTF-8 description bytes. The
 * single-argument constructor builds a success reply with an empty description. The two-argument
 * constructor builds a failure that carries the description. The byte[] constructor parses through
 * DeSerialize, which sets _isValid.
 */
using System;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// Summary description for CamConnResp.
	/// </summary>
	public class CamConnResp : NetMessage
	{
        #region Constants
        /// <summary>
        /// 2 = one success byte + one description length byte. The description itself may be empty.
        /// </summary>
        private const int MIN_DATA_LENGTH = 2;
        #endregion

        #region Member Variables
        private bool _success = false;
		private string _description = "";
		#endregion 

		#region Constructors

		/// <summary>
		/// Success replies carry no description; _description keeps its empty default.
		/// </summary>
		public CamConnResp(eOriginatorType originatorType) : base(NetMessage.ID_CAM_CONNECTION_RESPONSE, originatorType)
		{
			_success = true;
		}

		public CamConnResp(eOriginatorType originatorType, string description) : base(NetMessage.ID_CAM_CONNECTION_RESPONSE, originatorType)
		{
			_success = false;
			_description = description;
		}

		public CamConnResp(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}

		#endregion
		#region Protected Methods

		/// <summary>
		/// Returns the position after the description, or -1 when the header fails, fewer than 2
		/// body bytes remain, or a read throws.
		/// </summary>
		protected override int DeSerialize(eSerializationVersion version, byte[] msg) 
		{
			int pos = base.DeSerialize(version, msg);

			try
			{
				if(pos > 0 && (msg.Length - pos) >= MIN_DATA_LENGTH) 
				{
					// Any nonzero byte counts as success, which covers the 1 that Serialize
					// writes.
					_success = (msg[pos] != 0);
					pos += 1;
					int descLen = msg[pos];
					pos += 1;
					if(descLen > 0)
					{
						_description = System.Text.Encoding.UTF8.GetString(msg, pos, descLen);
						pos = pos + descLen;
					}
					_isValid = true;
					return pos;
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("### " + e.Message);
			}
			return -1;
		}

		public override byte[] Serialize(eSerializationVersion version)
		{
			byte[] ser, data;
			int pos = 0;

			ser = base.Serialize(version);
			// Size is header + 2 + the description's UTF-8 bytes capped at 255. A 10-byte
			// description gives header + 12, and a 400-byte one gives header + 257.
			data = new byte[ser.Length + 1 + 1 + Math.Min(byte.MaxValue, System.Text.Encoding.UTF8.GetByteCount(_description))];

			Util.CopyArray(ser, 0, data, pos, ser.Length);
			pos += ser.Length;

			data[pos] = (byte)((_success)? 1:0);
			pos += 1;

			// The length is one byte, so at most the first 255 bytes of the description are sent.
			data[pos] = (byte)Math.Min(byte.MaxValue, System.Text.Encoding.UTF8.GetByteCount(_description));
			pos += 1;

			if(System.Text.Encoding.UTF8.GetByteCount(_description) > 0)
			{
				Util.CopyArray(System.Text.Encoding.UTF8.GetBytes(_description), 0, data, pos, Math.Min(byte.MaxValue, System.Text.Encoding.UTF8.GetByteCount(_description)));
				pos += System.Text.Encoding.UTF8.GetByteCount(_description);
			}

			return data;
		}
		#endregion
		#region Public Methods

        public string Description
		{
			get { return _description;}
		}

		public bool Success
		{
			get { return _success;}
		}

		public override string ToString()
		{
			// The text has a closing brace with no opening one, so anything parsing this output
			// must allow for it.
			return "CamConnResp: "+ base.ToString()+ "; success: " + _success + ", descr: " + _description + "}";
		}
		#endregion
	}
}
