using System;
using System.Text;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// Sent by the grabber to the presence server when one of its grabbers is activated.
	/// </summary>
	public class GrabberActivationReport : NetMessage
	{
		#region Constants
		/// <summary>
		/// The fixed part is 1 byte for the activation type, 1 for the mode, 4 for the count, 1 for
		/// the public flag, 1 for the grabber mode and one length byte before each of the alias
		/// and the publishing point.
		/// </summary>
		private const int MIN_DATA_LENGTH = 10;
		#endregion

		#region Member Variables
		private string _alias = "";
		private eActivationType _activationType = eActivationType.local;
		private eMode _mode = eMode.off;
		private int _count = 0;
		private string _publishingPoint = "";
		private bool _public = false;
		private eGrabberMode _grabberMode = eGrabberMode.web;
		#endregion

		#region Constructors
		/// <summary>
		/// count is the number of grabbers the report is for (the grabber reports one at a time).
		/// </summary>
		public GrabberActivationReport(eOriginatorType originatorType, string alias, eActivationType activationType, eMode mode, int count, string publishingPoint, bool publik, eGrabberMode grabberMode) : base(ID_GRABBER_ACTIVATION_REPORT, originatorType)
		{
			_alias = alias;
			_activationType = activationType;
			_mode = mode;
			_count = count;
			_publishingPoint = publishingPoint;
			_public = publik;
			_grabberMode = grabberMode;
		}

		public GrabberActivationReport(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}
		#endregion

		#region Protected Methods
		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
			int pos = base.DeSerialize(version, msg);

			try
			{
				if(pos > 0 && (msg.Length - pos) >= MIN_DATA_LENGTH)
				{
					_activationType = (eActivationType)msg[pos];
					pos += 1;

					_mode = (eMode)msg[pos];
					pos += 1;

					_count = BitConverter.ToInt32(msg, pos);
					pos += sizeof(int);

					_public = (msg[pos] != 0);
					pos += 1;

					_grabberMode = (eGrabberMode)msg[pos];
					pos += 1;

					// GetString throws if a length runs past the buffer, and the catch then
					// returns -1.
					int len = msg[pos];
					pos += 1;
					_alias = Encoding.UTF8.GetString(msg, pos, len);
					pos += len;

					len = msg[pos];
					pos += 1;
					_publishingPoint = Encoding.UTF8.GetString(msg, pos, len);
					pos += len;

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
			byte[] ser, data, alias, publishingPoint;
			int pos = 0;

			ser = base.Serialize(version);
			alias = Encoding.UTF8.GetBytes(_alias);
			publishingPoint = Encoding.UTF8.GetBytes(_publishingPoint);
			// Each text length is stored in a single byte, so only lengths up to 255 bytes come
			// out right.
			data = new byte[ser.Length + MIN_DATA_LENGTH + alias.Length + publishingPoint.Length];

			Util.CopyArray(ser, 0, data, pos, ser.Length);
			pos += ser.Length;

			data[pos] = (byte)_activationType;
			pos += 1;

			data[pos] = (byte)_mode;
			pos += 1;

			Util.CopyArray(BitConverter.GetBytes(_count), 0, data, pos, sizeof(int));
			pos += sizeof(int);

			data[pos] = (byte)((_public)? 1:0);
			pos += 1;

			data[pos] = (byte)_grabberMode;
			pos += 1;

			data[pos] = (byte)alias.Length;
			pos += 1;
			Util.CopyArray(alias, 0, data, pos, alias.Length);
			pos += alias.Length;

			data[pos] = (byte)publishingPoint.Length;
			pos += 1;
			Util.CopyArray(publishingPoint, 0, data, pos, publishingPoint.Length);
			pos += publishingPoint.Length;

			return data;
		}
		#endregion

		#region Public Methods
		public string Alias
		{
			get { return _alias; }
		}

		public eActivationType ActivationType
		{
			get { return _activationType; }
		}

		public eMode Mode
		{
			get { return _mode; }
		}

		public int Count
		{
			get { return _count; }
		}

		public string PublishingPoint
		{
			get { return _publishingPoint; }
		}

		public bool Public
		{
			get { return _public; }
		}

		public eGrabberMode GrabberMode
		{
			get { return _grabberMode; }
		}

		public override string ToString()
		{
			return "GrabberActivationReport: " + base.ToString() + "; alias: " + _alias + ", activation: " + _activationType + ", mode: " + _mode + ", count: " + _count + ", publishing point: " + _publishingPoint + ", public: " + _public + ", grabber mode: " + _grabberMode;
		}
		#endregion
	}
}
