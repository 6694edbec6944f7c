/*
 * Describes a user account: level, access and service type, identifiers, dates, contact details,
 * online state, session count, statistics and a UserSettings object. Setters for persisted fields
 * raise Modified, and the settings object's own Modified is forwarded as this user's, so one
 * subscription sees any change. Each constructor subscribes to the current settings object, and
 * the Settings setter and Update move that subscription whenever the object is replaced. ToXmlNode
 * writes the account as a user_inf element, with the settings nested inside it. The static label
 * arrays give display names indexed by the enum values.
 */
using System;
using System.Text;

using System.Xml;

using FenviVo.Generic;
using FenviVo.Common;

namespace FenviVo.Common {
    public partial class UserInfo : User {
        #region Events

        /// <summary>
        /// Listeners receive this UserInfo as sender, whether the change happened here or in the
        /// settings object.
        /// </summary>
        public event EventHandler Modified;

        #endregion

        #region Props

        // array of strings representing the levels
        public static string[] Levels {
            get {
                // Index i names the eLevel member with value i: 0 is lRestricted, 1 is
                // lClientAdmin and 2 is lSystemAdmin. A new array is built on every read, so
                // callers may modify the array they receive.
                string[] names = new string[3];   // remember to update this when adding a new level!!
                names[0] = "Restricted";
                names[1] = "Client Administrator";
                names[2] = "System Administrator";

                return names;
            }
        }

        // array of strings representing the gender
        public static string[] Genders {
            get {
                // Index i names the eGender member with value i, from gUnspecified (0) to gFemale
                // (2).
                string[] names = new string[3];   // remember to update this when adding a new level!!
                names[0] = "Unspecified";
                names[1] = "Male";
                names[2] = "Female";

                return names;
            }
        }

        // array of strings representing the service types
        public static string[] ServiceTypes {
            get {
                // Indexes 0 to 2 name the eServiceType members basic, advanced and premium.
                string[] names = new string[3];   // remember to update this when adding a new level!!
                names[0] = "Basic";
                names[1] = "Advanced";
                names[2] = "Premium";

                return names;
            }
        }

        // array of strings representing the account access types
        public static string[] AccessTypes {
            get {
                // Index 0 names priv and index 1 names pub, matching the eAccessType values.
                string[] names = new string[2];   // remember to update this when adding a new level!!
                names[0] = "Private";
                names[1] = "Public";

                return names;
            }
        }

        // array of strings representing the account statuses
        public static string[] AccountStatuses {
            get {
                string[] names = new string[5];   // remember to update this when adding a new level!!
                names[0] = "NotRegistered";
                names[1] = "Valid";
                names[2] = "About to Expire";
                names[3] = "Expired";
                names[4] = "Disabled";

                return names;
            }
        }

        #endregion

        #region Enums

        // Access type
        public enum eAccessType : int {
            priv = 0,
            pub = 1
        }
        // Service types
        public enum eServiceType : int {
            basic = 0,
            advanced = 1,
            premium = 2,
            free = 3
        }
        // level is 1 byte wide: 256 levels max
        public enum eLevel : int {
            lRestricted = 0,
            lClientAdmin = 1,
            lSystemAdmin = 2
        }
        // gender
        public enum eGender : int {
            gUnspecified = 0,
            gMale = 1,
            gFemale = 2
        }

        #endregion

        #region Private data

        /// <summary>
        /// The defaults apply to the parameterless, password-reset and XML constructors. The
        /// registration and activation dates take the construction time, and the account status
        /// starts as sNotRegistered.
        /// </summary>
        private eLevel _level = eLevel.lClientAdmin;            // user permissions
        private eAccessType _accessType = eAccessType.priv;     // account type - public or private
        private eServiceType _serviceType = eServiceType.basic; // service basic/advanced/premium/free
        private Guid _guid = Guid.Empty;                        // unique user id
        private string _imei = ""; 	                            // unique cell phone id
        private DateTime _registrationDate = DateTime.Now;      // user's registration date
        private DateTime _activationDate = DateTime.Now;        // user's activation date
        /// <summary>
        /// The service period is zero by default. ToXmlNode writes it as whole milliseconds.
        /// </summary>
        private TimeSpan _servicePeriod = TimeSpan.FromSeconds(0);// user's service period
        private eUserAccountStatus _accountStatus = eUserAccountStatus.sNotRegistered; // user account status
        private string _firstName = "";                         // user first name
        private string _lastName = "";                          // user last name
        private string _email = "";	                            // user email
        private eGender _gender = eGender.gUnspecified; 		// user's gender
        private string _country = "";	                        // user's country
        private string _phone = "";	                            // user's phone number
        private UserSettings _settings = new UserSettings();    // user's setting
        private bool _online = false;                           // user's current state
        /// <summary>
        /// Statistics is never serialized and never copied by the copy constructor or Update.
        /// </summary>
        private Statistics _statistics = null;                  // user's current statistics
        /// <summary>
        /// Update and the copy constructor leave the session count unchanged. ToXmlNode writes it
        /// as sessions_count.
        /// </summary>
        private ulong _sessionCount = 0;

        #endregion

        /// <summary>
        /// The login is lowercased before it reaches the base constructor. The registration date,
        /// account status, phone and session count keep their field defaults.
        /// </summary>
        public UserInfo(string login, string password, eLevel level, eAccessType accessType, eServiceType serviceType,
            Guid guid, string imei, DateTime activationDate, TimeSpan servicePeriod,
            string firstName, string lastName, string email, eGender gender, string country) : base(login.ToLower(), password) {
            _level = level;
            _accessType = accessType;
            _serviceType = serviceType;
            _guid = guid;
            _imei = imei;
            _activationDate = activationDate;
            _servicePeriod = servicePeriod;
            _firstName = firstName;
            _lastName = lastName;
            _email = email;
            _gender = gender;
            _country = country;

            // Forwards every change made through the settings object's setters as this user's
            // Modified event.
            _settings.Modified += new EventHandler(NotifyModifiedEventListeners);
        }
        public UserInfo() {
            _settings.Modified += new EventHandler(NotifyModifiedEventListeners);
        }
        /// <summary>
        /// Copies only when Equals(user) is false. The settings, session count and statistics are
        /// not copied, so the new user gets a fresh default UserSettings. user.Login is already
        /// lowercased by its getter.
        /// </summary>
        public UserInfo(UserInfo user) {
            if(!Equals(user)) {
                _login = user.Login;
                _password = user.Password;
                _level = user.Level;
                _accessType = user.AccessType;
                _serviceType = user.ServiceType;
                _guid = user.Guid;
                _imei = user.IMEI;
                _registrationDate = user.RegistrationDate;
                _activationDate = user.ActivationDate;
                _servicePeriod = user.ServicePeriod;
                _accountStatus = user.AccountStatus;
                _firstName = user.FirstName;
                _lastName = user.LastName;
                _email = user.Email;
                _gender = user.Gender;
                _phone = user.Phone;
                _country = user.Country;
                _online = user.Online;
            }
            _settings.Modified += new EventHandler(NotifyModifiedEventListeners);
        }
        // ctor for reseting password
        public UserInfo(string login, string password, Guid guid) {
            _login = login;
            _password = password;
            _guid = guid;
            _settings.Modified += new EventHandler(NotifyModifiedEventListeners);
        }
        /// <summary>
        /// Subscribing after FromXmlNode attaches the handler to whatever settings object is in
        /// place once loading ends.
        /// </summary>
        public UserInfo(string xml) {
            FromXmlNode(xml);
            _settings.Modified += new EventHandler(NotifyModifiedEventListeners);
        }

        // converts it's state to XmlNode used by ToXml method
        // returns true on success, false otherwise
        public override bool ToXmlNode(XmlDocument doc, XmlNode parent) {
            try {
                // create the parent
                XmlNode userInfoNode = doc.CreateElement("user_inf");
                parent.AppendChild(userInfoNode);

                // login node
                XmlNode node = null;
                node = doc.CreateElement("login");
                // Output is always lowercase, whichever constructor or setter stored the login.
                node.InnerText = _login.ToLower();
                userInfoNode.AppendChild(node);

                // psw node
                node = doc.CreateElement("psw");
                // The password is written as stored, with no change to its text.
                node.InnerText = _password;
                userInfoNode.AppendChild(node);

                // level node
                node = doc.CreateElement("level");
                // Enum values are written as their numbers. For example, eLevel.lSystemAdmin is
                // written as 2.
                node.InnerText = ((byte)_level).ToString();
                userInfoNode.AppendChild(node);

                // access type node
                node = doc.CreateElement("access_type");
                node.InnerText = ((byte)_accessType).ToString();
                userInfoNode.AppendChild(node);

                // service type node
                node = doc.CreateElement("service_type");
                node.InnerText = ((byte)_serviceType).ToString();
                userInfoNode.AppendChild(node);

                // number of times user has been logged on
                node = doc.CreateElement("sessions_count");
                node.InnerText = _sessionCount.ToString();
                userInfoNode.AppendChild(node);

                // guid node
                node = doc.CreateElement("guid");
                node.InnerText = _guid.ToString();
                userInfoNode.AppendChild(node);

                // imei node
                node = doc.CreateElement("imei");
                node.InnerText = _imei.ToString();
                userInfoNode.AppendChild(node);

                // registration date node
                node = doc.CreateElement("reg_date");
                // Dates are written through Util as Unix milliseconds.
                node.InnerText = Util.DateTimeToUnixMilliseconds(_registrationDate).ToString();
                userInfoNode.AppendChild(node);

                // activation date node
                node = doc.CreateElement("act_date");
                node.InnerText = Util.DateTimeToUnixMilliseconds(_activationDate).ToString();
                userInfoNode.AppendChild(node);

                // service period node
                node = doc.CreateElement("serv_per");
                // Fractional milliseconds are cut off by the cast. For example, 30 days is written
                // as 2592000000.
                node.InnerText = ((long)_servicePeriod.TotalMilliseconds).ToString();
                userInfoNode.AppendChild(node);

                // account status
                node = doc.CreateElement("account_status");
                node.InnerText = ((byte)_accountStatus).ToString();
                userInfoNode.AppendChild(node);

                // first & last name node
                node = doc.CreateElement("f_name");
                node.InnerText = _firstName;
                userInfoNode.AppendChild(node);
                node = doc.CreateElement("l_name");
                node.InnerText = _lastName;
                userInfoNode.AppendChild(node);

                // gender node
                node = doc.CreateElement("gender");
                node.InnerText = ((byte)_gender).ToString();
                userInfoNode.AppendChild(node);

                // email node
                node = doc.CreateElement("email");
                node.InnerText = _email;
                userInfoNode.AppendChild(node);

                // country node
                node = doc.CreateElement("country");
                node.InnerText = _country;
                userInfoNode.AppendChild(node);

                // phone node
                node = doc.CreateElement("phone");
                node.InnerText = _phone;
                userInfoNode.AppendChild(node);

                // current state node
                node = doc.CreateElement("online");
                // bool.ToString writes True or False.
                node.InnerText = _online.ToString();
                userInfoNode.AppendChild(node);

                // user setting node(s)
                _settings.ToXmlNode(doc, userInfoNode);

                return true;
            } catch(Exception e) {
                Logger.WriteLog(e.Message, Logger.LogLevel.ERROR);
                Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);
            }

            return false;
        }

        #region Properties
        // Login
        override public string Login {
            set {
                _login = value;
                NotifyModifiedEventListeners();
            }
            get {
                // The getter lowercases on every read, while the setter stores the value
                // unchanged.
                return _login.ToLower();
            }
        }
        // Password
        override public string Password {
            set {
                _password = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _password;
            }
        }
        // Level
        public eLevel Level {
            set {
                _level = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _level;
            }
        }
        // AccessType
        public eAccessType AccessType {
            set {
                _accessType = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _accessType;
            }
        }
        // ServiceType
        public eServiceType ServiceType {
            set {
                _serviceType = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _serviceType;
            }
        }
        // Guid
        public Guid Guid {
            set {
                _guid = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _guid;
            }
        }
        // IMEI
        public string IMEI {
            set {
                _imei = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _imei;
            }
        }
        // ActivationDate
        public DateTime ActivationDate {
            set {
                _activationDate = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _activationDate;
            }
        }
        // RegistrationDate
        public DateTime RegistrationDate {
            set {
                _registrationDate = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _registrationDate;
            }
        }
        // ServicePriod
        public TimeSpan ServicePeriod {
            set {
                _servicePeriod = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _servicePeriod;
            }
        }
        // AccountStatus
        public eUserAccountStatus AccountStatus {
            set {
                _accountStatus = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _accountStatus;
            }
        }

        /// <summary>
        /// read-only property returns the user's nick
        /// </summary>
        public string Nick {
            get {
                // An empty first name falls back to Util.UndecorateLogin, applied to the login as
                // stored, not lowercased.
                if(_firstName.Length > 0)
                    return _firstName;
                else
                    return Util.UndecorateLogin(_login);
            }
        }

        // FirstName
        public string FirstName {
            set {
                _firstName = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _firstName;
            }
        }
        // LastName
        public string LastName {
            set {
                _lastName = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _lastName;
            }
        }
        // Email
        public string Email {
            set {
                _email = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _email;
            }
        }
        // Gender
        public eGender Gender {
            set {
                _gender = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _gender;
            }
        }
        // Country
        public string Country {
            set {
                // Null or empty values are ignored and raise no event, so the country cannot be
                // cleared through this setter.
                if(value != null && value.Length > 0) {
                    _country = value;
                    NotifyModifiedEventListeners();
                }
            }
            get {
                return _country;
            }
        }
        // Phone
        public string Phone {
            set {
                // Like Country, the phone cannot be cleared here. Update assigns the field
                // directly, so it can copy an empty phone.
                if(value != null && value.Length > 0) {
                    _phone = value;
                    NotifyModifiedEventListeners();
                }
            }
            get {
                return _phone;
            }
        }
        // SessionCount
        public ulong SessionCount {
            set {
                _sessionCount = value;
                NotifyModifiedEventListeners();
            }
            get {
                return _sessionCount;
            }
        }
        // Statistics
        public Statistics Statistics {
            // Statistics and Online are runtime state, and their setters raise no Modified event.
            set {
                _statistics = value;
            }
            get {
                return _statistics;
            }
        }
        // Online
        public bool Online {
            set {
                _online = value;
            }
            get {
                return _online;
            }
        }

        public UserSettings Settings {
            set {
                // Null is ignored. The Modified subscription moves from the previous settings
                // object to the new one.
                if(value != null) {
                    // Delegates built from the same target and method compare equal, so this
                    // removes the handler added earlier.
                    _settings.Modified -= new EventHandler(NotifyModifiedEventListeners);
                    _settings = value;
                    _settings.Modified += new EventHandler(NotifyModifiedEventListeners);
                    NotifyModifiedEventListeners();
                }
            }
            get {
                return _settings;
            }
        }
        #endregion

        /// <summary>
        /// Method used to udpate the state of this user instance - does not update the login / password
        /// </summary>
        public bool Update(UserInfo user) {
            // The login and session count are kept, and the settings object is shared by
            // reference, its Modified forwarded as this user's. One event is raised for the whole
            // update. Returns false and changes nothing when Equals(user) holds.
            if(!Equals(user)) {
                _password = user.Password;
                _level = user.Level;
                _accessType = user.AccessType;
                _serviceType = user.ServiceType;
                _guid = user.Guid;
                _imei = user.IMEI;
                _registrationDate = user.RegistrationDate;
                _activationDate = user.ActivationDate;
                _servicePeriod = user.ServicePeriod;
                _accountStatus = user.AccountStatus;
                _firstName = user.FirstName;
                _lastName = user.LastName;
                _email = user.Email;
                _gender = user.Gender;
                // These fields are assigned directly, bypassing the Country and Phone setters'
                // checks for empty values and raising no event of their own.
                _country = user.Country;
                _phone = user.Phone;
                _online = user.Online;
                _settings.Modified -= new EventHandler(NotifyModifiedEventListeners);
                // Both users now hold the same settings object, so a setting changed through
                // either one shows in both and raises Modified on each.
                _settings = user.Settings;
                _settings.Modified += new EventHandler(NotifyModifiedEventListeners);

                NotifyModifiedEventListeners();

                return true;
            }

            return false;
        }
        public override string ToString() {
            StringBuilder buf = new StringBuilder();
            // Returns the login as stored, which may differ in case from the Login getter.
            buf.Append(_login);
            return buf.ToString();
        }

        private void NotifyModifiedEventListeners() {
            // A fresh EventArgs is used for changes made on this object itself.
            NotifyModifiedEventListeners(this, new EventArgs());
        }
        private void NotifyModifiedEventListeners(object sender, EventArgs e) {
            if(Modified != null) {
                // The sender is replaced by this user, and any EventArgs from the settings are
                // passed on unchanged.
                Modified(this, e);
            }
        }
    }
}
