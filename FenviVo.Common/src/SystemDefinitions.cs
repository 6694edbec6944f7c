using System;
using Microsoft.Win32;

using FenviVo.Generic;

namespace FenviVo.Common {
    // system wide define constants and common functions
    public class SystemDefinitions {
        // makes readable string from eGrabberState enum
        public static string GrabberStateToString(eGrabberState state) {
            // Any state not listed here yields an empty string rather than an exception, so enum
            // values added later show as blank text.
            switch (state) {
                case eGrabberState.stopping:
                    return "Stopping";
                case eGrabberState.idle:
                    return "Idle";
                case eGrabberState.preprocess:
                    return "Preprocessing";
                case eGrabberState.starting:
                    return "Starting";
                case eGrabberState.running:
                    return "Running";
                case eGrabberState.paused:
                    return "Paused";
                case eGrabberState.pausing:
                    return "Pausing";
                case eGrabberState.error:
                    return "Error";
            }
            return "";
        }

        // makes readable string from eOriginatorType enum
        public static string OriginatorTypeToString(FenviVo.Common.eOriginatorType type) {
            // Values not listed, including any added to the enum later, map to "Undefined".
            switch (type) {
                case eOriginatorType.broadcaster:
                    return "Broadcaster";
                case eOriginatorType.mobile:
                    return "Mobile";
                case eOriginatorType.remote_access_agent:
                    return "Remote Access";
                case eOriginatorType.system_administrator:
                    return "System Administrator";
                case eOriginatorType.presence_server:
                    return "Presence Server";
                case eOriginatorType.web:
                    return "Web";
                default:
                    return "Undefined";
            }
        }

        // register file association for FenviVo media files
        public static void CreateMediaFileAssociation() {
            // Writes under HKEY_CLASSES_ROOT, which usually needs administrative rights. Every
            // registry failure is swallowed, so the caller carries on with no association and no
            // error.
            try {
                // create
                RegistryKey rk = Registry.ClassesRoot.CreateSubKey("." + FENVIVO_MEDIA_FILE_EXT);
                if(rk == null) {
                    rk = Registry.ClassesRoot.CreateSubKey("." + FENVIVO_MEDIA_FILE_EXT);
                }
                // The extension key's default value names the ProgID. Cutting the key at ".exe"
                // and adding ".exe" back gives "FenviVoViewer.exe". The key must contain
                // ".exe", or IndexOf returns -1 and Substring throws.
                rk.SetValue("", REG_KEY_FENVIVO_VIEWER.Substring(0, REG_KEY_FENVIVO_VIEWER.IndexOf(".exe")) + ".exe");

                // register file association
                rk = Registry.ClassesRoot.CreateSubKey(REG_KEY_FENVIVO_VIEWER);
                if(rk == null) {
                    rk = Registry.ClassesRoot.CreateSubKey(REG_KEY_FENVIVO_VIEWER);
                }
                // Both the executable path and %1 are quoted so paths with spaces survive. The
                // shell puts the opened file in place of %1, for example
                // "<WorkingDir>\bin\FenviVoViewer.exe" "D:\clips\a.lsm".
                rk.SetValue("", "\"" + Util.WorkingDir + "\\bin\\"
                    + REG_KEY_FENVIVO_VIEWER.Substring(0, REG_KEY_FENVIVO_VIEWER.IndexOf(".exe"))
                    + ".exe\" \"%1\"");
            } catch(Exception e) {
            }
        }

        #region Constants

        public const string FENVIVO_MEDIA_FILE_EXT = "lsm";
        public const string FENVIVO_ARCHIVE_DEVICE_NAME = "archive";
        public const int FENVIVO_ARCHIVE_DEVICE_ID = -1;
        public const string DEFAULT_AUDIO_DEVICE_NAME = "Default";

        /// <summary>
        /// Both the ProgID and the executable name are cut from this key at ".exe", so it must keep
        /// that text.
        /// </summary>
        private const string REG_KEY_FENVIVO_VIEWER = "FenviVoViewer.exe\\shell\\open\\command";

        #endregion
    }
}
