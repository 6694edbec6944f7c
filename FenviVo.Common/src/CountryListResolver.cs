/*
 * Loads a country list document and keeps, in document order, the inner text of every child of its
 * country_list element in CountryList. Both constructors resolve at once: one uses the given url
 * when it is non-empty, and the other uses the built-in address.
 */
using System;
using System.Xml;
using System.Collections;
using FenviVo.Generic;

namespace FenviVo.Common
{
	public class CountryListResolver
	{
		// PRIVATE MEMBERS
		protected const string NODE_COUNTRY_LIST                = "country_list";
		protected const string NODE_COUNTRY                     = "country";

		protected string _url = "http://portal.example/sys/countries.xml";
		
		protected ArrayList _countryList = new ArrayList();

        public CountryListResolver(string url)
        {
            if(url != null && !url.Equals(""))
                _url = url;
            
            Resolve();
        }
        
        public CountryListResolver()
        {
            Resolve();
        }

        protected bool Resolve()
        {
			bool result = false;
			
			// The list is cleared first. If loading fails midway, entries added before the
			// exception remain and the method returns false.
			_countryList.Clear();
			
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(_url);
				
				XmlNode list = Util.GetXmlNode(doc, NODE_COUNTRY_LIST);

				foreach (XmlNode n in list.ChildNodes)
				{
					_countryList.Add(n.InnerText);
				}
				
				Logger.WriteLog(string.Format("CountryList resolver found {0} countries", _countryList.Count), Logger.LogLevel.INFO);

				result = true;
			}
			catch(Exception e)
			{
				Logger.WriteLog(e.Message, Logger.LogLevel.ERROR);
				Logger.WriteLog(e.StackTrace, Logger.LogLevel.ERROR);
			}
			
			return result;
		}

		// PUBLIC PROPERTIES

		public ArrayList CountryList
		{
			get
			{
				return _countryList;
			}
		}
	}	
}
