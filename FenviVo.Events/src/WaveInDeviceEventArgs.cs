/*
 * Wraps a byte buffer as event arguments, keeping the caller's array itself, so later writes to
 * that buffer show through Data.
 */
namespace FenviVo.Events
{
    using System;
    using System.Runtime.CompilerServices;

    public class WaveInDeviceEventArgs : EventArgs
    {
        private byte[] _data = null;

        public WaveInDeviceEventArgs(byte[] data)
        {
            // A null buffer leaves Data null, and ToString then reports 0 bytes.
            if (data != null)
            {
                this._data = data;
            }
        }

        public override string ToString()
        {
            return ("WaveInDeviceEvent - " + ((this._data != null) ? this._data.Length.ToString() : "0") + " bytes");
        }

        public byte[] Data
        {
            get
            {
                return this._data;
            }
        }
    }
}
