using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VideoCapture.impl.network
{
	/// <summary>
	/// Listens on a port on its own thread and hands the first client to the consumer.
	/// </summary>
	public class ConnectionManager
	{
		public string name;

		private ConnectionConsumer consumer;
		private TcpListener listener;
		private TcpClient client;
		private NetworkStream stream;
		private bool ended = false;

		public ConnectionManager(ConnectionConsumer consumer, int port)
		{
			this.consumer = consumer;
			listener = new TcpListener(IPAddress.Any, port);
			listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			Thread t = new Thread(listen);
			t.IsBackground = true;
			t.Start();
		}

		private void listen()
		{
			try
			{
				lock (this)
				{
					// end() may come before this thread runs; the port is then never opened.
					if (ended) { return; }
					listener.Start();
				}
				client = listener.AcceptTcpClient();
				stream = client.GetStream();
				name = client.Client.RemoteEndPoint.ToString();
				consumer.connected(this);
			}
			catch (Exception e)
			{
				if (!ended)
				{
					consumer.notConnected(e.Message);
				}
			}
		}

		/// <summary>
		/// Fills the whole buffer, or throws when the stream ends first.
		/// </summary>
		public void read(byte[] buffer)
		{
			int offset = 0;
			while (offset < buffer.Length)
			{
				int count = stream.Read(buffer, offset, buffer.Length - offset);
				if (count <= 0)
				{
					throw new EndOfStreamException();
				}
				offset += count;
			}
		}

		/// <summary>
		/// One byte, or -1 at the end of the stream.
		/// </summary>
		public int read()
		{
			return stream.ReadByte();
		}

		public void write(byte[] data)
		{
			write(data, data.Length);
		}

		public void write(byte[] data, int count)
		{
			stream.Write(data, 0, count);
		}

		/// <summary>
		/// True while the client has sent bytes that are not read yet.
		/// </summary>
		public bool available()
		{
			return client.Available > 0;
		}

		public void end()
		{
			lock (this)
			{
				ended = true;
				if (client != null) { client.Close(); }
				listener.Stop();
			}
		}
	}
}
