/*
 * Carries one of four UI event kinds with an optional untyped payload; ToString appends the
 * payload after a colon only when present.
 */
namespace FenviVo.Events
{
    using System;
    using System.Runtime.CompilerServices;

    public class UIEventArgs : EventArgs
    {
        private object _data = null;
        /// <summary>
        /// Both constructors overwrite this default, so tQuit appears only when passed in.
        /// </summary>
        private eType _type = eType.tQuit;

        public UIEventArgs(eType type, object data)
        {
            this._type = type;
            this._data = data;
        }

        public UIEventArgs(eType type)
        {
            this._type = type;
        }

        public override string ToString()
        {
            return ("UIEvent - " + this._type.ToString() + ((this._data != null) ? (":" + this._data.ToString()) : ""));
        }

        public object Data
        {
            get
            {
                return this._data;
            }
        }

        public eType Type
        {
            get
            {
                return this._type;
            }
        }

        /// <summary>
        /// Values run from 0 to 3 in declaration order, so a zero-initialized eType reads as tQuit.
        /// </summary>
        public enum eType
        {
            tQuit,
            tRegister,
            tAuthenticate,
            tSignOut
        }
    }
}
