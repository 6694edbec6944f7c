/*
 * Holds counters and rates that describe a running server: queue sizes and processing rates,
 * client handler counts, transfer rates, user, client and camera counts, and a table of client
 * counts per originator type. Values are set through properties and travel as a system_info XML
 * element. ToXmlNode appends one child per value to a caller's parent node, and the string
 * constructor reads such an element back through FromXmlNode. Times travel as Unix milliseconds,
 * and the version travels only as major and minor. Build and parse errors are logged rather than
 * thrown, so a failed load leaves a partly filled object.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Xml;

using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Common {
    // holds LS system runtime info 
    public class SystemInfo {
        #region Protected attributes

        /// <summary>
        /// Every counter starts at zero. A value that is never set, or that is missing from the XML
        /// given to the string constructor, reads as 0.
        /// </summary>
        protected int _inQueueSize = 0;
        protected int _inQueueProcRate = 0;
        protected int _outQueueSize = 0;
        protected int _outQueueProcRate = 0;
        protected int _totalClientHandlerCount = 0;
        protected int _activeClientHandlerCount = 0;
        protected int _uploadRate = 0;
        protected int _downloadRate = 0;
        protected int _userCount = 0;
        protected int _clientCount = 0;
        protected int _tcpServerThreads = 0;
        /// <summary>
        /// _timestamp has no property. It holds the construction time until FromXmlNode replaces it
        /// from the ts element, and ToXmlNode writes it as ts.
        /// </summary>
        protected DateTime _timestamp = DateTime.Now;
        protected DateTime _startTime = DateTime.Now;
        /// <summary>
        /// GetExecutingAssembly returns the assembly that holds this class, so the default carries
        /// that assembly's full four-part version until a setter or XML loading replaces it.
        /// </summary>
        protected Version _version = Assembly.GetExecutingAssembly().GetName().Version;
        protected int _onlineUsersCount = 0;
        /// <summary>
        /// The keys are eOriginatorType values and the values are boxed ints. SortedList keeps the
        /// keys ordered by the enum's underlying value, so ToXmlNode emits the types in that order.
        /// </summary>
        protected SortedList _clientsCount = new SortedList();
        protected int _totalCamsCount = 0;
        protected int _onlineCamsCount = 0;
        protected int _publicCamsCount = 0;
        protected int _capturingCamsCount = 0;
        /// <summary>
        /// _mediaServersCount is reachable only through MediaServersCount. Neither ToXmlNode nor
        /// FromXmlNode reads or writes it.
        /// </summary>
        protected int _mediaServersCount = 0;

        #endregion

        /// <summary>
        /// SystemInfo does not override Equals, so Equals(info) compares references and a new
        /// instance always copies. A null info throws NullReferenceException at the first read. The
        /// timestamp, online user count, camera counts, media server count and per-type client
        /// table are not copied and keep their defaults.
        /// </summary>
        public SystemInfo(SystemInfo info) {
            if(!Equals(info)) {
                _inQueueSize = info.InQueueSize;
                _inQueueProcRate = info.InQueueProcRate;
                _outQueueSize = info.OutQueueSize;
                _outQueueProcRate = info.OutQueueProcRate;
                _totalClientHandlerCount = info.TotalClientHandlerCount;
                _activeClientHandlerCount = info.ActiveClientHandlerCount;
                _uploadRate = info.UploadRate;
                _downloadRate = info.DownloadRate;
                _userCount = info.UserCount;
                _clientCount = info.ClientCount;
                _tcpServerThreads = info.TcpServerThreads;
                _startTime = info.StartTime;
                _version = info.Version;
            }
        }
        public SystemInfo() {
        }
        /// <summary>
        /// Replaces only the assembly version default. Every other field keeps its initializer
        /// value.
        /// </summary>
        public SystemInfo(Version version) {
            _version = version;
        }
        /// <summary>
        /// Starts from the field defaults and overwrites each value present in xml. If parsing
        /// fails, the error is logged, fields read before the failure keep their new values and the
        /// rest keep their defaults.
        /// </summary>
        public SystemInfo(string xml) {
            FromXmlNode(xml);
        }

        /// <summary>
        /// Returns the fixed text SystemInfo and includes no field values.
        /// </summary>
        public override string ToString() {
            return string.Format("SystemInfo");
        }
        /// <summary>
        /// Builds a system_info element under parent with one child per serialized value and
        /// returns true. Any exception is logged and false is returned.
        /// </summary>
        public bool ToXmlNode(XmlDocument doc, XmlNode parent) {
            try {
                // parent
                XmlNode rootNode = doc.CreateElement("system_info");
                // The root is attached before its children are built, so a failure part way
                // through leaves a partial system_info element inside parent.
                parent.AppendChild(rootNode);

                // in_queuse_size node
                XmlNode datanode = null;

                datanode = doc.CreateElement("in_queue_size");
                datanode.InnerText = _inQueueSize.ToString();
                rootNode.AppendChild(datanode);

                // in_queuse_processing_rate node
                datanode = doc.CreateElement("in_queue_proc_rate");
                datanode.InnerText = _inQueueProcRate.ToString();
                rootNode.AppendChild(datanode);

                // out_queuse_size node
                datanode = doc.CreateElement("out_queue_size");
                datanode.InnerText = _outQueueSize.ToString();
                rootNode.AppendChild(datanode);

                // out_queuse_processing_rate node
                datanode = doc.CreateElement("out_queue_proc_rate");
                datanode.InnerText = _outQueueProcRate.ToString();
                rootNode.AppendChild(datanode);

                // total_client_handler_count node
                datanode = doc.CreateElement("total_client_handler_count");
                datanode.InnerText = _totalClientHandlerCount.ToString();
                rootNode.AppendChild(datanode);

                // active_client_handler_count node
                datanode = doc.CreateElement("active_client_handler_count");
                datanode.InnerText = _activeClientHandlerCount.ToString();
                rootNode.AppendChild(datanode);

                // upload_rate node
                datanode = doc.CreateElement("upload_rate");
                datanode.InnerText = _uploadRate.ToString();
                rootNode.AppendChild(datanode);

                // download_rate node
                datanode = doc.CreateElement("download_rate");
                datanode.InnerText = _downloadRate.ToString();
                rootNode.AppendChild(datanode);

                // user_count node
                datanode = doc.CreateElement("user_count");
                datanode.InnerText = _userCount.ToString();
                rootNode.AppendChild(datanode);

                // client_count node
                datanode = doc.CreateElement("client_count");
                datanode.InnerText = _clientCount.ToString();
                rootNode.AppendChild(datanode);

                // tcp_server_threads_count node
                datanode = doc.CreateElement("tcp_server_threads_count");
                datanode.InnerText = _tcpServerThreads.ToString();
                rootNode.AppendChild(datanode);

                // ts node
                datanode = doc.CreateElement("ts");
                // The timestamp and start time are written through Util as Unix milliseconds.
                // FromXmlNode converts that same form back.
                datanode.InnerText = Util.DateTimeToUnixMilliseconds(_timestamp).ToString();
                rootNode.AppendChild(datanode);

                // ss_startts node
                datanode = doc.CreateElement("start_time");
                datanode.InnerText = Util.DateTimeToUnixMilliseconds(_startTime).ToString();
                rootNode.AppendChild(datanode);

                // version node
                XmlNode verNode = doc.CreateElement("version");
                rootNode.AppendChild(verNode);

                datanode = doc.CreateElement("major");
                datanode.InnerText = _version.Major.ToString();
                verNode.AppendChild(datanode);

                datanode = doc.CreateElement("minor");
                datanode.InnerText = _version.Minor.ToString();
                verNode.AppendChild(datanode);

                // online_user_count node
                datanode = doc.CreateElement("online_users_count");
                datanode.InnerText = _onlineUsersCount.ToString();
                rootNode.AppendChild(datanode);

                // total_Cams_Count node
                datanode = doc.CreateElement("cams_count");
                datanode.InnerText = _totalCamsCount.ToString();
                rootNode.AppendChild(datanode);

                // online_Cams_Count node
                datanode = doc.CreateElement("online_cams_count");
                datanode.InnerText = _onlineCamsCount.ToString();
                rootNode.AppendChild(datanode);

                // public_Cams_Count node
                datanode = doc.CreateElement("public_cams_count");
                datanode.InnerText = _publicCamsCount.ToString();
                rootNode.AppendChild(datanode);

                // capturing_cams_count node
                datanode = doc.CreateElement("capturing_cams_count");
                datanode.InnerText = _capturingCamsCount.ToString();
                rootNode.AppendChild(datanode);

                // clients_count node
                datanode = doc.CreateElement("clients_count");
                rootNode.AppendChild(datanode);

                // Each client type becomes a child element named by the enum member's ToString
                // text, with its count as text. FromXmlNode parses that name back with Enum.Parse.
                foreach(eOriginatorType type in _clientsCount.Keys) {
                    // client type node
                    XmlNode typeNode = doc.CreateElement(type.ToString());
                    typeNode.InnerText = _clientsCount[type].ToString();
                    datanode.AppendChild(typeNode);
                }

                // This return is reached only after every element has been appended.
                return true;
            } catch(Exception e) {
                // Both the message and the stack trace go to the error log. The method then falls
                // through to return false.
                Logger.WriteLog(e.Message, Logger.LogLevel.ERROR);
                Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);
            }

            return false;
        }

        /// <summary>
        /// Reads the system_info element ToXmlNode writes. A missing element keeps the current
        /// value.
        /// </summary>
        private void FromXmlNode(string xml) {
            try {
                XmlDocument doc = new XmlDocument();
                // With no resolver, XmlDocument fetches no external DTDs or entities that the text
                // refers to.
                doc.XmlResolver = null;
                doc.LoadXml(xml);

                // Values are looked up under the document element itself. The xml must therefore
                // have the system_info element, as ToXmlNode writes it, as its root rather than a
                // wrapper around it.
                XmlNode root = doc.DocumentElement;

                // Each lookup passes the field's current value as the fallback, so a missing
                // element leaves that field unchanged.
                _inQueueSize = Util.GetXmlNodeData(root, "in_queue_size", _inQueueSize);
                _inQueueProcRate = Util.GetXmlNodeData(root, "in_queue_proc_rate", _inQueueProcRate);
                _outQueueSize = Util.GetXmlNodeData(root, "out_queue_size", _outQueueSize);
                _outQueueProcRate = Util.GetXmlNodeData(root, "out_queue_proc_rate", _outQueueProcRate);

                _totalClientHandlerCount = Util.GetXmlNodeData(root, "total_client_handler_count", _totalClientHandlerCount);
                _activeClientHandlerCount = Util.GetXmlNodeData(root, "active_client_handler_count", _activeClientHandlerCount);
                _uploadRate = Util.GetXmlNodeData(root, "upload_rate", _uploadRate);
                _downloadRate = Util.GetXmlNodeData(root, "download_rate", _downloadRate);
                _userCount = Util.GetXmlNodeData(root, "user_count", _userCount);
                _clientCount = Util.GetXmlNodeData(root, "client_count", _clientCount);
                _tcpServerThreads = Util.GetXmlNodeData(root, "tcp_server_threads_count", _tcpServerThreads);
                // The fallback is the current timestamp converted to milliseconds. The value found
                // is converted back with Util and then to local time with ToLocalTime.
                _timestamp = Util.UnixMillisecondsToDateTime(Util.GetXmlNodeData(root, "ts", Util.DateTimeToUnixMilliseconds(_timestamp))).ToLocalTime();
                _startTime = Util.UnixMillisecondsToDateTime(Util.GetXmlNodeData(root, "start_time", Util.DateTimeToUnixMilliseconds(_startTime))).ToLocalTime();

                // only major and minor travel
                if(Util.GetXmlNode(root, "version") != null) {
                    // Once a version element exists, a missing major or minor child becomes 0. For
                    // example, a version element with only a major child of 3 gives 3.0.
                    _version = new Version(Util.GetXmlNodeData(root, "version/major", 0), Util.GetXmlNodeData(root, "version/minor", 0));
                }

                _onlineUsersCount = Util.GetXmlNodeData(root, "online_users_count", _onlineUsersCount);
                _totalCamsCount = Util.GetXmlNodeData(root, "cams_count", _totalCamsCount);
                _onlineCamsCount = Util.GetXmlNodeData(root, "online_cams_count", _onlineCamsCount);
                _publicCamsCount = Util.GetXmlNodeData(root, "public_cams_count", _publicCamsCount);
                _capturingCamsCount = Util.GetXmlNodeData(root, "capturing_cams_count", _capturingCamsCount);

                // one element per client type, named after its eOriginatorType member
                XmlNode clients = Util.GetXmlNode(root, "clients_count");
                if(clients != null) {
                    foreach(XmlNode n in clients.ChildNodes) {
                        // Enum.Parse throws ArgumentException for a name that is not an
                        // eOriginatorType member, and int.Parse throws for non-numeric text.
                        // Either error ends the loop in the catch below, after earlier types have
                        // already been stored.
                        SetClientsCount((eOriginatorType)Enum.Parse(typeof(eOriginatorType), n.Name), int.Parse(n.InnerText));
                    }
                }
            } catch(Exception e) {
                // Logging is the only effect of a failure. The constructor returns normally with
                // whatever was read so far.
                Logger.WriteLog(e.Message, Logger.LogLevel.ERROR);
                Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);
            }
        }

        #region Properties
        // InQueueSize
        public int InQueueSize {
            set {
                _inQueueSize = value;
            }
            get {
                return _inQueueSize;
            }
        }
        // InQueueProcRate
        public int InQueueProcRate {
            set {
                _inQueueProcRate = value;
            }
            get {
                return _inQueueProcRate;
            }
        }
        // OutQueueSize
        public int OutQueueSize {
            set {
                _outQueueSize = value;
            }
            get {
                return _outQueueSize;
            }
        }
        // OutQueueProcRate
        public int OutQueueProcRate {
            set {
                _outQueueProcRate = value;
            }
            get {
                return _outQueueProcRate;
            }
        }
        // TotalClientHandlerCount
        public int TotalClientHandlerCount {
            set {
                _totalClientHandlerCount = value;
            }
            get {
                return _totalClientHandlerCount;
            }
        }
        // ActiveClientHandlerCount
        public int ActiveClientHandlerCount {
            set {
                _activeClientHandlerCount = value;
            }
            get {
                return _activeClientHandlerCount;
            }
        }
        // UploadRate
        public int UploadRate {
            set {
                _uploadRate = value;
            }
            get {
                return _uploadRate;
            }
        }
        // DownloadRate
        public int DownloadRate {
            set {
                _downloadRate = value;
            }
            get {
                return _downloadRate;
            }
        }
        // UserCount
        public int UserCount {
            set {
                _userCount = value;
            }
            get {
                return _userCount;
            }
        }
        // ClientCount
        public int ClientCount {
            set {
                _clientCount = value;
            }
            get {
                return _clientCount;
            }
        }
        public int TcpServerThreads {
            set {
                _tcpServerThreads = value;
            }
            get {
                return _tcpServerThreads;
            }
        }
        /// <summary>
        /// StartTime is serialized as start_time in Unix milliseconds and read back as local time.
        /// </summary>
        public DateTime StartTime {
            set {
                _startTime = value;
            }
            get {
                return _startTime;
            }
        }
        /// <summary>
        /// After an XML round trip, the getter returns a two-part version built from major and
        /// minor.
        /// </summary>
        public Version Version {
            set {
                _version = value;
            }
            get {
                return _version;
            }
        }
        public int OnlineUsersCount {
            set {
                _onlineUsersCount = value;
            }
            get {
                return _onlineUsersCount;
            }
        }
        public int TotalCamsCount {
            set {
                _totalCamsCount = value;
            }
            get {
                return _totalCamsCount;
            }
        }
        public int OnlineCamsCount {
            set {
                _onlineCamsCount = value;
            }
            get {
                return _onlineCamsCount;
            }
        }
        public int PublicCamsCount {
            set {
                _publicCamsCount = value;
            }
            get {
                return _publicCamsCount;
            }
        }
        public int CapturingCamsCount {
            set {
                _capturingCamsCount = value;
            }
            get {
                return _capturingCamsCount;
            }
        }
        public int MediaServersCount {
            set {
                _mediaServersCount = value;
            }
            get {
                return _mediaServersCount;
            }
        }
        /// <summary>
        /// Returns -1 for a type that was never set, so callers can tell an absent entry from a
        /// stored count of 0.
        /// </summary>
        public int GetClientsCount(eOriginatorType type) {
            if(_clientsCount.ContainsKey(type)) {
                return (int)_clientsCount[type];
            }
            return -1;
        }
        /// <summary>
        /// Adds the type on first use and overwrites the count afterwards, so each type appears in
        /// the table once.
        /// </summary>
        public void SetClientsCount(eOriginatorType type, int count) {
            if(_clientsCount.ContainsKey(type)) {
                _clientsCount[type] = count;
            } else {
                _clientsCount.Add(type, count);
            }
        }
        #endregion
    }
}
