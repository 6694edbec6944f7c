/*
 * Packs four 16-bit counters into one 64-bit status word and sends it as the 8 bytes after the
 * base header. The constructor shifts each count into its field, Serialize writes the word with
 * BitConverter, DeSerialize reads it back the same way, and each property masks and shifts one
 * field out again. BitConverter uses the host's byte order, so both ends need the same order for
 * the fields to match.
 */
using System;
using System.Text;
using FenviVo.Common;
using FenviVo.Generic;

namespace FenviVo.Net
{
    public class MediaServerPing : NetMessage
    {
        /// <summary>
        /// The masks below give the field layout; the sending constructor fills this word and
        /// DeSerialize replaces it.
        /// </summary>
        private ulong _status = 0;

        private const ulong PUB_POINTS_MASK =         0x000000000000FFFF; // [0-15]    => Publishing Points
        private const ulong WEB_SPECTATORS_MASK =     0x00000000FFFF0000; // [16-31]   => Web Spectators
        private const ulong MOBILE_SPECTATORS_MASK =  0x0000FFFF00000000; // [32-47]   => Mobile Spectators
        private const ulong QUEUE_PROC_RATE_MASK =    0xFFFF000000000000; // [48-63]   => Queue Processing Rate

        /// <summary>
        /// Mobile spectators come before web spectators in the argument list, yet they land in the
        /// higher field (bits 32 to 47).
        /// </summary>
        public MediaServerPing(eOriginatorType originatorType,
                               int pubPoints, int mobileSpectators, int webSpectators, int queueProcRate)
            : base(ID_MEDIA_SERVER_PING, originatorType)
        {
            // Example: pubPoints 3, mobileSpectators 2, webSpectators 10 and queueProcRate 100
            // give the word 0x0064_0002_000A_0003. Each count has 16 bits, so only values from 0
            // to 65535 are read back unchanged.
            _status  = (ulong)pubPoints;
            _status |= ((ulong)webSpectators << 16);
            _status |= ((ulong)mobileSpectators << 32);
            _status |= ((ulong)queueProcRate << 48);
        }

        public MediaServerPing(byte[] msg)
        {
            DeSerialize(eSerializationVersion.v1, msg);
        }

        protected override int DeSerialize(eSerializationVersion version, byte[] msg)
        {
            int index = base.DeSerialize(version, msg);

            // Exactly 8 bytes are needed after the header; extra bytes are ignored and the
            // returned offset points just past the status word.
            if (index > 0 && msg.Length - index >= 8)
            {
                _status = BitConverter.ToUInt64(msg, index);
				index += 8;
                _isValid = true;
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
            byte[] msg = new byte[netMsg.Length + 8];
            int index = 0;
            byte[] statusBytes = null;

            Util.CopyArray(netMsg, 0, msg, index, netMsg.Length);
            index += netMsg.Length;

            // The 8 bytes are written in host byte order, matching the ToUInt64 read in
            // DeSerialize.
            statusBytes = BitConverter.GetBytes(_status);
            Util.CopyArray(statusBytes, 0, msg, index, statusBytes.Length);
            index += statusBytes.Length;

            return msg;
        }

        public int PublishingPoints
        {
            get { return (int)(_status & PUB_POINTS_MASK); }
        }

        public int WebSpectators
        {
            // Masking before the shift isolates bits 16 to 31; in the example above this yields
            // 0xA, i.e. 10.
            get { return (int)(((_status & WEB_SPECTATORS_MASK) >> 16)); }
        }

        public int MobileSpectators
        {
            get { return (int)((_status & MOBILE_SPECTATORS_MASK) >> 32); }
        }

        public int QueueProcRate
        {
			// After the shift by 48 at most 16 bits remain, so the cast to int cannot produce a
			// negative value.
			get { return (int)((_status & QUEUE_PROC_RATE_MASK) >> 48); }
        }

        public override string ToString()
        {
            return string.Format("MediaServerPing: {0}, pub points: {1}, web spectators: {2}, mobile spectators: {3}, queue proc rate: {4}", 
                    base.ToString(), PublishingPoints, WebSpectators, MobileSpectators, QueueProcRate);
        }
    }
}
