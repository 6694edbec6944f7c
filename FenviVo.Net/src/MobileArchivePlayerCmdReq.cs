/*
 * Sends a player command with an endpoint, a name and a 64-bit position as a fixed binary layout
 * after the base header: four IPv4 address bytes, a two-byte port, a one-byte name length, the
 * UTF-8 name, one command byte and an eight-byte position. Serialize writes the fields in that
 * order and DeSerialize reads them back in the same order, checking lengths before the
 * variable-length name.
 */
using System;
using System.Net;
using System.Text;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	public class MobileArchivePlayerCmdReq : NetMessage
	{
        /// <summary>
        /// The smallest body, reached with an empty name; the name cam1 makes the body 4 + 2 + 1 +
        /// 4 + 1 + 8 = 20 bytes.
        /// </summary>
        private const int MIN_DATA_LENGTH = 4 + 2 + 1 + 1 + 8;	// IP address = 4, Port = 2, Name length = 1, cmd = 1, position = 8

        /// <summary>
        /// The layout has room for four address bytes, i.e. an IPv4 address.
        /// </summary>
        IPEndPoint _originatorIP = null;    // IP addr & Port num of the sender of the request
		private string _name = "";
		private ePlayerCommand _command;
		private long _position;

		public MobileArchivePlayerCmdReq(eOriginatorType originatorType, IPEndPoint originatorIP, string name, ePlayerCommand command, long position) :
			base(NetMessage.ID_MOBILE_ARCHIVE_PLAYER_CMD_REQ, originatorType)
		{
            _originatorIP = originatorIP;
            _name = name;
			_command = command;
			_position = position;
		}
		
		public MobileArchivePlayerCmdReq(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}

		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
			int index = base.DeSerialize(version, msg);

            try
            {
                // The fixed part must fit before anything is read; the name length is checked
                // separately below.
                if (index > 0 && msg.Length - index >= MIN_DATA_LENGTH)
                {
                    // BitConverter reads the four bytes in host order and IPAddress(long) takes
                    // the low byte as the first octet, so on a little-endian host the octets come
                    // back in the order Serialize wrote them.
                    long ip = BitConverter.ToUInt32(msg, index);
                    index += 4;

                    _originatorIP = new IPEndPoint(new IPAddress(ip), BitConverter.ToUInt16(msg, index));
                    index += 2;

                    int len = msg[index];
                    ++index;

                    // After the length byte the name, the command byte and the position must all
                    // fit; with len 4 that is 4 + 1 + 8 = 13 bytes.
                    if (msg.Length - index < len + 1 + 8)
                    {
                        return -1;
                    }

                    _name = Encoding.UTF8.GetString(msg, index, len);
                    index += len;

                    // The byte is cast straight to ePlayerCommand, so any byte value passes
                    // through as a command.
                    _command = (ePlayerCommand)msg[index];
                    ++index;

                    _position = BitConverter.ToInt64(msg, index);
                    index += 8;

                    _isValid = true;
                    return index;
                }
            }
            catch (Exception ex)
            {
                // Any exception while decoding is printed and ends in the -1 return below.
                Console.WriteLine("### " + ex.Message);
            }

            return -1;
		}
		
		public override byte[] Serialize(eSerializationVersion version)
		{
			byte[] netMsg = base.Serialize(version);
            // The size adds the header, 4 address bytes, 2 port bytes, the length byte, the name's
            // UTF-8 byte count, the command byte and 8 position bytes, matching the writes below.
            byte[] msg = new byte[netMsg.Length + 4 + 2 + 1 + Encoding.UTF8.GetByteCount(_name) + 1 + 8];
            int index = 0;

			Util.CopyArray(netMsg, 0, msg, index, netMsg.Length);
			index += netMsg.Length;

            Util.CopyArray(_originatorIP.Address.GetAddressBytes(), 0, msg, index, 4);
            index += 4;

			// The port is cast to short only to get two bytes; DeSerialize reads them as unsigned,
			// so a port such as 50000 comes back unchanged.
			Util.CopyArray(BitConverter.GetBytes((short)_originatorIP.Port), 0, msg, index, 2);
			index += 2;

			// The prefix counts UTF-8 bytes, not characters, and a single byte can express lengths
			// from 0 to 255.
			msg[index] = (byte)Encoding.UTF8.GetByteCount(_name);
            ++index;

            Util.CopyArray(Encoding.UTF8.GetBytes(_name), 0, msg, index, Encoding.UTF8.GetByteCount(_name));
			index += Encoding.UTF8.GetByteCount(_name);

			msg[index] = (byte)_command;
            ++index;

			// The position is written in host byte order, matching the ToInt64 read in
			// DeSerialize.
			Util.CopyArray(BitConverter.GetBytes(_position), 0, msg, index, 8);
			index += 8;

			return msg;
		}

        public IPEndPoint OriginatorIP
        {
            get { return _originatorIP; }
        }

		public string Name
		{
			get { return _name; }
		}

		public ePlayerCommand Command
		{
			get { return _command; }
		}

		public long Position
		{
			get { return _position; }
		}

		public override string ToString()
		{
			return string.Format("MobileArchivePlayerCmdReq: {0}, name: {1}, command: {2}, pos: {3}", base.ToString(), _name, _command, _position);
		}
	}
}
