using System;
using System.IO;
using System.Net;
using System.Text;

namespace FenviVo.Generic
{
	/// <summary>
	/// The program's log: timestamped lines appended to the file given to OpenLog, and posted to
	/// Url when one is set. A line is written when its level shares a bit with the mask set through
	/// Type, made of LogLevel bits: ERROR, LOW (socket diagnostics), INFO and HIGH (lifecycle).
	/// </summary>
	public static class Logger
	{
		public enum LogLevel : ulong
		{
			ERROR = 1,
			LOW = 4,
			INFO = 8,
			HIGH = 128,
			ALL = ulong.MaxValue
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
			WriteLog(message, LogLevel.ALL);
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

		public static void WriteLog(string format, LogLevel level, params object[] args)
		{
			WriteLog(String.Format(format, args), (ulong)level);
		}

		public static void WriteLog(string message, LogLevel level) { WriteLog(message, (ulong)level); }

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
