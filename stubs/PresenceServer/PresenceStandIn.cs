// STAND-IN: a small presence server for trying the grabber locally. It is not the product's
// presence server (which is not in the repository); it does what the grabber's calls need, on
// 127.0.0.1 only:
//  - HTTP: /ip.xml (the server document Settings resolves the presence server from),
//    /client_settings.xml (the ClientSettings document), /latest/<file> (files of its
//    "latest" folder; the client settings name the first one as the latest grabber, and the
//    version at the end of its name, after a '-', as the latest grabber version).
//  - Signaling on one port over UDP and TCP (4-byte length prefix): Ping -> PingReply with the
//    user's account status; RegistrationReq registers a new login or refuses a taken one;
//    AuthenticationReq succeeds only for a registered login with its password (the client's
//    address goes back first in a ClientIpReport); GrabberActivationAllowedReq -> GrabberActivation-
//    AllowedResp (allowed to a signed-in valid account); GrabberStatusResp, GrabberActivationReport
//    and EndOfSessionReport are logged.
//  - Viewer's archive requests: SendArchiveRequest sends, to the client that pinged
//    last, a line typed at the console: "files [guid]", "play <name> [position]",
//    "position <name> <position>", "stop <name>"; the answers and motion-detection
//    notifications are logged.
//  - Users and their account status come from users.xml in its folder, read again whenever the
//    file changes, so a status can be changed while it runs.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using FenviVo.Common;
using FenviVo.Net;

namespace FenviVo.Stubs
{
    public class PresenceStandIn : IDisposable
    {
        private const string USERS_FILE = "users.xml";
        private const string LATEST_DIR = "latest";

        private string _dir;
        private int _httpPort;
        private int _signalingPort;
        private eTransport _signalingTransport;
        private int _pingFreq;
        private int _serverAbsenceTimeout;

        private HttpListener _http;
        private UdpClient _udp;
        private TcpListener _tcp;
        private ArrayList _threads = new ArrayList();
        private ArrayList _tcpClients = new ArrayList();
        private volatile bool _running;

        private Hashtable _users = new Hashtable();
        private DateTime _usersWritten = DateTime.MinValue;
        private Hashtable _authenticated = new Hashtable();
        private ArrayList _log = new ArrayList();
        private object _lock = new object();
        private IPEndPoint _lastClient = null;
        private Hashtable _tcpStreams = new Hashtable();

        /// <summary>
        /// Port 0 takes free ports. The signaling transport and ping timings go into the client
        /// settings document it serves.
        /// </summary>
        public PresenceStandIn(string dir, int httpPort, int signalingPort, eTransport signalingTransport, int pingFreq, int serverAbsenceTimeout)
        {
            _dir = Path.GetFullPath(dir);
            _httpPort = httpPort;
            _signalingPort = signalingPort;
            _signalingTransport = signalingTransport;
            _pingFreq = pingFreq;
            _serverAbsenceTimeout = serverAbsenceTimeout;
        }

        public void Start()
        {
            _running = true;

            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, _signalingPort));
            _signalingPort = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
            _tcp = new TcpListener(IPAddress.Loopback, _signalingPort);
            _tcp.Start();

            if (_httpPort == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                _httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            _http = new HttpListener();
            _http.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", _httpPort));
            _http.Start();

            StartThread(UdpProc);
            StartThread(TcpAcceptProc);
            StartThread(HttpProc);

            Write(string.Format("presence stand-in: http://127.0.0.1:{0}/ signaling {1} on 127.0.0.1:{2} (udp and tcp), users from {3}", _httpPort, _signalingTransport, _signalingPort, Path.Combine(_dir, USERS_FILE)));
        }

        public void Stop()
        {
            _running = false;

            try { _udp.Close(); } catch (Exception) { }
            try { _tcp.Stop(); } catch (Exception) { }
            try { _http.Close(); } catch (Exception) { }

            lock (_tcpClients)
            {
                foreach (TcpClient client in _tcpClients)
                {
                    try { client.Close(); } catch (Exception) { }
                }
                _tcpClients.Clear();
            }

            foreach (Thread thread in _threads)
            {
                thread.Join(5000);
            }

            Write("presence stand-in stopped");
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Where the log lines are also written as they come; none when null.
        /// </summary>
        public TextWriter Output { get; set; }

        public int HttpPort { get { return _httpPort; } }
        public int SignalingPort { get { return _signalingPort; } }

        /// <summary>
        /// The media server the ip document names, on 127.0.0.1; 0 names the signaling port + 1.
        /// </summary>
        public int MediaPort { get; set; }

        /// <summary>
        /// The lines logged so far.
        /// </summary>
        public string[] Log
        {
            get { lock (_log) { return (string[])_log.ToArray(typeof(string)); } }
        }

        #region Signaling

        private void UdpProc()
        {
            while (_running)
            {
                try
                {
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = _udp.Receive(ref sender);
                    byte[] reply;
                    foreach (byte[] answer in Handle(data, sender))
                    {
                        reply = answer;
                        _udp.Send(reply, reply.Length, sender);
                    }
                }
                catch (Exception e)
                {
                    if (_running)
                    {
                        Write("udp: " + e.Message);
                    }
                }
            }
        }

        private void TcpAcceptProc()
        {
            while (_running)
            {
                try
                {
                    TcpClient client = _tcp.AcceptTcpClient();
                    lock (_tcpClients)
                    {
                        _tcpClients.Add(client);
                    }
                    Thread thread = new Thread(new ParameterizedThreadStart(TcpClientProc));
                    thread.IsBackground = true;
                    thread.Start(client);
                }
                catch (Exception e)
                {
                    if (_running)
                    {
                        Write("tcp: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Each message is a 4-byte length (BitConverter order) and its bytes, as TcpCommHandler
        /// sends them.
        /// </summary>
        private void TcpClientProc(object param)
        {
            TcpClient client = (TcpClient)param;
            IPEndPoint remote = (IPEndPoint)client.Client.RemoteEndPoint;
            try
            {
                NetworkStream stream = client.GetStream();
                _tcpStreams[remote.ToString()] = stream;
                byte[] header = new byte[4];
                while (_running && ReadFully(stream, header))
                {
                    byte[] data = new byte[BitConverter.ToInt32(header, 0)];
                    if (!ReadFully(stream, data))
                    {
                        break;
                    }
                    foreach (byte[] answer in Handle(data, remote))
                    {
                        byte[] frame = new byte[4 + answer.Length];
                        BitConverter.GetBytes(answer.Length).CopyTo(frame, 0);
                        answer.CopyTo(frame, 4);
                        stream.Write(frame, 0, frame.Length);
                    }
                }
            }
            catch (Exception e)
            {
                if (_running)
                {
                    Write("tcp " + remote + ": " + e.Message);
                }
            }
            lock (_tcpClients)
            {
                _tcpClients.Remove(client);
            }
            client.Close();
        }

        private static bool ReadFully(NetworkStream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        /// <summary>
        /// The answers to one message, in the order they go out.
        /// </summary>
        private ArrayList Handle(byte[] data, IPEndPoint remote)
        {
            ArrayList answers = new ArrayList();
            ushort id = NetMessage.ExtractID(data);

            lock (_lock)
            {
                LoadUsers();

                switch (id)
                {
                    case NetMessage.ID_PING:
                        {
                            Ping ping = new Ping(data);
                            if (!ping.IsValid) break;
                            _lastClient = remote;
                            User user = (User)_users[ping.Login];
                            eUserAccountStatus status = user != null ? user.Status : eUserAccountStatus.sNotRegistered;
                            bool authenticated = _authenticated.ContainsKey(remote.ToString()) && ping.Login.Equals(_authenticated[remote.ToString()]);
                            answers.Add(new PingReply(eOriginatorType.presence_server, ping.Timestamp, status, authenticated, UserInfo.eServiceType.basic, eVersionUpdateStatus.vLatestInstalled, eTransport.udp, UserInfo.eLevel.lRestricted).Serialize(eSerializationVersion.v1));
                            break;
                        }
                    case NetMessage.ID_REGISTRATION_REQ:
                        {
                            RegistrationReq req = new RegistrationReq(data);
                            if (!req.IsValid) break;
                            string login = req.User.Login;
                            if (login == null || login.Trim().Equals("") || _users.ContainsKey(login))
                            {
                                string reason = (login == null || login.Trim().Equals("")) ? "A login is required" : string.Format("Login '{0}' is already taken", login);
                                Write(string.Format("registration of '{0}' refused: {1}", login, reason));
                                answers.Add(new RegistrationResp(eOriginatorType.presence_server, eUserAccountStatus.sNotRegistered, reason).Serialize(eSerializationVersion.v1));
                            }
                            else
                            {
                                _users[login] = new User(login, req.User.Password, eUserAccountStatus.sValid);
                                SaveUsers();
                                Write(string.Format("registered '{0}'", login));
                                answers.Add(new RegistrationResp(eOriginatorType.presence_server, eUserAccountStatus.sValid, "").Serialize(eSerializationVersion.v1));
                            }
                            break;
                        }
                    case NetMessage.ID_AUTHENTICATION_REQ:
                        {
                            AuthenticationReq req = new AuthenticationReq(data);
                            if (!req.IsValid) break;
                            User user = (User)_users[req.User.Login];
                            if (user == null)
                            {
                                Write(string.Format("authentication of '{0}' refused: unknown login", req.User.Login));
                                answers.Add(new AuthenticationResp(eOriginatorType.presence_server, eAuthenticationResult.rInvalidLogin, string.Format("Unknown login '{0}'", req.User.Login)).Serialize(eSerializationVersion.v1));
                            }
                            else if (!user.Password.Equals(req.User.Password))
                            {
                                Write(string.Format("authentication of '{0}' refused: wrong password", req.User.Login));
                                answers.Add(new AuthenticationResp(eOriginatorType.presence_server, eAuthenticationResult.rInvalidPassword, "Wrong password").Serialize(eSerializationVersion.v1));
                            }
                            else
                            {
                                _authenticated[remote.ToString()] = user.Login;
                                Write(string.Format("authenticated '{0}' at {1}", user.Login, remote));
                                answers.Add(new ClientIpReport(eOriginatorType.presence_server, remote, "").Serialize(eSerializationVersion.v1));
                                answers.Add(new AuthenticationResp(eOriginatorType.presence_server, eAuthenticationResult.rOk, "").Serialize(eSerializationVersion.v1));
                            }
                            break;
                        }
                    case NetMessage.ID_GRABBER_STATUS_RESP:
                        {
                            Write(new GrabberStatusResp(data).ToString());
                            break;
                        }
                    case NetMessage.ID_GRABBER_ACTIVATION_REPORT:
                        {
                            Write(new GrabberActivationReport(data).ToString());
                            break;
                        }
                    case NetMessage.ID_GRABBER_ACTIVATION_ALLOWED_REQ:
                        {
                            // Allowed to a signed-in user whose account is valid.
                            GrabberActivationAllowedReq req = new GrabberActivationAllowedReq(data);
                            if (!req.IsValid) break;
                            User user = (User)_users[(string)_authenticated[remote.ToString()] ?? ""];
                            bool allowed = user != null && (user.Status == eUserAccountStatus.sValid || user.Status == eUserAccountStatus.sAboutToExpire);
                            Write(req.ToString() + ": " + (allowed ? "allowed" : "refused"));
                            answers.Add(new GrabberActivationAllowedResp(eOriginatorType.presence_server, req.Grabber, allowed).Serialize(eSerializationVersion.v1));
                            break;
                        }
                    case NetMessage.ID_END_OF_SESSION_REPORT:
                        {
                            _authenticated.Remove(remote.ToString());
                            Write(new EndOfSessionReport(data).ToString());
                            break;
                        }
                    case NetMessage.ID_MOTION_DETECTION_NOTIFICATION:
                        {
                            Write(new MotionDetectionNotification(data).ToString());
                            break;
                        }
                    case NetMessage.ID_MOBILE_CAPTURED_FILES_INFO_RESP:
                        {
                            MobileCapturedFilesInfoResp resp = new MobileCapturedFilesInfoResp(data);
                            Write(resp.ToString());
                            foreach (CaptureInfo info in resp.Info)
                            {
                                Write("  " + info);
                            }
                            break;
                        }
                    case NetMessage.ID_MOBILE_ARCHIVE_PLAYER_CMD_RESP:
                        {
                            Write(new MobileArchivePlayerCmdResp(data).ToString());
                            break;
                        }
                    default:
                        {
                            Write(string.Format("message {0} from {1} not handled", id, remote));
                            break;
                        }
                }
            }

            return answers;
        }

        #endregion

        #region Archive requests

        /// <summary>
        /// Sends the request a console line names to the client that pinged last, over the
        /// channel it pings on; false when the line names none or no client has pinged.
        /// </summary>
        public bool SendArchiveRequest(string line)
        {
            string[] words = line.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            IPEndPoint viewer = new IPEndPoint(IPAddress.Loopback, _signalingPort);
            NetMessage msg = null;
            if (words.Length >= 1 && words[0].Equals("files"))
            {
                msg = words.Length > 1 ? (NetMessage)new MobileCapturedFilesInfoReq2(eOriginatorType.mobile, viewer, new Guid(words[1])) : new MobileCapturedFilesInfoReq(eOriginatorType.mobile, viewer);
            }
            else if (words.Length >= 2 && (words[0].Equals("play") || words[0].Equals("position") || words[0].Equals("stop")))
            {
                ePlayerCommand command = words[0].Equals("play") ? ePlayerCommand.play : words[0].Equals("stop") ? ePlayerCommand.stop : ePlayerCommand.set_position;
                // a name may have spaces (a capture is named after its grabber's alias): a number
                // at the end is the position
                long position;
                int count = words.Length - 1;
                if (count > 1 && long.TryParse(words[words.Length - 1], out position))
                {
                    count--;
                }
                else
                {
                    position = 1;
                }
                msg = new MobileArchivePlayerCmdReq(eOriginatorType.mobile, viewer, string.Join(" ", words, 1, count), command, position);
            }
            IPEndPoint client = _lastClient;
            if (msg == null || client == null)
            {
                Write(string.Format("'{0}' not sent: {1}", line, msg == null ? "files [guid] | play <name> [position] | position <name> <position> | stop <name>" : "no client"));
                return false;
            }
            byte[] data = msg.Serialize(eSerializationVersion.v1);
            NetworkStream stream = (NetworkStream)_tcpStreams[client.ToString()];
            if (stream != null)
            {
                byte[] frame = new byte[4 + data.Length];
                BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
                data.CopyTo(frame, 4);
                stream.Write(frame, 0, frame.Length);
            }
            else
            {
                _udp.Send(data, data.Length, client);
            }
            Write(string.Format("sent to {0}: {1}", client, msg));
            return true;
        }

        #endregion

        #region Users

        private class User
        {
            public string Login;
            public string Password;
            public eUserAccountStatus Status;

            public User(string login, string password, eUserAccountStatus status)
            {
                Login = login;
                Password = password;
                Status = status;
            }
        }

        /// <summary>
        /// users.xml: &lt;users&gt;&lt;user&gt;&lt;login/&gt;&lt;psw/&gt;&lt;account_status/&gt;&lt;/user&gt;...,
        /// the status by eUserAccountStatus name. Read again when the file has changed.
        /// </summary>
        private void LoadUsers()
        {
            string file = Path.Combine(_dir, USERS_FILE);
            if (!File.Exists(file) || File.GetLastWriteTimeUtc(file) == _usersWritten)
            {
                return;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(file);
                Hashtable users = new Hashtable();
                foreach (XmlNode node in doc.SelectNodes("/users/user"))
                {
                    string login = node.SelectSingleNode("login").InnerText;
                    XmlNode status = node.SelectSingleNode("account_status");
                    users[login] = new User(login, node.SelectSingleNode("psw").InnerText,
                        status != null ? (eUserAccountStatus)Enum.Parse(typeof(eUserAccountStatus), status.InnerText.Trim()) : eUserAccountStatus.sValid);
                }
                _users = users;
                _usersWritten = File.GetLastWriteTimeUtc(file);
                Write(string.Format("{0} users read from {1}", _users.Count, file));
            }
            catch (Exception e)
            {
                Write("users: " + e.Message);
            }
        }

        private void SaveUsers()
        {
            string file = Path.Combine(_dir, USERS_FILE);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<users></users>");
            foreach (User user in _users.Values)
            {
                XmlElement node = doc.CreateElement("user");
                AppendText(doc, node, "login", user.Login);
                AppendText(doc, node, "psw", user.Password);
                AppendText(doc, node, "account_status", user.Status.ToString());
                doc.DocumentElement.AppendChild(node);
            }
            doc.Save(file);
            _usersWritten = File.GetLastWriteTimeUtc(file);
        }

        private static void AppendText(XmlDocument doc, XmlNode parent, string name, string text)
        {
            XmlElement node = doc.CreateElement(name);
            node.InnerText = text;
            parent.AppendChild(node);
        }

        #endregion

        #region HTTP

        private void HttpProc()
        {
            while (_running)
            {
                HttpListenerContext context;
                try
                {
                    context = _http.GetContext();
                }
                catch (Exception)
                {
                    break;
                }

                try
                {
                    Serve(context);
                }
                catch (Exception e)
                {
                    Write("http: " + e.Message);
                }
                finally
                {
                    try { context.Response.Close(); } catch (Exception) { }
                }
            }
        }

        private void Serve(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string user = context.Request.QueryString["user"];
            byte[] body = null;

            if (path.Equals("/ip.xml"))
            {
                string ip = string.Format("<ip><address>127.0.0.1</address><port>{0}</port></ip>", _signalingPort);
                string media = string.Format("<ip><address>127.0.0.1</address><port>{0}</port></ip>", MediaPort != 0 ? MediaPort : _signalingPort + 1);
                body = Encoding.UTF8.GetBytes(string.Format("<server><presence>{0}</presence><dedicated>{0}</dedicated><media>{1}</media></server>", ip, media));
            }
            else if (path.Equals("/client_settings.xml"))
            {
                body = Encoding.UTF8.GetBytes(ClientSettingsDocument());
            }
            else if (path.StartsWith("/latest/"))
            {
                string file = Path.Combine(Path.Combine(_dir, LATEST_DIR), Path.GetFileName(path));
                if (File.Exists(file))
                {
                    body = File.ReadAllBytes(file);
                }
            }

            Write(string.Format("GET {0} (user '{1}'): {2}", context.Request.Url.PathAndQuery, user, body != null ? "200" : "404"));

            if (body == null)
            {
                context.Response.StatusCode = 404;
                return;
            }

            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        private string ClientSettingsDocument()
        {
            string latest = "";
            Version version = null;
            string latestDir = Path.Combine(_dir, LATEST_DIR);
            if (Directory.Exists(latestDir))
            {
                string[] files = Directory.GetFiles(latestDir);
                Array.Sort(files);
                if (files.Length > 0)
                {
                    latest = string.Format("http://127.0.0.1:{0}/latest/{1}", _httpPort, Path.GetFileName(files[0]));
                    // its version is the last part of its name after a '-': FenviVoGrabberSetup-1.2.txt
                    string name = Path.GetFileNameWithoutExtension(files[0]);
                    Version.TryParse(name.Substring(name.LastIndexOf('-') + 1), out version);
                }
            }

            StringBuilder doc = new StringBuilder("<settings>");
            doc.AppendFormat("<log_level>{0}</log_level>", 0xFF);
            doc.AppendFormat("<signaling_transport>{0}</signaling_transport>", _signalingTransport);
            doc.AppendFormat("<ping_freq>{0}</ping_freq>", _pingFreq);
            doc.AppendFormat("<server_absence_timeout>{0}</server_absence_timeout>", _serverAbsenceTimeout);
            doc.AppendFormat("<support_email>support@127.0.0.1</support_email>");
            doc.AppendFormat("<recharge_url>http://127.0.0.1:{0}/recharge</recharge_url>", _httpPort);
            doc.AppendFormat("<latest_grabber>{0}</latest_grabber>", latest);
            if (version != null)
            {
                doc.AppendFormat("<latest_grabber_version>{0}</latest_grabber_version>", version);
            }
            doc.AppendFormat("<motion_detection><service_level><level>basic</level></service_level></motion_detection>");
            doc.Append("</settings>");
            return doc.ToString();
        }

        #endregion

        private void StartThread(ThreadStart proc)
        {
            Thread thread = new Thread(proc);
            thread.IsBackground = true;
            thread.Start();
            _threads.Add(thread);
        }

        private void Write(string line)
        {
            line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + line;
            lock (_log)
            {
                _log.Add(line);
            }
            if (Output != null)
            {
                Output.WriteLine(line);
            }
        }
    }
}
