using System;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// Sent by the grabber to ask the presence server whether a grabber may be started; the
	/// answer is a GrabberActivationAllowedResp.
	/// </summary>
	public class GrabberActivationAllowedReq : NetMessage
	{
		#region Constants
		/// <summary>
		/// The body is 4 bytes for the count, 16 for the guid, 1 for the activation type and 1 for
		/// the grabber mode.
		/// </summary>
		private const int MIN_DATA_LENGTH = 22;
		#endregion

		#region Member Variables
		private int _count = 0;
		private Guid _grabber = Guid.Empty;
		private eActivationType _activationType = eActivationType.local;
		private eGrabberMode _grabberMode = eGrabberMode.web;
		#endregion

		#region Constructors
		/// <summary>
		/// count is the number of grabbers the request is for (the grabber asks for one at a time).
		/// </summary>
		public GrabberActivationAllowedReq(eOriginatorType originatorType, int count, Guid grabber, eActivationType activationType, eGrabberMode grabberMode) : base(ID_GRABBER_ACTIVATION_ALLOWED_REQ, originatorType)
		{
			_count = count;
			_grabber = grabber;
			_activationType = activationType;
			_grabberMode = grabberMode;
		}

		public GrabberActivationAllowedReq(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}
		#endregion

		#region Protected Methods
		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
			int pos = base.DeSerialize(version, msg);

			if(pos > 0 && (msg.Length - pos) >= MIN_DATA_LENGTH)
			{
				_count = BitConverter.ToInt32(msg, pos);
				pos += sizeof(int);

				byte[] guid = new byte[16];
				Util.CopyArray(msg, pos, guid, 0, 16);
				_grabber = new Guid(guid);
				pos += 16;

				_activationType = (eActivationType)msg[pos];
				pos += 1;

				_grabberMode = (eGrabberMode)msg[pos];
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

			Util.CopyArray(BitConverter.GetBytes(_count), 0, data, pos, sizeof(int));
			pos += sizeof(int);

			Util.CopyArray(_grabber.ToByteArray(), 0, data, pos, 16);
			pos += 16;

			data[pos] = (byte)_activationType;
			pos += 1;

			data[pos] = (byte)_grabberMode;
			pos += 1;

			return data;
		}
		#endregion

		#region Public Methods
		public int Count
		{
			get { return _count; }
		}

		public Guid Grabber
		{
			get { return _grabber; }
		}

		public eActivationType ActivationType
		{
			get { return _activationType; }
		}

		public eGrabberMode GrabberMode
		{
			get { return _grabberMode; }
		}

		public override string ToString()
		{
			return "GrabberActivationAllowedReq: " + base.ToString() + "; grabber: " + _grabber.ToString().ToUpper() + ", count: " + _count + ", activation: " + _activationType + ", mode: " + _grabberMode;
		}
		#endregion
	}
}
