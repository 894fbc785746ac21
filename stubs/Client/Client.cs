// Stand-in for the phone VR viewer app: sends head-tracking packets on the sensor port, requests
// frames and commands on the video port, prints what it got and keeps the last frame as frame.jpg.
// Usage: Client HOST VIDEO_PORT SENSOR_PORT COUNT [yaw,pitch,roll ...]
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Client
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			TcpClient video = new TcpClient(args[0], int.Parse(args[1]));
			TcpClient sensor = new TcpClient(args[0], int.Parse(args[2]));
			int count = int.Parse(args[3]);
			Thread sender = new Thread(delegate ()
			{
				try
				{
					for (int i = 4; i < args.Length; i++)
					{
						// 25 bytes a packet: yaw, pitch and roll as little-endian floats at 13, 17, 21.
						string[] angles = args[i].Split(',');
						byte[] packet = new byte[25];
						for (int a = 0; a < 3; a++)
						{
							BitConverter.GetBytes(float.Parse(angles[a])).CopyTo(packet, 13 + 4 * a);
						}
						sensor.GetStream().Write(packet, 0, packet.Length);
						Thread.Sleep(100);
					}
				}
				catch (IOException)
				{
					// The program closed the connection; the video side says so.
				}
			});
			sender.Start();

			NetworkStream stream = video.GetStream();
			try
			{
				for (int n = 0; n < count; n++)
				{
					// One request byte before every item; then a big-endian length and the item.
					stream.WriteByte(1);
					byte[] item = read(stream, 4);
					item = read(stream, (item[0] << 24) | (item[1] << 16) | (item[2] << 8) | item[3]);
					if (item.Length == 2)
					{
						Console.WriteLine("command " + item[0] + " " + item[1]);
					}
					else
					{
						Console.WriteLine("frame " + item.Length + " bytes");
						File.WriteAllBytes("frame.jpg", item);
					}
				}
				stream.WriteByte(0);
			}
			catch (IOException)
			{
				Console.WriteLine("the program closed the connection");
			}
			sender.Join();
			video.Close();
			sensor.Close();
		}

		private static byte[] read(NetworkStream stream, int length)
		{
			byte[] buffer = new byte[length];
			for (int offset = 0; offset < length;)
			{
				int count = stream.Read(buffer, offset, length - offset);
				if (count <= 0)
				{
					throw new EndOfStreamException();
				}
				offset += count;
			}
			return buffer;
		}
	}
}
