using System;
using System.Xml;
using System.Collections;
using System.Net.Sockets;

namespace FenviVo.Common
{
    /// <summary>
    /// Класс, читающий информацию о сервисных доходностях
    /// </summary>
    public class ServicePolicy
	{
		// yield policy
		private SortedList	_serviceTypes	= new SortedList();
		private string		_url			= "http://service.example/sys/service_policy.xml";

		public ServicePolicy(string url) {
			// init url
			if (url != null && !url.Equals("")) _url = url;

			// load policy
			LoadPolicy();
		}
		public ServicePolicy() {
			// load policy
			LoadPolicy();
		}
		// load policy
		private void LoadPolicy() {
			// The list is cleared first so a reload never keeps entries from an earlier policy.
			_serviceTypes.Clear();

			try {
				// read config
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(_url);

				int serviceType;
				Yield yield;
				foreach (XmlNode node in doc.DocumentElement.ChildNodes) {
					if (node.Name.Equals("yield")) {
						// A yield without a service_type attribute gets key 0; a repeated key
						// makes Add throw, and the whole list is replaced by the defaults.
						serviceType = Generic.Util.GetXmlNodeAttributeValue(node, "service_type", 0);
						yield = new Yield(node.OuterXml);
						_serviceTypes.Add(serviceType, yield);
					}
				}
			}
			catch (Exception ex) {
				// load default policy in case of any problems
				CreateDefaultPolicy();

				Generic.Logger.WriteLog(ex.Message,			Generic.Logger.LogLevel.ERROR);
				Generic.Logger.WriteLog(ex.StackTrace,		Generic.Logger.LogLevel.ERROR);
			}
		}
		// create default policy - basic
		private void CreateDefaultPolicy() {
			// clear
			_serviceTypes.Clear();

			// basic
			_serviceTypes.Add((int)UserInfo.eServiceType.basic, new Yield(1, 1, 56, 10, 30, 1.99f));
			// advanced
			_serviceTypes.Add((int)UserInfo.eServiceType.advanced, new Yield(2, 2, 100, 20, 60, 3.99f));
			// premium
			_serviceTypes.Add((int)UserInfo.eServiceType.premium, new Yield(5, 5, 150, 30, 70, 5.99f));
		}

		// save config to file
		public bool Save(string file) {
			bool ret = false;
			try {
				// construct xml document
				XmlDocument doc = new XmlDocument();
				doc.LoadXml("<service_list></service_list>");

				// Keys are the service types (ints), each saved with its own yield.
				foreach (int serviceType in this._serviceTypes.Keys)
					((Yield)this._serviceTypes[serviceType]).ToXmlNode(doc, doc.DocumentElement, (UserInfo.eServiceType)serviceType);

				// save config
				using (XmlTextWriter writer = new XmlTextWriter(file, System.Text.Encoding.UTF8))
					doc.Save(writer);

				ret = true;
			}
			catch (Exception ex) {
				Generic.Logger.WriteLog(ex.Message,			Generic.Logger.LogLevel.ERROR);
				Generic.Logger.WriteLog(ex.StackTrace,		Generic.Logger.LogLevel.ERROR);
			}
			return ret;
		}

		// get yield type
		public Yield GetYield(UserInfo.eServiceType serviceType) {
			try {
				// The service type is the key; a type with no yield, or any lookup failure, returns
				// a default Yield instead of throwing.
				Yield yield = (Yield)this._serviceTypes[(int)serviceType];
				return yield != null ? yield : new Yield();
			}
			catch (Exception) { return new Yield(); }
		}

		public SortedList ServiceTypes { get { return this._serviceTypes; } set { this._serviceTypes = value; } }
	}
}
