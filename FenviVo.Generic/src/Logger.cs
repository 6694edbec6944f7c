using System;
using System.IO;
using System.Net;
using System.Text;

namespace FenviVo.Generic
{
	/// <summary>
	/// Level of the socket diagnostics (the bit of value 4 in the mask).
	/// </summary>
	public enum errorlevel : ulong
	{
		diagnostics = 4
	}

	/// <summary>
	/// The program's log: timestamped lines appended to the file given to OpenLog, and posted to
	/// Url when one is set. A line is written when its level shares a bit with the mask set through
	/// Type (1 errors, 4 socket diagnostics, 8 info, 128 lifecycle).
	/// </summary>
	public static class Logger
	{
		public enum tracelevel : ulong
		{
			LOW = 4,
			HIGH = 128,
			ALL = ulong.MaxValue
		}

		public enum eLogLevel : ulong
		{
			lError = 1
		}

		public enum LOGLEVEL : ulong
		{
			LOGLEVEL_INFO = 8,
			LOGLEVEL_ERROR = 1
		}

		public enum LogLevel : ulong
		{
			INFO = 8
		}

		// variables
		private static object _lock = new object();
		private static StreamWriter _writer = null;
		private static ulong _type = ulong.MaxValue;
		private static string _url = "";

		public static ulong Type
		{
			get { return _type; }
			set { _type = value; }
		}

		public static string Url
		{
			get { return _url; }
			set { _url = value == null ? "" : value; }
		}

		public static void OpenLog(string file, string header)
		{
			lock (_lock)
			{
				CloseLog();
				try
				{
					_writer = new StreamWriter(file, true, Encoding.UTF8);
					_writer.AutoFlush = true;
					if (header != null)
						_writer.WriteLine(header);
				}
				catch (Exception)
				{
					_writer = null;
				}
			}
		}

		public static void CloseLog()
		{
			lock (_lock)
			{
				if (_writer != null)
				{
					_writer.Close();
					_writer = null;
				}
			}
		}

		public static void WriteLog(string message)
		{
			WriteLog(message, tracelevel.ALL);
		}

		public static void WriteLog(string message, ulong level)
		{
			if ((level & _type) == 0)
				return;

			string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message);
			lock (_lock)
			{
				try
				{
					if (_writer != null)
						_writer.WriteLine(line);
				}
				catch (Exception) { }
			}
			if (_url.StartsWith("http"))
				Post(line);
		}

		public static void WriteLog(string format, ulong level, params object[] args)
		{
			WriteLog(String.Format(format, args), level);
		}

		public static void WriteLog(string message, tracelevel level) { WriteLog(message, (ulong)level); }

		public static void WriteLog(string message, eLogLevel level) { WriteLog(message, (ulong)level); }

		public static void WriteLog(string message, LOGLEVEL level) { WriteLog(message, (ulong)level); }

		public static void WriteLog(string message, LogLevel level) { WriteLog(message, (ulong)level); }

		public static void WriteLog(string message, errorlevel level) { WriteLog(message, (ulong)level); }

		private static void Post(string line)
		{
			try
			{
				WebClient request = new WebClient();
				request.Headers.Add("Content-Type", "application/x-www-form-urlencoded; charset=UTF-8");
				request.UploadData(_url, "POST", Encoding.UTF8.GetBytes("log=" + Uri.EscapeDataString(line)));
			}
			catch (Exception) { }
		}
	}
}
