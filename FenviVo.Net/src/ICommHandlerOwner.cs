namespace FenviVo.Net
{
	using FenviVo.Generic;
	using FenviVo.Threading;
	using FenviVo.Events;

	/// <summary>
	/// Interface for monitoring the lifecycle of a CommHandler instance.
	/// </summary>
	public interface ICommHandlerOwner
	{
		/// <summary>
		/// A handler calls this on its owner when it goes down; owners clear Owner before tearing a
		/// handler down themselves so it is not removed twice.
		/// </summary>
		void RemoveFromList(CommHandler commHandler);
	}

	public delegate void ConnectivityEventHandler(object sender, ConnectivityEventArgs e);
}
