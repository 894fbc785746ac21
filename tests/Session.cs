using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VideoCapture.Tests
{
	/// <summary>
	/// A started Manager with its log collected, and the phone's side of both connections.
	/// </summary>
	public class Session : IDisposable
	{
		public Manager manager;
		public StringBuilder log = new StringBuilder();
		private TcpClient sensor;

		public Session(SensorParams sensorParams, Manager manager = null)
		{
			this.manager = manager ?? new Manager();
			this.manager.logged += text => { lock (log) { log.AppendLine(text); } };
			this.manager.start(sensorParams);
		}

		public void Dispose()
		{
			manager.stop();
			if (sensor != null) { sensor.Close(); }
		}

		public void waitForLog(string key, params object[] args)
		{
			string text = String.Format(Localisation.getInstance().getMsg(key), args);
			wait(() => { lock (log) { return log.ToString().Contains(text); } });
		}

		public static void wait(Func<bool> condition, int milliseconds = 5000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition() && watch.ElapsedMilliseconds < milliseconds)
			{
				Thread.Sleep(20);
			}
			Assert.True(condition());
		}

		/// <summary>
		/// Sends one 25-byte sensor packet, connecting on the first.
		/// </summary>
		public void packet(float yaw, float pitch, float roll)
		{
			if (sensor == null) { sensor = connect(Manager.SENSOR_PORT); }
			byte[] data = new byte[25];
			BitConverter.GetBytes(yaw).CopyTo(data, 13);
			BitConverter.GetBytes(pitch).CopyTo(data, 17);
			BitConverter.GetBytes(roll).CopyTo(data, 21);
			sensor.GetStream().Write(data, 0, 25);
		}

		/// <summary>
		/// Connects once the listener, started on its own thread, takes clients.
		/// </summary>
		public static TcpClient connect(int port)
		{
			TcpClient client = null;
			wait(() =>
			{
				try { client = client ?? new TcpClient("127.0.0.1", port); }
				catch (SocketException) { }
				return client != null;
			});
			return client;
		}

		/// <summary>
		/// Requests one item and reads its big-endian length and its bytes.
		/// </summary>
		public static byte[] request(TcpClient video)
		{
			NetworkStream stream = video.GetStream();
			stream.WriteByte(1);
			byte[] item = new BinaryReader(stream).ReadBytes(4);
			return new BinaryReader(stream).ReadBytes((item[0] << 24) | (item[1] << 16) | (item[2] << 8) | item[3]);
		}

		public static void requestCommand(TcpClient video, int action, int value)
		{
			for (int i = 0; i < 50; i++)
			{
				byte[] item = request(video);
				if (item.Length == 2 && item[0] == action && item[1] == value) { return; }
			}
			Assert.Fail("No command " + action + " " + value);
		}

		/// <summary>
		/// Binds the action to an X key, pressed with xdotool until the button shows its name.
		/// </summary>
		public static void bind(Manager manager, InputClient.ACTION action, string key)
		{
			Button button = new Button();
			manager.inputClient.grabAction(button, action);
			xdotool("keydown " + key);
			wait(() => button.Text == key.ToUpper());
			xdotool("keyup " + key);
		}

		public static void xdotool(string args)
		{
			run("xdotool", args);
		}

		public static int run(string file, string args)
		{
			Process process = Process.Start(file, args);
			process.WaitForExit();
			return process.ExitCode;
		}
	}
}
