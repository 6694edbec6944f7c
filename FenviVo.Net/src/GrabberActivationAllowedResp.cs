/*
 * Carries the presence server's yes/no answer for one grabber, named by its guid, after the
 * NetMessage header. Serialize writes the header, then 16 guid bytes and a flag byte of 1 or 0.
 * The byte[] constructor reads that layout back through DeSerialize, which sets _isValid only when
 * the header parses and at least 17 bytes follow it.
 */
using System;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// The presence server's answer to GrabberActivationAllowedReq: whether the grabber may be
	/// started.
	/// </summary>
	public class GrabberActivationAllowedResp : NetMessage
	{
		#region Constants
		/// <summary>
		/// The body is 16 bytes for the guid and 1 for the allowed flag.
		/// </summary>
		private const int MIN_DATA_LENGTH = 17;
		#endregion

		#region Member Variables
		private Guid _grabber = Guid.Empty;
		private bool _allowed = false;
		#endregion

		#region Constructors
		public GrabberActivationAllowedResp(eOriginatorType originatorType, Guid grabber, bool allowed) : base(ID_GRABBER_ACTIVATION_ALLOWED_RESP, originatorType)
		{
			_grabber = grabber;
			_allowed = allowed;
		}

		public GrabberActivationAllowedResp(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}
		#endregion

		#region Protected Methods
		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
			int pos = base.DeSerialize(version, msg);

			// If the header fails or fewer than 17 bytes follow it, the fields keep their defaults
			// (empty guid, not allowed) and -1 is returned; any bytes beyond the 17 are left
			// unread.
			if(pos > 0 && (msg.Length - pos) >= MIN_DATA_LENGTH)
			{
				byte[] guid = new byte[16];
				Util.CopyArray(msg, pos, guid, 0, 16);
				_grabber = new Guid(guid);
				pos += 16;

				// Any nonzero byte counts as allowed, though Serialize only ever writes 1 or 0.
				_allowed = (msg[pos] != 0);
				pos += 1;

				_isValid = true;
				return pos;
			}
			return -1;
		}

		public override byte[] Serialize(eSerializationVersion version)
		{
			byte[] ser, data;
			int pos = 0;

			ser = base.Serialize(version);
			data = new byte[ser.Length + MIN_DATA_LENGTH];

			Util.CopyArray(ser, 0, data, pos, ser.Length);
			pos += ser.Length;

			Util.CopyArray(_grabber.ToByteArray(), 0, data, pos, 16);
			pos += 16;

			data[pos] = (byte)((_allowed)? 1:0);
			pos += 1;

			return data;
		}
		#endregion

		#region Public Methods
		public Guid Grabber
		{
			get { return _grabber; }
		}

		public bool Allowed
		{
			get { return _allowed; }
		}

		public override string ToString()
		{
			return "GrabberActivationAllowedResp: " + base.ToString() + "; grabber: " + _grabber.ToString().ToUpper() + ", allowed: " + _allowed;
		}
		#endregion
	}
}
