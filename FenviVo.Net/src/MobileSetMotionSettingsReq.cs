/*
 * Sends motion detector settings for one grabber, together with the originator's IPv4 endpoint.
 * After the base header, Serialize writes 4 address bytes, 2 port bytes, the 16-byte grabber GUID
 * and the full serialized MotionSettings. DeSerialize reads these in the same order and hands the
 * rest to MotionSettings, whose returned offset decides validity and is returned. The byte-array
 * constructor parses with v1 and records the result in _isValid.
 */
using System;
using System.Text;
using System.Net;

using FenviVo.Common;
using FenviVo.Generic;



namespace FenviVo.Net
{
    /// <summary>
    /// The body is IPv4 endpoint (6) + grabber GUID (16) + serialized MotionSettings; 22 bytes are
    /// fixed before the settings.
    /// </summary>
    public class MobileSetMotionSettingsReq : NetMessage
    {
        /// <summary>
        /// Fixed bytes before the settings: 4 address + 2 port + 16 GUID = 22.
        /// </summary>
        private const int MIN_DATA_LENGTH = 22;

        private IPEndPoint _originatorIP = null;
        private Guid _grabber = Guid.Empty;
        /// <summary>
        /// Created up front, so the byte-array path has an instance to check the minimum length
        /// against and to parse into.
        /// </summary>
        private MotionSettings _settings = new MotionSettings();

        /// <summary>
        /// MobileSetMotionSettingsReq constructor
        /// Motion detector settings request.
        /// </summary>
        /// <param name="originatorType">Who is sender of this message: Server, Client or Grabber</param>
        /// <param name="originatorIP">Originator IP & Port</param>
        /// <param name="setting">MotionSettings object</param>
        public MobileSetMotionSettingsReq( eOriginatorType originatorType, IPEndPoint originatorIP, Guid grabber, MotionSettings setting )
            : base( NetMessage.ID_MOBILE_SET_MOTION_SETTINGS_REQ, originatorType )
        {            
            _originatorIP = originatorIP;
            _grabber = grabber;
            _settings = setting;
        }

        /// <summary>
        /// MobileSetMotionSettingsReq constructor
        /// </summary>
        /// <param name="msg"></param>
        public MobileSetMotionSettingsReq( byte[] msg )
        {
            DeSerialize( eSerializationVersion.v1, msg );
        }

        protected override int DeSerialize( eSerializationVersion version, byte[] msg )
        {
            int index = base.DeSerialize( version, msg );
            try
            {
                // Needs the 22 fixed bytes plus the settings' minimum length. Here _settings is
                // still the default instance from the field initializer.
                if ( index > 0 && msg.Length - index >= MIN_DATA_LENGTH + _settings.MinSerializedLength )
                {
                    // originator IP & port
                    UInt32 ip = BitConverter.ToUInt32( msg, index ); index += 4;
                    // The port is read unsigned although it is written as Int16, so values above
                    // 32767 survive: 50000 is sent as -15536 and read back as 50000.
                    _originatorIP = new IPEndPoint( new IPAddress( ip ), BitConverter.ToUInt16( msg, index ) ); index += 2;
                    // grabber id
                    byte[] guid = new byte[16];
                    Util.CopyArray( msg, index, guid, 0, 16 ); index += 16;
                    // new Guid(byte[]) takes the layout that ToByteArray writes, so the grabber id
                    // round-trips.
                    _grabber = new Guid( guid );
                    // MotionSettings
                    index = _settings.DeSerialize( version, msg, index );

                    // Validity rests on the settings parser: only a positive offset marks the
                    // message valid, and that offset is returned either way.
                    _isValid = index > 0;
                    return index;
                }
            }
            catch ( Exception e )
            {
                Console.WriteLine( "### " + e.Message );
            }
            return -1;
        }

        public override byte[] Serialize( eSerializationVersion version )
        {
        	byte[] msg = base.Serialize( version );
            // The settings are serialized once, so the same array sizes ret and is copied below.
            byte[] setting = _settings.Serialize(version);
            // The GUID adds 16 bytes, so a 3-byte header and 20 bytes of settings give 3 + 6 + 16
            // + 20 = 45.
            byte[] ret = new byte[msg.Length + 6 + _grabber.ToByteArray().Length + setting.Length];

            int index = 0;            
            // copy message name and originator
            Util.CopyArray( msg, 0, ret, index, msg.Length ); index += msg.Length;
            // copy originator IP & port
            Util.CopyArray( _originatorIP.Address.GetAddressBytes(), 0, ret, index, 4 ); index += 4;
            // The unchecked cast keeps the port's low 16 bits, which the reader takes back as an
            // unsigned value.
            Util.CopyArray( BitConverter.GetBytes( (Int16)_originatorIP.Port ), 0, ret, index, 2 ); index += 2;
            // copy grabber id
            Util.CopyArray( _grabber.ToByteArray(), 0, ret, index, 16 ); index += 16;
            // copy MotionSettings
            Util.CopyArray( setting, 0, ret, index, setting.Length ); index += setting.Length;

            return ret;
        }
        
        public IPEndPoint OriginatorIP { get { return _originatorIP; } }
        public Guid Grabber { get { return _grabber; } }
        public MotionSettings Settings { get { return _settings; } }

        public override string ToString()
        {
            return string.Format( "MobileSetMotionSettingsReq: {0}, settings: {1}", base.ToString(), _settings );
        }

    }
}
