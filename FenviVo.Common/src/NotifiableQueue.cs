/*
 * A thread-shared queue that raises CountChanged after each enqueue and after each dequeue that
 * removes an item.
 */
using System;
using System.Collections;

namespace FenviVo.Common
{
	public class NotifiableQueue
	{
		Queue _queue = null;

		public NotifiableQueue()
		{
			_queue = Queue.Synchronized( new Queue() );
		}
		
		public event EventHandler CountChanged;

		void NotifyCountChangedEventListeners()
		{
			if( CountChanged != null )
				CountChanged( this, new EventArgs() );
		}

		public void Enqueue( object o )
		{
			lock( this )
			{
				_queue.Enqueue( o );
				// Handlers run on the calling thread while the lock on this is held.
				NotifyCountChangedEventListeners();
			}
		}

		public object Dequeue()
		{
			object o = null;
			lock( this )
			{
				// An empty queue returns null without raising the event.
				if( _queue.Count > 0 )
				{
					o = _queue.Dequeue();
					NotifyCountChangedEventListeners();
				}
			}
			return o;
		}
		
		public int Count
		{
			get
			{
				int i = 0;
				lock( this )
				{
					i = _queue.Count;
				}
				return i;
			}
		}
	}
}
