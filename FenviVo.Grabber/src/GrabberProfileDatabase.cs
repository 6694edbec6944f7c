/*
 * Stores the grabber profile list as XML. Load reads each profile element into a GrabberProfile,
 * filling absent settings with the values passed beside each name. Save builds the whole document
 * from a list and overwrites the file. Both use the shared element names and the same formats:
 * Guid upper-case, mode as its byte value, On and Off as invariant HH:mm:ss. Errors are printed to
 * the console and never thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Xml;
using FenviVo.Common;
using FenviVo.Net;
using FenviVo.Generic;

namespace FenviVo.Grabber
{
	/// <summary>
	/// Reads and writes grabber profiles as one XML file: a "fenvivo" root holding one
	/// "grabber_profile" element per profile, each with one child element per setting.
	/// </summary>
	public class GrabberProfileDatabase
	{
		private const string NODE_FENVIVO = "fenvivo";
		private const string NODE_GRABBER_PROFILE = "grabber_profile";
		private const string NODE_ALIAS = "alias";
		private const string NODE_GUID = "guid";
		private const string NODE_ENCODER_PROFILE = "encoder_profile";
		private const string NODE_ID = "id";
		private const string NODE_GRABBER = "grabber";
		private const string NODE_AUDIO_ON = "audio_on";
		private const string NODE_AUDIO_DEVICE = "audio_device";
		private const string NODE_NOTIFY_ON_MOTION = "notify_on_motion";
		private const string NODE_MOTION_DETECTION_SENSITIVITY = "motion_detection_sensitivity";
		private const string NODE_MIN_MOTION_ALERT_INTERVAL = "min_motion_alert_interval";
		private const string NODE_ACTIVATE_CAPTURE_ON_MOTION_DETECT = "act_capture_on_motion_detection";
		private const string NODE_CAPTURE_LENGTH = "capture_length";
		private const string NODE_ON = "on";
		private const string NODE_OFF = "off";
		private const string NODE_ALWAYS_ON = "always_on";
		private const string NODE_SAVE_CAPTURE = "save_capture";
		private const string NODE_CAPTURE_DIR = "capture_dir";
		private const string NODE_MODE = "mode";
		private const string NODE_PUBLIC = "public";
		private const string NODE_MIN_FREE_DRIVE_SPACE_MB = "min_free_drive_space_mb";

		/// <summary>
		/// Used as given; a bare name such as PROFILE_DB_FILE resolves against the working
		/// directory.
		/// </summary>
		private string _file = "";		

		public GrabberProfileDatabase(string file)
		{
			_file = file;
		}

		/// <summary>
		/// A missing file gives an empty list; if reading fails partway the error is printed and
		/// the profiles parsed so far are still returned, so a damaged file can yield a partial
		/// list.
		/// </summary>
		public ArrayList Load()
		{
			ArrayList profiles = new ArrayList();

			if (File.Exists(_file))
			{
				try
				{
                    XmlDocument doc = new XmlDocument();                    
                    // With no resolver, external resources the file refers to are not fetched
                    // while loading.
                    doc.XmlResolver = null;
                    doc.Load(_file);

                    // Only grabber_profile elements directly under the fenvivo root are read;
                    // anything elsewhere is ignored.
                    XmlNodeList allChildren = doc.SelectNodes("/" + NODE_FENVIVO + "/" + NODE_GRABBER_PROFILE);

                    foreach (XmlNode node in allChildren)
                    {
                        GetXmlNodeData(node, NODE_ENCODER_PROFILE);

                        {
                            // Absent elements take the values passed beside their names: 100 MB
                            // free space, id -1, mode 0, audio on with the "Default" device,
                            // sensitivity 5, alert interval and capture length 1, the other flags
                            // off.
                            GrabberProfile profile = new GrabberProfile(Generic.Util.GetXmlNodeData(node, NODE_GUID),
                                                                        Generic.Util.GetXmlNodeData(node, NODE_ALIAS),
                                                                        Generic.Util.GetXmlNodeData(node, NODE_MIN_FREE_DRIVE_SPACE_MB, 100),
                                                                        Generic.Util.GetXmlNodeData(node, NODE_SAVE_CAPTURE, false),
                                                                        Generic.Util.GetXmlNodeData(node, NODE_CAPTURE_DIR),
                                                                        Generic.Util.GetXmlNodeData(node, NODE_ID, -1),
                                                                        Generic.Util.GetXmlNodeData(node, NODE_GRABBER),
                                                                        (eGrabberMode)Generic.Util.GetXmlNodeData(node, NODE_MODE, (byte)0),
                                                                        Generic.Util.GetXmlNodeData(node, NODE_PUBLIC, false),
                                                                        Generic.Util.GetXmlNodeData(node, NODE_AUDIO_ON, true),
                                                                        Generic.Util.GetXmlNodeData(node, NODE_AUDIO_DEVICE, "Default"),
                                                                        new MotionSettings(Generic.Util.GetXmlNodeData(node, NODE_NOTIFY_ON_MOTION, false),
                                                                                           Generic.Util.GetXmlNodeData(node, NODE_MOTION_DETECTION_SENSITIVITY, 5),
                                                                                           Generic.Util.GetXmlNodeData(node, NODE_MIN_MOTION_ALERT_INTERVAL, 1),
                                                                                           Generic.Util.GetXmlNodeData(node, NODE_ACTIVATE_CAPTURE_ON_MOTION_DETECT, false),
                                                                                           Generic.Util.GetXmlNodeData(node, NODE_CAPTURE_LENGTH, 1)));
                            // The schedule: on and off as times of day; a profile without one is
                            // always on.
                            profile.On = DateTime.Parse(Generic.Util.GetXmlNodeData(node, NODE_ON, "00:00:00"), System.Globalization.CultureInfo.InvariantCulture);
                            // Parsing HH:mm:ss gives today's date at that time, and only hour,
                            // minute and second matter later; with both left at 00:00:00 the
                            // window is empty, so such a profile runs only through AlwaysOn, whose
                            // fallback is true.
                            profile.Off = DateTime.Parse(Generic.Util.GetXmlNodeData(node, NODE_OFF, "00:00:00"), System.Globalization.CultureInfo.InvariantCulture);
                            profile.AlwaysOn = Generic.Util.GetXmlNodeData(node, NODE_ALWAYS_ON, true);
                            profiles.Add(profile);
                        }
                    }
                }
				catch(Exception e)
				{                    
                    Console.WriteLine("### "+e.Message);
				}
			}

			return profiles;
		}

		/// <summary>
		/// The document is built in memory before the file is opened, so an exception while
		/// building leaves the old file untouched; once writing starts the file is replaced.
		/// Returns false after printing any error.
		/// </summary>
		public bool Save(ArrayList profiles)
		{
            try
            {
                XmlDocument doc = new XmlDocument();

                // Each save starts from an empty root, so profiles dropped from the list vanish
                // from the file.
                doc.LoadXml("<" + NODE_FENVIVO + "></" + NODE_FENVIVO + ">");

                XmlElement node;
                XmlNode current;



                foreach (GrabberProfile gp in profiles)
                {
                    node = doc.CreateElement(NODE_GRABBER_PROFILE);
                    doc.DocumentElement.AppendChild(node);

                    current = node;

                    node = doc.CreateElement(NODE_GUID);
                    // Upper-case text, the same form GrabControl uses as the grabber key.
                    node.InnerText = gp.Guid.ToString().ToUpper();
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_ALIAS);
                    node.InnerText = gp.Alias;
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_MIN_FREE_DRIVE_SPACE_MB);
                    node.InnerText = gp.MinFreeDriveSpaceMB.ToString();
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_SAVE_CAPTURE);
                    // bool.ToString writes True or False, and the other flags below are written
                    // the same way.
                    node.InnerText = gp.SaveCapture.ToString();
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_CAPTURE_DIR);
                    node.InnerText = gp.CaptureDir;
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_PUBLIC);
                    node.InnerText = gp.Public.ToString();
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_MODE);
                    // Written as its byte number, the form Load casts back to eGrabberMode.
                    node.InnerText = ((byte)gp.Mode).ToString();
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_ID);
                    node.InnerText = gp.ID.ToString();
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_GRABBER);
                    node.InnerText = gp.Grabber;
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_AUDIO_ON);
                    node.InnerText = gp.AudioOn.ToString();
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_AUDIO_DEVICE);
                    node.InnerText = gp.AudioDevice;
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_NOTIFY_ON_MOTION);
                    node.InnerText = gp.MotionSettings.NotifyOnMotion.ToString();
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_MOTION_DETECTION_SENSITIVITY);
                    node.InnerText = gp.MotionSettings.MotionDetectionSensitivity.ToString();
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_MIN_MOTION_ALERT_INTERVAL);
                    node.InnerText = gp.MotionSettings.MinMotionDetectionInterval.ToString();
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_ACTIVATE_CAPTURE_ON_MOTION_DETECT);
                    node.InnerText = gp.MotionSettings.ActivateCaptureOnMotionDetection.ToString();
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_CAPTURE_LENGTH);
                    node.InnerText = gp.MotionSettings.CaptureLength.ToString();
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_ON);
                    // Invariant HH:mm:ss leaves the date out and matches the invariant parse in
                    // Load whatever the machine's culture.
                    node.InnerText = gp.On.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_OFF);
                    node.InnerText = gp.Off.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    current.AppendChild(node);

                    node = doc.CreateElement(NODE_ALWAYS_ON);
                    node.InnerText = gp.AlwaysOn.ToString();
                    current.AppendChild(node);
                }

                // Creates or overwrites the file as UTF-8; disposing the writer closes the file
                // even if doc.Save throws.
                using (XmlTextWriter xtw = new XmlTextWriter(_file, Encoding.UTF8))
                {
                    doc.Save(xtw);
                }

                return true;

            }
            catch (Exception e)
            {
                Console.WriteLine("### "+e.Message);

                return false;
            }
		}

        /// <summary>
        /// Returns the inner text only when the path matches exactly one node; no match or several
        /// matches give an empty string.
        /// </summary>
        private string GetXmlNodeData(XmlNode doc, string nodePath)
        {
            string value = "";
            XmlNodeList xmlNodeList = doc.SelectNodes(nodePath);
            if (xmlNodeList != null && xmlNodeList.Count == 1)//<xxx></xxx>
            {
                value = xmlNodeList.Item(0).InnerText;
            }
            return value;
        }
	}
}
