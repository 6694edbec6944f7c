/*
 * Holds a block of network bytes with the remote endpoint tied to them. Data is a new array of the
 * caller's length, filled by Util.CopyArray, so it is never the caller's array object.
 */
namespace FenviVo.Events
{
    using FenviVo.Generic;
    using System;
    using System.Net;
    using System.Runtime.CompilerServices;

    public class NetEventArgs : EventArgs
    {
        private byte[] _data = null;
        private IPEndPoint _remoteEP = null;

        public NetEventArgs(byte[] data, IPEndPoint remoteEP)
        {
            // The data argument must not be null, or reading its Length throws before anything is
            // stored.
            this._data = new byte[data.Length];
            Util.CopyArray(data, 0, this._data, 0, this._data.Length);
            this._remoteEP = remoteEP;
        }

        public override string ToString()
        {
            // A null endpoint prints as undefined, and the byte count is the stored array's
            // length.
            return ("<NetEvent> data: " + ((this._data != null) ? this._data.Length.ToString() : "0") + " bytes, remote IP: " + ((this._remoteEP != null) ? this._remoteEP.ToString() : "undefined"));
        }

        public byte[] Data
        {
            get
            {
                return this._data;
            }
        }

        public IPEndPoint RemoteEndPoint
        {
            get
            {
                return this._remoteEP;
            }
        }
    }
}
