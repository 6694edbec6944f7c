/*
 * Lays a user_inf XML document over the current UserInfo. The base reader runs first, then each
 * field ToXmlNode writes is looked up with its current value as the default. A malformed value
 * that throws stops reading at that field and is logged.
 */
using System;
using System.Xml;

using FenviVo.Generic;

namespace FenviVo.Common {
    /// <summary>
    /// The half of UserInfo that reads back what ToXmlNode writes.
    /// </summary>
    public partial class UserInfo {
        /// <summary>
        /// Reads the user_inf element: login and password through Credentials, then every other
        /// field ToXmlNode writes. A missing element keeps the current value; raises no event.
        /// </summary>
        protected override void FromXmlNode(string xml) {
            // The base reader runs outside this try, so an exception from it is not caught here.
            base.FromXmlNode(xml);

            try {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);

                // The paths below are searched under the document's first node, which is the
                // user_inf element only when nothing such as a declaration or comment comes before
                // it.
                XmlNode root = doc.FirstChild;

                _level = (eLevel)Util.GetXmlNodeData(root, "level", (byte)_level);
                _accessType = (eAccessType)Util.GetXmlNodeData(root, "access_type", (byte)_accessType);
                _serviceType = (eServiceType)Util.GetXmlNodeData(root, "service_type", (byte)_serviceType);

                ulong sessionCount;
                // Util has no ulong reader, so the count is parsed here. Text that is missing,
                // repeated or non-numeric keeps the current count.
                if(ulong.TryParse(Util.GetXmlNodeData(root, "sessions_count").Trim(), out sessionCount)) {
                    _sessionCount = sessionCount;
                }

                string guid = Util.GetXmlNodeData(root, "guid");
                if(guid.Length > 0) {
                    // A malformed guid throws, and every field after it is left unread.
                    _guid = new Guid(guid);
                }

                _imei = Util.GetXmlNodeData(root, "imei", _imei);
                _registrationDate = Util.UnixMillisecondsToDateTime(Util.GetXmlNodeData(root, "reg_date", Util.DateTimeToUnixMilliseconds(_registrationDate))).ToLocalTime();
                _activationDate = Util.UnixMillisecondsToDateTime(Util.GetXmlNodeData(root, "act_date", Util.DateTimeToUnixMilliseconds(_activationDate))).ToLocalTime();
                // The period round-trips through whole milliseconds, both when it is read and when
                // it falls back to the current value.
                _servicePeriod = TimeSpan.FromMilliseconds(Util.GetXmlNodeData(root, "serv_per", (long)_servicePeriod.TotalMilliseconds));
                _accountStatus = (eUserAccountStatus)Util.GetXmlNodeData(root, "account_status", (byte)_accountStatus);
                _firstName = Util.GetXmlNodeData(root, "f_name", _firstName);
                _lastName = Util.GetXmlNodeData(root, "l_name", _lastName);
                _gender = (eGender)Util.GetXmlNodeData(root, "gender", (byte)_gender);
                _email = Util.GetXmlNodeData(root, "email", _email);
                _country = Util.GetXmlNodeData(root, "country", _country);
                _phone = Util.GetXmlNodeData(root, "phone", _phone);
                _online = Util.GetXmlNodeData(root, "online", _online);

                XmlNode settings = Util.GetXmlNode(root, "user_settings");
                if(settings != null) {
                    // Settings are replaced as a whole, and only when the element exists.
                    _settings = new UserSettings(settings.OuterXml);
                }
            } catch(Exception e) {
                Logger.WriteLog(e.Message, Logger.LogLevel.ERROR);
                Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);
            }
        }
    }
}
