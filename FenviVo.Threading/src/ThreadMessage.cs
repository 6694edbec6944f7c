/*
 * Wraps a fixed numeric ID; ThreadQueue.Dequeue returns false when the ID equals TM_QUIT.
 */
namespace FenviVo.Threading
{
	public class ThreadMessage
	{
		// constants
		public const uint TM_QUIT = 1;

		public const uint TM_USER = 1000;

		// variables
		private uint _id = 0;

		public ThreadMessage(uint id)
		{
			_id = id;
		}

		public uint ID
		{
			get { return _id; }
		}
	}
}
