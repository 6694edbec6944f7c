/*
 * Carries a UI callback kind and an optional untyped payload. The one-argument constructor leaves
 * Data null, and ToString appends the payload after a comma only when one exists.
 */
namespace FenviVo.Events
{
    using System;
    using System.Runtime.CompilerServices;

    public class UICallbackEventArgs : EventArgs
    {
        private object _data = null;
        /// <summary>
        /// Both constructors overwrite this default, so a constructed instance shows it only when
        /// it is passed explicitly.
        /// </summary>
        private eType _type = eType.tControlStateChanged;

        public UICallbackEventArgs(eType type, object data)
        {
            this._type = type;
            this._data = data;
        }

        public UICallbackEventArgs(eType type)
        {
            this._type = type;
        }

        public override string ToString()
        {
            // tSetStatusMessage with payload "Ready" gives "UICallbackEvent - tSetStatusMessage,
            // Ready"; without a payload the comma part is dropped.
            return ("UICallbackEvent - " + this._type.ToString() + ((this._data != null) ? (", " + this._data.ToString()) : ""));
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
        /// Member names appear verbatim in ToString output, so renaming one changes the printed
        /// text; values are implicit from zero in declaration order, so inserting a member shifts
        /// every later value.
        /// </summary>
        public enum eType
        {
            tControlStateChanged,
            tSetStatusMessage,
            tShowPopupNotifier,
            tHidePopupNotifier,
            tCollectUserInfo,
            tCollectCredentials,
            tSchedulerStateChanged,
            tUserAccountStatusChanged,
            tGrabberModeChanged,
            tExternalIPUpdated,
            tPresenceServerSettings,
            tGrabberStatus,
            tUserList,
            tClientList,
            tUserStatistics,
            tUploadRateChanged,
            tDownloadRateChanged,
            tClientListCleared,
            tClientAdded,
            tClientRemoved,
            tClientPropertyChanged,
            tUserListCleared,
            tUserAdded,
            tUserRemoved,
            tUserPropertyChanged,
            tInQueueSizeChanged,
            tOutQueueSizeChanged,
            tClientHandlerCountChanged,
            tUserCountChanged,
            tUserInfoRetrieved,
            tRenderFrame,
            tEnableControls
        }
    }
}
