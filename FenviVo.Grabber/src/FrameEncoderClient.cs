/*
 * Holds the sending state for one remote client and turns frames into network messages for its
 * endpoint. Images are scaled to a fixed size and encoded with the given codec at the quality's
 * image percentage. SendFrame then drops, throttles or sends each payload: over UDP it is split
 * into numbered MobileMediaFrame packets, and over other handlers it goes out as one message.
 * LastSeen, which the Paused and PacketLength setters refresh, decides when a UDP client counts as
 * gone, and LastSent paces image frames. Sending and both setters lock on the instance, so they
 * don't interleave.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

using FenviVo.Net;
using FenviVo.Generic;
using FenviVo.Common;
using FenviVo.Audio;

using Timer = System.Timers.Timer;

namespace FenviVo.Grabber
{
    public class FrameEncoderClient
    {
        public const int DEFAULT_PACKET_LENGTH = 256;

        /// <summary>
        /// Supplies both the image percentage used when encoding and the frame rate used for
        /// pacing.
        /// </summary>
        protected FrameStreamQuality _quality = null;
        protected DateTime _lastSent = DateTime.Now;
        protected DateTime _lastSeen = DateTime.Now;
        protected byte[] _lastFrameHash = null;
        protected IPEndPoint _endpoint = null;
        /// <summary>
        /// Computed once from the endpoint by TcpServer.IP2Hash and exposed as Hash.
        /// </summary>
        protected ulong _hash = 0;
        protected bool _paused = false;
        protected int _packetLength = DEFAULT_PACKET_LENGTH;

        protected ImageCodecInfo _codec;
        /// <summary>
        /// AdjustQuality replaces this on every serialization, so the parameters given to the
        /// constructor last only until the first image is encoded.
        /// </summary>
        protected EncoderParameters _codecParameters;

        /// <summary>
        /// Every image is scaled to 800x600 before encoding, and nothing in this class changes the
        /// size.
        /// </summary>
        protected Size _frameSize = new Size(800, 600);
        #region constructor
        public FrameEncoderClient(IPEndPoint endpoint, FrameStreamQuality quality, ImageCodecInfo codec, EncoderParameters codecParameters)
        {
            _endpoint = endpoint;
            _quality = quality;
            _codec = codec;
            _codecParameters = codecParameters;
            _hash = (ulong)TcpServer.IP2Hash(endpoint);
        }
        #endregion constructor
        #region conversion and utilities
        private void AdjustQuality()
        {
            // Builds a one-entry parameter set holding only Encoder.Quality, e.g. an
            // ImagePercentage of 75 becomes quality 75.
            EncoderParameter p = new EncoderParameter(Encoder.Quality, (long)_quality.ImagePercentage);

            _codecParameters = new EncoderParameters(1);
            _codecParameters.Param[0] = p;
        }
        #endregion conversion and utilities
        #region public members
        public System.Net.IPEndPoint RemoteEP
        {
            get { return _endpoint; }
        }
        public ulong Hash
        {
            get { return _hash; }
        }
        public DateTime LastSent
        {
            get { return _lastSent; }
            set { _lastSent = value; }
        }
        public DateTime LastSeen
        {
            get { return _lastSeen; }
            set { _lastSeen = value; }
        }
        public byte[] LastFrameHash
        {
            get { return _lastFrameHash; }
            set { _lastFrameHash = value; }
        }
        public bool Paused
        {
            get { return _paused; }
            set
            {
                lock (this)
                {
                    _paused = value;
                    _lastSeen = DateTime.Now;
                    if (_paused)
                    {
                        // Pausing resets the packet length to the 256 B default. Because the
                        // PacketLength setter can only shrink it, this is the one way in this
                        // class to raise it again.
                        _packetLength = DEFAULT_PACKET_LENGTH;
                    }
                }
            }
        }
        public int PacketLength
        {
            get { return _packetLength; }
            set
            {
                // Only equal or smaller lengths are taken. A larger value returns at once, without
                // refreshing _lastSeen or logging; e.g. at 256, a value of 200 is accepted and 300
                // is ignored.
                if (_packetLength < value)
                {
                    return;
                }
                lock (this)
                {
                    _packetLength = value;
                    _lastSeen = DateTime.Now;
                }
                Logger.WriteLog(String.Format("FrameEncoderClient: updated packet length to {0} B", _packetLength), Logger.LogLevel.INFO);
            }
        }
        #endregion public members

        protected System.IO.MemoryStream SerializeFrame(Image frame)
        {
            // A null frame gives an empty stream.
            MemoryStream ms = new MemoryStream();
            if (frame != null)
            {
                // Quality parameters are rebuilt from _quality just before each save, so a changed
                // ImagePercentage applies to the next frame.
                Image resized = frame.Scale(_frameSize.Width, _frameSize.Height);
                AdjustQuality();
                resized.Save(ms, _codec, _codecParameters);
                resized.Dispose();
            }
            return ms;
        }

        /// <summary>
        /// Sends frame to remote system via communication handler.
        /// </summary>
        /// <param name="frame">Video frame in jpeg format.</param>
        /// <param name="timestamp">0-based video frame timestamp.</param>
        public bool HandleFrame(Image frame, long timestamp, CommHandler commHandler)
        {
            MemoryStream ms = SerializeFrame(frame);

            // GetBuffer returns the stream's whole internal buffer, which can be longer than the
            // written data, so only ms.Length bytes are copied. The payload is tagged jpeg
            // whatever codec was used, and a null frame becomes a zero-length payload.
            byte[] data = new byte[ms.Length];
            Util.CopyArray(ms.GetBuffer(), 0, data, 0, data.Length);

            return SendFrame(data, timestamp, commHandler, eFrameFormat.jpeg);
        }

        /// <summary>
        /// Sends serialized frame to remote system via communication handler.
        /// </summary>
        /// <param name="frame">Video frame.</param>
        /// <param name="timestamp">0-based video frame timestamp.</param>
        public bool SendFrame(byte[] frame, long timestamp, CommHandler commHandler, eFrameFormat format)
        {
            // if the client is far from alive - return without sending the frame, do not triger the removal
            if (commHandler == null ||
                (commHandler.GetType().Equals(typeof(UdpCommHandler)) &&
                DateTime.Now.Subtract(_lastSeen).TotalMilliseconds > 10000))
            {
                // The 10 s silence limit applies only to UdpCommHandler; other handler types send
                // however old _lastSeen is.
                return false;
            }

            // A paused client gets true back for every format, and nothing is sent.
            if (_paused)
            {
                return true;
            }

            // we wait to send the frame asap
            lock (this)
            {
                switch (format)
                {
                    case eFrameFormat.jpeg:
                    case eFrameFormat.bmp:
                    case eFrameFormat.png:
                        // Image frames are sent at least 5000 / FrameRate ms apart, e.g. 500 ms at
                        // FrameRate 10. A frame that arrives sooner is dropped but still counts as
                        // success, and audio and null frames skip this check.
                        if (frame != null && DateTime.Now.Subtract(_lastSent).TotalMilliseconds < 5000 / _quality.FrameRate)
                        {
                            return true;
                        }
                        break;
                    default:
                        break;
                }

                bool sent = false;
                // This re-enters the lock already held on the same object, which Monitor permits
                // on the owning thread.
                lock (this)
                {
                    if (commHandler.GetType().Equals(typeof(UdpCommHandler)))
                    {
                        // calculate total number of packets
                        int counter = 0;
                        // Counter and total are sent as bytes, so one frame must fit in 255
                        // packets: a larger frame goes out in longer packets, e.g. 100000 B at
                        // 256 B in 255 packets of 393 B (the last 178 B).
                        int packetLength = Math.Max(_packetLength, (frame.Length + 254) / 255);
                        // Rounds up, e.g. 1000 B at 256 B gives 4 packets (256, 256, 256, 232).
                        int total = frame.Length / packetLength + ((frame.Length % packetLength) > 0 ? 1 : 0);
                        int index = 0;
                        while (frame.Length > index)
                        {
                            counter++;
                            int length = Math.Min(packetLength, frame.Length - index);
                            // Each packet carries counter and total as bytes and the timestamp
                            // plus its own index, so a 4-packet frame at timestamp 80 goes out
                            // stamped 80, 81, 82 and 83, marked 1/4 through 4/4.
                            sent = commHandler.SendTo(new MobileMediaFrame(eOriginatorType.broadcaster, timestamp + (counter - 1), (byte)counter, (byte)total, format, frame, index, length).Serialize(eSerializationVersion.v1), _endpoint);
                            index += length;
                            // The first failed packet ends the frame, so the later packets are
                            // never tried. An empty payload sends no packets and returns false.
                            if (!sent)
                            {
                                Logger.WriteLog(String.Format("FrameEncoder: {0} frame {1}B to {2} ({3}/{4}/{5})", sent ? "sent" : "failed to send", length, _endpoint, format, counter, total), Logger.LogLevel.INFO);
                                // stop if not sent (to not generate more issue
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Non-UDP handlers get the whole payload in one message marked 1 of 1.
                        sent = commHandler.SendTo(new MobileMediaFrame(eOriginatorType.broadcaster, timestamp, 1, 1, format, frame, 0, frame.Length).Serialize(eSerializationVersion.v1), _endpoint);
                        if (!sent)
                        {
                            Logger.WriteLog(String.Format("FrameEncoder: {0} frame {1}B to {2} ({3}/{4}/{5})", sent ? "sent" : "failed to send", frame.Length, _endpoint, format, 1, 1), Logger.LogLevel.INFO);
                        }
                    }
                }
                if (sent)
                {
                    switch (format)
                    {
                        case eFrameFormat.jpeg:
                        case eFrameFormat.bmp:
                        case eFrameFormat.png:
                            // Only a delivered image frame restarts the pacing clock; audio never
                            // touches _lastSent.
                            _lastSent = DateTime.Now;
                            break;
                        default:
                            break;
                    }
                }

                // For UDP this is the result of the last packet tried.
                return sent;
            }
        }
    }
}
