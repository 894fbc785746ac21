using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace VideoCapture.impl
{
	/// <summary>
	/// Queues frames and commands for the VideoManager and keeps sent frame streams for reuse.
	/// A stream under 10 bytes is a command; any other is a frame.
	/// </summary>
	public class DataPipeline
	{
		private static readonly DataPipeline instance = new DataPipeline();

		private readonly List<MemoryStream> queue = new List<MemoryStream>();
		private readonly Stack<MemoryStream> empty = new Stack<MemoryStream>();

		public static DataPipeline getInstance()
		{
			return instance;
		}

		/// <summary>
		/// An emptied stream to write a frame into.
		/// </summary>
		public MemoryStream emptyStream()
		{
			lock (this)
			{
				return empty.Count > 0 ? empty.Pop() : new MemoryStream();
			}
		}

		/// <summary>
		/// Queues a frame or command. A frame still waiting is replaced by the newer one, so frames
		/// do not pile up while no client reads them; commands are never dropped.
		/// </summary>
		public void deliver(MemoryStream stream)
		{
			lock (this)
			{
				if (stream.Position >= 10)
				{
					MemoryStream waiting = queue.Find(s => s.Position >= 10);
					if (waiting != null)
					{
						queue.Remove(waiting);
						delivered(waiting);
					}
				}
				queue.Add(stream);
				Monitor.Pulse(this);
			}
		}

		/// <summary>
		/// The next queued stream, or null when none comes within about 100 ms.
		/// </summary>
		public MemoryStream takeDelivery()
		{
			lock (this)
			{
				if (queue.Count == 0)
				{
					Monitor.Wait(this, 100);
				}
				if (queue.Count == 0)
				{
					return null;
				}
				MemoryStream stream = queue[0];
				queue.RemoveAt(0);
				return stream;
			}
		}

		/// <summary>
		/// Takes a frame stream back for reuse.
		/// </summary>
		public void delivered(MemoryStream stream)
		{
			lock (this)
			{
				stream.SetLength(0);
				empty.Push(stream);
			}
		}
	}
}
