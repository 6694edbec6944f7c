/*
 * Pairs an internal event kind with an optional untyped payload, which readers cast themselves;
 * ToString prints the kind and the payload, or the word null when none was given.
 */
namespace FenviVo.Events
{
    using System;
    using System.Runtime.CompilerServices;

    public class InternalEventArgs : EventArgs
    {
        /// <summary>
        /// The runtime type is whatever the raiser passed, so nothing here checks it against the
        /// kind.
        /// </summary>
        private object _data;
        private eType _type;

        public InternalEventArgs(eType type)
        {
            this._data = null;
            this._type = type;
        }

        public InternalEventArgs(eType type, object data)
        {
            this._data = null;
            this._type = type;
            this._data = data;
        }

        public override string ToString()
        {
            // A missing payload prints literally, so tMotionDetected without data gives
            // "InternalEvent - tMotionDetected : null".
            string str = (this._data != null) ? this._data.ToString() : "null";
            return ("InternalEvent - " + this._type.ToString() + " : " + str);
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

        public enum eType
        {
            tOutQueueSizeChanged,
            tClientHandlerRemoved,
            tClientHandlerAdded,
            tGrabberStateChanged,
            tFrameEncoderEvent,
            tMotionDetected
        }
    }
}
