using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using VideoCapture.impl;
using VideoCapture.impl.network;

namespace VideoCapture
{
	/// <summary>
	/// Starts and stops a session: the screen capture, the video connection and head tracking.
	/// </summary>
	public class Manager
	{
		public const int VIDEO_PORT = 10880;
		public const int SENSOR_PORT = 10881;
		public const int EXTERNAL_PORT = 10882;

		public event Action<string> logged;
		public event Action stopped;

		public InputClient inputClient;
		private VideoManager videoManager;
		private ConnectionManager videoConnection;
		private ConnectionManager sensorConnection;
		private Thread capture = null;

		public Manager()
		{
			inputClient = new InputClient(this);
			videoManager = new VideoManager(this);
		}

		public bool isRunning()
		{
			return capture != null;
		}

		public void start(SensorParams sensorParams)
		{
			// A listener that fails at once stops the session from its own thread; the lock keeps
			// that stop waiting until both connections exist.
			lock (this)
			{
				message("Waiting for the client on ports " + VIDEO_PORT + " and " + SENSOR_PORT, MsgLevel.LOW);
				inputClient.init(sensorParams, EXTERNAL_PORT);
				videoManager.init();
				capture = new Thread(captureScreen);
				capture.IsBackground = true;
				videoConnection = new ConnectionManager(videoManager, VIDEO_PORT);
				sensorConnection = new ConnectionManager(inputClient, SENSOR_PORT);
				capture.Start();
			}
		}

		/// <summary>
		/// A second stop, such as the sensor listener's when the video side stops the session,
		/// waits until the first one has ended everything. True when this call stopped it.
		/// </summary>
		public bool stop()
		{
			lock (this)
			{
				if (capture == null) { return false; }
				// The capture ends its current copy first: a copy cut off by the program's exit
				// crashes it.
				Thread ending = capture;
				capture = null;
				ending.Join();
				videoManager.end();
				inputClient.end();
				videoConnection.end();
				sensorConnection.end();
				message("Stopped", MsgLevel.LOW);
			}
			stopped?.Invoke();
			return true;
		}

		/// <summary>
		/// The reason is logged only by the stop that ended the session: the other side's
		/// connection breaking as a result is no news.
		/// </summary>
		public void forcedStop(string reason, bool userTriggered)
		{
			if (stop())
			{
				message(reason, MsgLevel.HIGH);
			}
		}

		public void message(string text, MsgLevel level)
		{
			Console.WriteLine(level + ": " + text);
			if (level != MsgLevel.DEBUG)
			{
				logged?.Invoke(text);
			}
		}

		/// <summary>
		/// Queues a command for the client: length 2 big-endian, then the action and its value.
		/// </summary>
		public void sendCmd(int action, int value)
		{
			MemoryStream stream = new MemoryStream();
			stream.Write(new byte[] { 0, 0, 0, 2, (byte)action, (byte)value }, 0, 6);
			DataPipeline.getInstance().deliver(stream);
		}

		/// <summary>
		/// Copies the primary screen as JPEG into the pipeline about 30 times a second until this
		/// thread is no longer the session's capture.
		/// </summary>
		private void captureScreen()
		{
			DataPipeline pipeline = DataPipeline.getInstance();
			Rectangle bounds = Screen.PrimaryScreen.Bounds;
			using (Bitmap bitmap = new Bitmap(bounds.Width, bounds.Height))
			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				while (capture == Thread.CurrentThread)
				{
					graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
					MemoryStream stream = pipeline.emptyStream();
					bitmap.Save(stream, ImageFormat.Jpeg);
					pipeline.deliver(stream);
					Thread.Sleep(33);
				}
			}
		}
	}
}
