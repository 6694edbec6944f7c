/*
 * Encodes a camera connection request as fixed binary fields after the base header. The fields are
 * a 4-byte packet length, a 16-byte GUID, one owner-length byte and then the owner's UTF-8 bytes.
 * Serialize writes them in that order, and DeSerialize, run by the byte[] constructor, reads them
 * back in the same order and sets _isValid. A short body or any exception while reading makes
 * DeSerialize return -1.
 */
using System;
using System.Text;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	/// <summary>
	/// Summary description for CamConnReq.
	/// </summary>
	public class CamConnReq : NetMessage
	{
        #region Constants
        /// <summary>
        /// 21 = 4 bytes for the int packet length + 16 for the GUID + 1 for the owner length byte.
        /// The owner text is extra and not counted here.
        /// </summary>
        private const int MIN_DATA_LENGTH = 21;
        #endregion

        #region Member Variables
        private int _packetLength = 0;
		private Guid _guid = Guid.Empty;
        private string _owner = "";
        #endregion 

        #region Constructors
        public CamConnReq(eOriginatorType originatorType, int packetLength, Guid guid, string owner) : base(NetMessage.ID_CAM_CONNECTION_REQUEST, originatorType)
		{
			_packetLength = packetLength;
			_guid = guid;
            _owner = owner;
		}

		public CamConnReq(byte[] msg) 
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}
		#endregion
		#region Protected Methods

		/// <summary>
		/// Returns the position just past the owner bytes. It returns -1 if the header fails, fewer
		/// than 21 bytes follow it, or a read throws.
		/// </summary>
		protected override int DeSerialize(eSerializationVersion version, byte[] msg) 
		{
			int pos = base.DeSerialize(version, msg);

			try
			{
				if(pos > 0 && (msg.Length - pos) >= MIN_DATA_LENGTH) 
				{
					// BitConverter uses the host's byte order, so sender and receiver must share
					// endianness for this value to match.
					_packetLength = BitConverter.ToInt32(msg, pos);
					pos += sizeof(int);

					byte[] guid = new byte[16];
					Util.CopyArray(msg, pos, guid, 0, 16);
					_guid = new Guid(guid);
					pos += 16;

					// A single byte holds the owner length, so it ranges from 0 to 255. Zero
					// leaves _owner at its empty default.
					int ownerLen = msg[pos];
					pos += 1;
					if(ownerLen > 0)
					{
						// GetString throws if ownerLen runs past the buffer, and the catch then
						// returns -1.
						_owner = System.Text.Encoding.UTF8.GetString(msg, pos, ownerLen);
						pos += ownerLen;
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
			// Size is header + 21 + the owner's UTF-8 byte count. For example, a 10-byte header
			// and owner "cam" give 10 + 21 + 3 = 34 bytes.
			data = new byte[ser.Length + MIN_DATA_LENGTH + System.Text.Encoding.UTF8.GetByteCount(_owner)];

            Util.CopyArray(ser, 0, data, pos, ser.Length);
            pos += ser.Length;

            Util.CopyArray(BitConverter.GetBytes(_packetLength), 0, data, pos, sizeof(int));
            pos += sizeof(int);

			Util.CopyArray(_guid.ToByteArray(), 0, data, pos, 16);
			pos += 16;

            // The owner length byte sits just before the owner bytes, the order DeSerialize
            // expects.
            data[pos] = (byte)System.Text.Encoding.UTF8.GetByteCount(_owner);
            pos += 1;

			if(System.Text.Encoding.UTF8.GetByteCount(_owner) > 0)
			{
                Util.CopyArray(System.Text.Encoding.UTF8.GetBytes(_owner), 0, data, pos, System.Text.Encoding.UTF8.GetByteCount(_owner));
                pos += System.Text.Encoding.UTF8.GetByteCount(_owner);
			}

			return data;
		}
		#endregion
		#region Public Methods
        public int PacketLength
        {
            get { return _packetLength; }
        }

        public string Owner
        {
            get { return _owner; }
        }

		public Guid Guid
		{
			get { return _guid; }
		}

        public override string ToString()
        {
            // The GUID is printed in upper case, the same form CamIDReport writes into its XML.
            return "CamConnReq: " + base.ToString() + "; owner: " + _owner + ", packet length: " + _packetLength + ", guid: " + _guid.ToString().ToUpper();
        }
		#endregion
	}
}
