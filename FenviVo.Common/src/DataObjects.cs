/*
 * Shared vocabulary for the program's messages: a binary serialization contract, a table of XML
 * element and attribute names, enums for modes, states and result codes, and Yield, which holds a
 * service plan's limits and fee. Yield round-trips through XML. The string constructor parses a
 * document and reads each value under the names from Xml. ToXmlNode writes the same names back
 * under a "yield" element tagged with a service type. A parse failure anywhere resets Yield to its
 * defaults and logs the exception, so a Yield never holds a partly parsed mix.
 */
using System;
using FenviVo.Generic;
using System.Xml;

namespace FenviVo.Common
{
    /// <summary>
    /// Contract for types with a binary form. Serialize and DeSerialize both take an
    /// eSerializationVersion, so writer and reader can pick the same layout.
    /// </summary>
    public interface IBinSerializable
    {
        /// <summary>
        /// Lower bound on the byte length of a serialized instance.
        /// </summary>
        int MinSerializedLength { get; }

        byte[] Serialize( eSerializationVersion version );

        /// <summary>
        /// Reads an instance from arr beginning at offset; the meaning of the returned int is set
        /// by each implementer.
        /// </summary>
        int DeSerialize( eSerializationVersion version, byte[] arr, int offset );
    }

    /// <summary>
    /// Holds only static and const members; the public constructor is never needed to reach them.
    /// </summary>
    public class Xml
    {
        public Xml() { }

        /// <summary>
        /// Wraps val in a CDATA section so an XML parser reads its characters as text rather than
        /// markup. A null val gives an empty section, because string concatenation treats null as
        /// empty.
        /// </summary>
        public static string ToCDATA(string val)
        {
            return "<![CDATA[" + val + "]]>";
        }

        /// <summary>
        /// These values are the literal names that appear in the XML, and peers match on them, so a
        /// value must not change even where it differs from the constant's name. Being const, each
        /// value is compiled into every assembly that uses it, so a changed value only reaches
        /// other assemblies once they are rebuilt. Some names also serve as attribute names, as
        /// NODE_SERVICE_TYPE does in Yield.ToXmlNode.
        /// </summary>
        public const string NODE_DATA = "data";
        public const string NODE_TIMESTAMP = "ts";
        public const string NODE_LOGIN = "login";
        public const string NODE_LEVEL = "level";
        public const string NODE_IP = "ip";
        public const string NODE_ADDRESS = "addr";
        public const string NODE_PORT = "port";
        public const string NODE_PRESENCE_PORT = "presence_port";
        public const string NODE_DEDICATED_PORT = "dedicated_port";
        public const string NODE_DB_CONN_STRING = "db_conn_string";
        public const string NODE_GRABBER = "grab";
        public const string NODE_MODE = "mode";
        public const string NODE_AUTHENTICATION_RESULT = "auth_res";
        public const string NODE_ACCESS_TYPE = "access_type";
        public const string NODE_SERVICE_TYPE = "service_type";
        public const string NODE_USER_ACCOUNT_STATUS = "account_status";
        public const string NODE_DESCRIPTION = "descr";
        public const string NODE_USER_INFO = "user_inf";
        public const string NODE_PASSWORD = "psw";
        public const string NODE_GUID = "guid";
        public const string NODE_REGISTRATION_DATE = "reg_date";
        public const string NODE_ACTIVATION_DATE = "act_date";
        public const string NODE_SERVICE_PERIOD = "serv_per";
        public const string NODE_FIRST_NAME = "f_name";
        public const string NODE_LAST_NAME = "l_name";
        public const string NODE_EMAIL = "email";
        public const string NODE_GENDER = "gender";
        public const string NODE_PHONE = "phone";
        public const string NODE_COUNTRY = "country";
        public const string NODE_USER_LIST = "user_lst";
        public const string NODE_GRABBER_STATUS_LIST = "grab_stat_lst";
        public const string NODE_GRABBER_STATUS = "grab_stat";
        public const string NODE_HOST = "host";
        public const string NODE_ALIAS = "alias";
        public const string NODE_ENC_PROFILE = "enc_prof";
        public const string NODE_PUB_POINT = "pub_pt";
        public const string NODE_ON = "on";
        public const string NODE_OFF = "off";
        public const string NODE_ALWAYS_ON = "always_on";
        public const string NODE_STATE = "state";
        public const string NODE_CLIENT_LIST = "client_lst";
        public const string NODE_CLIENT = "client";
        public const string NODE_CLIENT_TYPE = "client_type";
        public const string NODE_TYPE = "type";
        public const string NODE_LAST_SEEN = "last_seen";
        public const string NODE_TAG = "tag";
        public const string NODE_RECEIVER = "rcvr";
        public const string NODE_SENDER = "sndr";
        public const string NODE_AUTHENTICATED = "auth";
        public const string NODE_CONNECTED_AT = "connected_at";
        public const string NODE_VERSION = "version";
        public const string NODE_YIELD = "yield";
        public const string NODE_SIMULTANEOUS_BROADCAST = "simult_broad";
        public const string NODE_SIMULTANEOUS_WATCH = "simult_watch";
        public const string NODE_MAX_BITRATE = "max_bitrate";
        /// <summary>
        /// Yield reads and writes its fee under this name, not under NODE_FEE.
        /// </summary>
        public const string NODE_CHARGE = "charge";
        public const string NODE_BONUS = "bonus";
        public const string NODE_SERVICE_LIST = "service_list";
        public const string NODE_SYSADMIN = "sysadmin";
        public const string NODE_PRESENCE_SERVER = "presence_server";
        public const string NODE_REPORTER = "reporter";
        public const string NODE_CLIENT_HANDLER_POOL_SIZE = "client_handler_pool_size";
        /// <summary>
        /// The three removal-timeout constants map to names ending in "inactivity_timeout", not
        /// "removal_timeout".
        /// </summary>
        public const string NODE_ADMIN_CLIENT_REMOVAL_TIMEOUT = "admin_client_inactivity_timeout";
        public const string NODE_GRABBER_CLIENT_REMOVAL_TIMEOUT = "grabber_client_inactivity_timeout";
        public const string NODE_WEB_CLIENT_REMOVAL_TIMEOUT = "web_client_inactivity_timeout";
        public const string NODE_NOTIFICATION = "notification";
        public const string NODE_DESTINATION = "destination";
        public const string NODE_MAIL_RECIPIENTS = "mail_recipients";
        public const string NODE_SMTP = "smtp";
        public const string NODE_SMTP_HOST = "smtp_host";
        public const string NODE_SMS_GATEWAY = "sms_gateway";
        public const string NODE_IP_UPDATE = "ip_update";
        public const string NODE_URL = "url";
        public const string NODE_INTERVAL = "interval";
        public const string NODE_ACTIVATION_TYPE = "activ_type";
        public const string NODE_MIN_GRABBER_VERSION = "min_grabber_version";
        public const string NODE_MIN_REMOTE_ACCESS_VERSION = "min_remote_access_version";
        public const string NODE_MAJOR = "major";
        public const string NODE_MINOR = "minor";
        public const string NODE_BITRATE = "bitrate";
        public const string NODE_SESSION = "session";
        public const string NODE_ACTIVATION = "activation";
        public const string NODE_LOGOUT = "logout";
        public const string NODE_ID = "id";
        public const string NODE_DATETIME = "datetime";
        public const string NODE_STATISTICS = "statistics";
        public const string NODE_DIAGNOSTICS = "diagnostics";
        public const string NODE_SESSIONS_COUNT = "sessions_count";
        public const string NODE_UPLOAD = "upload";
        public const string NODE_DOWNLOAD = "download";
        public const string NODE_SIZE = "size";
        public const string NODE_ACTIVE = "active";
        public const string NODE_TOTAL = "total";
        public const string NODE_INDEX = "index";
        public const string NODE_RESTART = "restart";
        public const string NODE_CAPTURE = "capture";
        public const string NODE_USER = "user";
        public const string NODE_REMOTE_ACCESS = "rem_access";
        public const string NODE_LOCAL_STATION_PARAMETERS = "local_station_params";
        public const string NODE_COUNT = "count";
        public const string NODE_OWNER = "owner";
        public const string NODE_GUEST_LIST = "guest_lst";
        public const string NODE_SERVER_NOTIFICATION = "server_notification";
        public const string NODE_CHANNEL = "channel";
        public const string NODE_TO = "to";
        public const string NODE_FROM = "from";
        public const string NODE_SUBJECT = "subject";
        public const string NODE_BODY = "body";
        public const string NODE_INVOICE = "invoice";
        public const string NODE_FEE = "fee";
        public const string NODE_FREE_SERVICE_DAYS = "free_service_days";
        public const string NODE_ALLOWED = "allowed";
        public const string NODE_REASON = "reason";
        public const string NODE_CREDENTIALS = "credentials";
        public const string NODE_LAST_UPDATE = "last_update";
        public const string NODE_ONLINE = "online";
        public const string NODE_SYSTEM_INFO = "system_info";
        public const string NODE_IN_QUEUE_SIZE = "in_queue_size";
        public const string NODE_IN_QUEUE_PROC_RATE = "in_queue_proc_rate";
        public const string NODE_OUT_QUEUE_SIZE = "out_queue_size";
        public const string NODE_OUT_QUEUE_PROC_RATE = "out_queue_proc_rate";
        public const string NODE_TOTAL_CLIENT_HANDLER_COUNT = "total_client_handler_count";
        public const string NODE_ACTIVE_CLIENT_HANDLER_COUNT = "active_client_handler_count";
        public const string NODE_UPLOAD_RATE = "upload_rate";
        public const string NODE_DOWNLOAD_RATE = "download_rate";
        public const string NODE_USER_COUNT = "user_count";
        public const string NODE_CLIENT_COUNT = "client_count";
        public const string NODE_START_TIME = "start_time";
        public const string NODE_MAX_DEDICATED_CONNECTIONS = "max_dedicated_connections";
        public const string NODE_PUBLIC = "public";
        public const string NODE_GRABBER_MODE = "grab_mode";
        public const string NODE_USER_AGENT = "ua";
        public const string NODE_FRAME_STREAM_QUALITY = "frame_stream_quality";
        public const string NODE_FRAME_RATE = "frame_rate";
        public const string NODE_IMAGE_PERCENTAGE = "image_percentage";
        public const string NODE_MIN_MOBILE_CLIENT_VERSION = "min_mobile_client_version";
        public const string NODE_MAX_FRAMERATE = "max_framerate";
        public const string NODE_MAX_SMOOTHNESS = "max_smoothness";
        public const string NODE_MEDIA_TRANSPORT = "media_transport";
        public const string NODE_PREVIEW = "preview";
        public const string NODE_CLIENT_SETTINGS_URL = "client_settings_url";
        public const string NODE_IP_SETTINGS_URL = "ip_settings_url";
        public const string NODE_XMPP_GATEWAY = "xmpp_gateway";
        public const string NODE_CHECK_FOR_UPDATE = "check_for_update";
        public const string NODE_TCP_SERVER_THREADS_COUNT = "tcp_server_threads_count";
        public const string NODE_IMEI = "imei";
        public const string NODE_VIEWER = "viewer";
        public const string NODE_DEFAULT_DIR = "default_dir";
        public const string NODE_ALLOW_PUBLICITY_MODIFICATION = "allow_publicity_modification";
        public const string NODE_ALLOW_CAPTURE_ACTIVATION = "allow_capture_activation";
        public const string NODE_STREAM_QUALITY_ADJUSTMENT = "allow_quality_adjustment";
        /// <summary>
        /// The string value, not the constant name, is what goes on the wire.
        /// </summary>
        public const string NODE_ALLOW_AUDIO_ACTIVATION = "allow_audio_activationt";
        public const string NODE_LOGGER_URL = "logger_url";
        public const string NODE_AUTHORISER_URL = "authoriser_url";
        public const string NODE_EXTERNAL_ADDRESS = "external_address";
        public const string NODE_ONLINE_USERS_COUNT = "online_users_count";
        public const string NODE_CAMS_COUNT = "cams_count";
        public const string NODE_ONLINE_CAMS_COUNT = "online_cams_count";
        public const string NODE_PUBLIC_CAMS_COUNT = "public_cams_count";
        public const string NODE_CAPTURING_CAMS_COUNT = "capturing_cams_count";
        public const string NODE_CLIENTS_COUNT = "clients_count";
        public const string NODE_CHALLENGE = "challenge";
        public const string NODE_RESPONSE = "response";
        public const string NODE_ERROR = "error";
        public const string NODE_AUDIO_ON = "audio_on";
        public const string NODE_AUDIO_DEVICE = "audio_device";
        public const string NODE_GATEWAY = "gateway";
        public const string NODE_SHOW_FOREIGN_CAMS = "show_foreign_cams";
        public const string NODE_USER_SETTINGS = "user_settings";
        public const string NODE_ALLOW_SYSTEM_NOTIFICATIONS = "allow_system_notifications";
        public const string NODE_ALLOW_MOTION_DETECTION_ACTIVATION = "allow_motion_detection_activation";
        public const string NODE_NOTIFY_ON_MOTION = "notify_on_motion";
        public const string NODE_MOTION_DETECTION_SENSITIVITY = "motion_detection_sensitivity";
        public const string NODE_MIN_MOTION_ALERT_INTERVAL = "min_motion_alert_interval";
        public const string NODE_ACTIVATE_CAPTURE_ON_MOTION_DETECT = "act_capture_on_motion_detection";
        public const string NODE_CAPTURE_LENGTH = "capture_length";
        public const string NODE_MOTION_SETTINGS = "motion_settings";
        public const string NODE_RECIPIENTS = "recipients";
        public const string NODE_RECIPIENT = "recipient";
        public const string NODE_ALERT = "alert";
        public const string NODE_MESSAGE = "msg";
        public const string NODE_ICON = "icon";
        public const string NODE_COMMAND = "cmd";
        public const string NODE_DURATION = "duration";
        public const string NODE_PERMISSION_REQUEST = "permission-request";
        public const string NODE_PERMISSION_RESPONSE = "permission-response";
        public const string NODE_AUTHORISER = "authoriser";
        public const string NODE_CAM = "cam";
        public const string NODE_ACTION = "action";
        public const string NODE_PARAM = "param";
        /// <summary>
        /// Distinct from NODE_DESCRIPTION, whose value is "descr"; the two names do not match each
        /// other's elements.
        /// </summary>
        public const string NODE_DESCRIPTION2 = "description";
        public const string NODE_SUCCESS = "success";
    }

    /// <summary>
    /// With no explicit values, members are numbered from 0 in declaration order, so inserting or
    /// reordering members shifts the number of every later member.
    /// </summary>
    public enum eMode
    {
        on,
        off,
        public_access,
        playback,
        media,
        command
    }

    /// <summary>
    /// Passed to IBinSerializable.Serialize and DeSerialize to choose the binary layout; v1 is 0
    /// and v2 is 1.
    /// </summary>
    public enum eSerializationVersion
    {
        v1,
        v2
    }

    public enum eGrabberMode
    {
        web,
        mobile,
        file,
        none
    }

    /// <summary>
    /// rOk is 0, so a zero value of this type means success.
    /// </summary>
    public enum eAuthenticationResult
    {
        rOk,
        rInvalidLogin,
        rInvalidPassword,
        rInvalidStationIdentifier,
        rAccessDenied
    }

    public enum eVersionUpdateStatus
    {
        vLatestInstalled,
        vNewerAvailable,
        vNewerRequired
    }

    public enum eOriginatorType
    {
        undefined,
        broadcaster,
        mobile,
        system_administrator,
        presence_server,
        web,
        remote_access_agent,
        media_server,
        media_viewer,
        monitor,
        notifier
    }

    public enum eConnectionStage
    {
        endpoint_retrieval,
        connection,
        authentication,
        broadcast_list_update
    }

    public enum ePlayerCommand
    {
        play,
        stop,
        pause,
        set_position,
        end
    }

    public enum eTransport
    {
        tcp,
        udp,
        wap,
        http,
        gsm
    }

    public enum eFrameFormat
    {
        jpeg,
        png,
        bmp,
        g711,
        pcm,
        unknown
    }

    public enum eActivationType
    {
        local,
        remote
    }

    /// <summary>
    /// sUnknown is the last member, 5, and is not the default value; a zeroed field reads as
    /// sNotRegistered.
    /// </summary>
    public enum eUserAccountStatus
    {
        sNotRegistered,
        sValid,
        sAboutToExpire,
        sExpired,
        sDisabled,
        sUnknown
    }

    public enum eGrabberState
    {
        preprocess,
        paused,
        pausing,
        running,
        starting,
        idle,
        stopping,
        error,
        recording,
        aborted
    }

    public enum eErrorType
    {
        eCommon,
        eAuthenticationRequired
    }

    /// <summary>
    /// The reports a diagnostics listener registers for (RegisterDiagnosticsListenerReq), one per
    /// server report message. Travels as its byte value: append new members at the end.
    /// </summary>
    public enum eDiagnosticsType : byte
    {
        upload_download_rate,
        in_queue_size,
        out_queue_size,
        client_handler_count,
        client_list,
        user_list
    }

    /// <summary>
    /// Limits and fee of a service plan. The same defaults (1, 1, 56, 10, 30, 1.99) appear three
    /// times: in the field initializers, in CreateDefaultYield and in the fallback arguments of
    /// FromXmlNode, so a changed default has to be made in all three places.
    /// </summary>
    public class Yield
    {
        private int _simultaneousBroadcast = 1;
        private int _simultaneousWatch = 1;
        private int _maximumBitrate = 56;
        private int _maximumFramerate = 10;
        private int _maximumSmoothness = 30;
        private float _fee = 1.99f;
        /// <summary>
        /// Starts empty and is set only by FromXmlNode; none of the constructors or
        /// CreateDefaultYield assigns it.
        /// </summary>
        private string _bonus = "";

        /// <summary>
        /// Stores the values as given, with no range check, and leaves Bonus empty.
        /// </summary>
        public Yield(int simultaneousBroadcast, int simultaneousWatch, int maximumBitrate,
            int maximumFramerate, int maximumSmoothness, float fee)
        {
            _simultaneousBroadcast = simultaneousBroadcast;
            _simultaneousWatch = simultaneousWatch;
            _maximumBitrate = maximumBitrate;
            _maximumFramerate = maximumFramerate;
            _maximumSmoothness = maximumSmoothness;
            _fee = fee;
        }

        /// <summary>
        /// Never throws for bad XML. A malformed or unreadable string gives a default Yield, and
        /// the exception is logged.
        /// </summary>
        public Yield(string xml)
        {
            FromXmlNode(xml);
        }

        /// <summary>
        /// Resets only the numeric limits and the fee. Bonus is left as it is, which after a failed
        /// parse is still empty, because its assignment is the last step in FromXmlNode.
        /// </summary>
        private void CreateDefaultYield()
        {
            _simultaneousBroadcast = 1;
            _simultaneousWatch = 1;
            _maximumBitrate = 56;
            _maximumFramerate = 10;
            _maximumSmoothness = 30;
            _fee = 1.99f;
        }

        public Yield()
        {
            CreateDefaultYield();
        }

        /// <summary>
        /// Every lookup starts at doc.FirstChild, the first top-level node. That node is the
        /// element holding the values only when the string has no XML declaration or comment in
        /// front of it.
        /// </summary>
        private void FromXmlNode(string xml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                // The third argument of each call equals the matching default in
                // CreateDefaultYield.
                _simultaneousBroadcast = Util.GetXmlNodeData(doc.FirstChild, Xml.NODE_SIMULTANEOUS_BROADCAST, 1);
                _simultaneousWatch = Util.GetXmlNodeData(doc.FirstChild, Xml.NODE_SIMULTANEOUS_WATCH, 1);
                _maximumBitrate = Util.GetXmlNodeData(doc.FirstChild, Xml.NODE_MAX_BITRATE, 56);
                _maximumFramerate = Util.GetXmlNodeData(doc.FirstChild, Xml.NODE_MAX_FRAMERATE, 10);
                _maximumSmoothness = Util.GetXmlNodeData(doc.FirstChild, Xml.NODE_MAX_SMOOTHNESS, 30);
                // The literal 1.99 is a double, so this uses the double overload and then narrows
                // to float. The fee is read from "charge", the same name ToXmlNode writes.
                _fee = (float)Util.GetXmlNodeData(doc.FirstChild, Xml.NODE_CHARGE, 1.99);
                // Called without a fallback argument. If this call throws, _bonus keeps its empty
                // initial value.
                _bonus = Util.GetXmlNodeData(doc.FirstChild, Xml.NODE_BONUS);
            }
            catch (Exception ex)
            {
                // Numbers already read before the exception are overwritten here, so the object
                // ends up fully at its defaults rather than with some values parsed.
                CreateDefaultYield();
                Logger.WriteLog(ex.Message);
                Logger.WriteLog(ex.StackTrace);
            }
        }

        /// <summary>
        /// Appends a yield element to parent and returns true once every child is written, or false
        /// after logging an exception. The element goes into parent before its children, so a
        /// failure partway leaves a partly filled element in parent. For a default Yield the output
        /// is a yield element with a service_type attribute, then simult_broad 1, simult_watch 1,
        /// max_bitrate 56, max_framerate 10, max_smoothness 30, charge 1.99 and an empty bonus.
        /// </summary>
        public bool ToXmlNode(XmlDocument doc, XmlNode parent, UserInfo.eServiceType serviceType)
        {
            bool result = false;
            try
            {
                XmlElement body = doc.CreateElement(Xml.NODE_YIELD);
                // The service type is written as its integer value, as an attribute and not a
                // child element. FromXmlNode does not read it back.
                body.SetAttribute(Xml.NODE_SERVICE_TYPE, ((int)serviceType).ToString());
                parent.AppendChild(body);

                // One variable is reused for each child in turn; every element is appended before
                // the variable is reassigned.
                XmlNode node = null;
                node = doc.CreateElement(Xml.NODE_SIMULTANEOUS_BROADCAST);
                node.InnerText = _simultaneousBroadcast.ToString();
                body.AppendChild(node);

                node = doc.CreateElement(Xml.NODE_SIMULTANEOUS_WATCH);
                node.InnerText = _simultaneousWatch.ToString();
                body.AppendChild(node);

                node = doc.CreateElement(Xml.NODE_MAX_BITRATE);
                node.InnerText = _maximumBitrate.ToString();
                body.AppendChild(node);

                node = doc.CreateElement(Xml.NODE_MAX_FRAMERATE);
                node.InnerText = _maximumFramerate.ToString();
                body.AppendChild(node);

                node = doc.CreateElement(Xml.NODE_MAX_SMOOTHNESS);
                node.InnerText = _maximumSmoothness.ToString();
                body.AppendChild(node);

                node = doc.CreateElement(Xml.NODE_CHARGE);
                // float.ToString() uses the current culture, so the decimal separator in the
                // output depends on the machine's culture settings.
                node.InnerText = _fee.ToString();
                body.AppendChild(node);

                node = doc.CreateElement(Xml.NODE_BONUS);
                node.InnerText = _bonus;
                body.AppendChild(node);
                result = true;
            }
            catch (Exception ex)
            {
                Logger.WriteLog(ex.Message);
                Logger.WriteLog(ex.StackTrace);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// None of the properties has a setter, so a Yield's values cannot change after
        /// construction.
        /// </summary>
        public int SimultaneousBroadcast
        {
            get { return _simultaneousBroadcast; }
        }

        public int SimultaneousWatch
        {
            get { return _simultaneousWatch; }
        }

        public int MaximumBitrate
        {
            get { return _maximumBitrate; }
        }

        public int MaximumFramerate
        {
            get { return _maximumFramerate; }
        }

        public int MaximumSmoothness
        {
            get { return _maximumSmoothness; }
        }

        public float Fee
        {
            get { return _fee; }
        }

        /// <summary>
        /// Empty unless the Yield was built from XML that holds a bonus element.
        /// </summary>
        public string Bonus
        {
            get { return _bonus; }
        }
    }
}
