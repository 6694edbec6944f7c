using System;
using System.Collections;
using System.Threading;

namespace FenviVo.Threading
{
	public class ThreadQueue
	{
		// variables
		private Thread _thread = null;

		private Queue _queue = null;
	
		private ManualResetEvent _queueNotEmpty = new ManualResetEvent(false);

		// event
		public event EventHandler CountChanged;

		public ThreadQueue(Thread thread)
		{
			_thread = thread;
			// thread safe queue
			_queue = Queue.Synchronized(new Queue());
		}

		private void NotifyCountChangedEventListeners()
		{
			// Raise the CountChanged event
			if (CountChanged != null)
				CountChanged(this, new EventArgs());
		}
	
		public void Enqueue(ThreadMessage msg)
		{
			// Enqueue before Set so a woken reader finds the message.
			_queue.Enqueue(msg);
			NotifyCountChangedEventListeners();
			_queueNotEmpty.Set();
		}

		public bool Dequeue(out ThreadMessage msg)
		{
			msg = null;

			if (Thread.CurrentThread.Equals(_thread))
			{
				// Blocks until a message is posted; the event stays signalled once set, so it must
				// be reset below when the queue is found empty.
				_queueNotEmpty.WaitOne();

				lock(this)
				{
					// if has message then return
					if (_queue.Count > 0)	
					{
						msg = (ThreadMessage)_queue.Dequeue();
						NotifyCountChangedEventListeners();
						// if is not quit message
						return msg.ID != ThreadMessage.TM_QUIT;
					}
					else
					{
						// otherwise, wait for new thread message
						_queueNotEmpty.Reset();
						// A message enqueued between the Count check and the Reset lost its Set.
						if (_queue.Count > 0)
							_queueNotEmpty.Set();
						// Another waiter may have taken the message; reset and wait again.
						return Dequeue(out msg);
					}
				}
			}

			// Only the owning thread may take messages; any other caller gets false and a null
			// message.
			return false;
		}

		public int Count
		{
			get
			{
				return _queue.Count;
			}
		}
	}
}
