/*
 * Answers a player command with the name, the command and an error text in a binary layout after
 * the base header: a one-byte name length, the UTF-8 name, one command byte, a one-byte error
 * length and the UTF-8 error text. Serialize writes these in order, and DeSerialize reads them
 * back in the same order, checking before each string that enough bytes remain.
 */
using System.Text;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
	public class MobileArchivePlayerCmdResp : NetMessage
	{
		/// <summary>
		/// The smallest body, with an empty name and an empty error text; name ab with error
		/// timeout gives 1 + 2 + 1 + 1 + 7 = 12 bytes.
		/// </summary>
		private const int MIN_DATA_LENGTH = 1 + 1 + 1; // name length = 1, cmd = 1, error description length = 1
		
		private string _name = "";
        private ePlayerCommand _command;
		private string _errorDescription = "";

		public MobileArchivePlayerCmdResp(eOriginatorType originatorType, string name, ePlayerCommand command, string errorDescription) :
			 base(NetMessage.ID_MOBILE_ARCHIVE_PLAYER_CMD_RESP, originatorType)
		{
			_name = name;
			_command = command;
			_errorDescription = errorDescription;
		}
		
		public MobileArchivePlayerCmdResp(byte[] msg)
		{
			DeSerialize(eSerializationVersion.v1, msg);
		}

		protected override int DeSerialize(eSerializationVersion version, byte[] msg)
		{
            int index = base.DeSerialize(version, msg);

			// Fewer than three bytes after the header cannot hold even two empty strings and the
			// command, so -1 is returned.
			if (index > 0 && msg.Length - index >= MIN_DATA_LENGTH)
			{
                int len = msg[index];
                ++index;

                // The name plus two more bytes, the command and the error length, must remain;
                // with len 2 at least 4 bytes are needed.
                if (msg.Length - index < len + 2)
                {
                    return -1;
                }

                _name = Encoding.UTF8.GetString(msg, index, len);
                index += len;

                _command = (ePlayerCommand)msg[index];
                ++index;

                len = msg[index];
                ++index;

                // The error text must fit in full; a length of 0 passes and decodes to an empty
                // string.
                if (msg.Length - index < len)
                {
                    return -1;
                }

                _errorDescription = Encoding.UTF8.GetString(msg, index, len);
                index += len;

                _isValid = true;
                // Unlike the XML messages, the returned offset points just past the error text.
                return index;
			}
			else
			{
				return -1;
			}
		}
		
		public override byte[] Serialize(eSerializationVersion version)
		{
            byte[] netMsg = base.Serialize(version);
			// The size adds the header, the two length bytes, the command byte and the UTF-8 byte
			// counts of name and error text, matching the writes below.
			byte[] msg = new byte[netMsg.Length + (1 + Encoding.UTF8.GetByteCount(_name) + 1 + 1 + Encoding.UTF8.GetByteCount(_errorDescription))];
            int index = 0;
			
			Util.CopyArray(netMsg, 0, msg, index, netMsg.Length);
			index += netMsg.Length;

            msg[index] = (byte)Encoding.UTF8.GetByteCount(_name);
            ++index;

            Util.CopyArray(Encoding.UTF8.GetBytes(_name), 0, msg, index, Encoding.UTF8.GetByteCount(_name));
            index += Encoding.UTF8.GetByteCount(_name);

            msg[index] = (byte)_command;
            ++index;
			
			// Like the name prefix, this single byte counts UTF-8 bytes rather than characters.
			msg[index] = (byte)Encoding.UTF8.GetByteCount(_errorDescription);
			++index;

			Util.CopyArray(Encoding.UTF8.GetBytes(_errorDescription), 0, msg, index, Encoding.UTF8.GetByteCount(_errorDescription));
			index += Encoding.UTF8.GetByteCount(_errorDescription);

			return msg;
		}

		public string Name
		{
			get { return _name; }
		}

        public ePlayerCommand Command
        {
            get { return _command; }
        }

		public string ErrorDescription
		{
			get { return _errorDescription; }
		}

		public override string ToString()
		{
			return string.Format("MobileArchivePlayerCmdResp: {0}, name: {1}, command: {2}, error: {3}", base.ToString(), _name, _command, _errorDescription);
		}
	}
}
