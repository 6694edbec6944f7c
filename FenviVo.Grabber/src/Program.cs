using System;
using System.Windows.Forms;
using FenviVo.Events;
using FenviVo.Net;

namespace FenviVo.Grabber
{
	/// <summary>
	/// Starts the grabber: the main window listens to GrabControl before it is initialised, so
	/// it hears the first state, and GrabControl is destroyed once the window has closed.
	/// </summary>
	public class Program
	{
		[STAThread]
		public static void Main( string[] args )
		{
			GrabControl grabControl = GrabControl.GetInstance();

			MainForm form = new MainForm( grabControl );
			grabControl.UIReflectionRequired += new UICallbackEventHandler( form.OnUIReflectionRequired );
			grabControl.ConnectivityChanged += new ConnectivityEventHandler( form.OnConnectivityChanged );

			grabControl.Init();

			Application.Run( form );

			GrabControl.DestroyInstance();
		}
	}
}
