/*
 * Drives key bindings end to end: real X key presses made with xdotool pass through InputClient's
 * bindings and show up as cursor moves, log lines and commands on the video connection.
 */
using System.Drawing;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using VideoCapture.impl;
using Xunit;

namespace VideoCapture.Tests
{
	public class BindingTests
	{
		[Fact]
		public void TurnLeftOffsetsOnePacketAndIgnoreHoldsTheCursor()
		{
			Manager manager = new Manager();
			Session.bind(manager, InputClient.ACTION.LEFT, "a");
			Session.bind(manager, InputClient.ACTION.IGNORE, "i");
			using (Session session = new Session(new SensorParams(), manager))
			{
				Cursor.Position = new Point(600, 500);
				// The first packet opens the sensor connection and sets the starting yaw, so it
				// moves nothing.
				session.packet(0, 0, 0);
				// Actions count only 500 ms after the listener starts.
				Thread.Sleep(600);
				Session.xdotool("keydown a");
				session.packet(0, 0, 0);
				// With the default params the factor is 1, so 450 pixels is a 45-degree offset at
				// 10 pixels a degree.
				Session.wait(() => Cursor.Position.X == 600 - 450);
				session.packet(0, 0, 0);
				Session.xdotool("keyup a");
				Session.xdotool("keydown i");
				session.packet(5, 0, 0);
				Thread.Sleep(200);
				Session.xdotool("keyup i");
				session.packet(6, 0, 0);
				Session.wait(() => Cursor.Position.X != 600 - 450);
				// The ignored packet still stored yaw 5, so the last step is 1 degree, or 10
				// pixels, from the held position.
				Assert.Equal(600 - 450 + 10, Cursor.Position.X);
			}
		}

		/// <summary>
		/// Holds the key while one packet is read.
		/// </summary>
		private static void press(Session session, string key)
		{
			Session.xdotool("keydown " + key);
			session.packet(0, 0, 0);
			Thread.Sleep(200);
			Session.xdotool("keyup " + key);
			Thread.Sleep(400);
		}

		[Fact]
		public void CalibrationAndResetKeysReachTheClient()
		{
			Manager manager = new Manager();
			Session.bind(manager, InputClient.ACTION.CALIBRATE, "c");
			Session.bind(manager, InputClient.ACTION.MORE, "m");
			Session.bind(manager, InputClient.ACTION.LENS_RESET, "r");
			using (Session session = new Session(new SensorParams(), manager))
			using (TcpClient video = Session.connect(Manager.VIDEO_PORT))
			{
				session.packet(0, 0, 0);
				Thread.Sleep(600);
				press(session, "m");
				press(session, "c");
				session.waitForLog("msgCalibrationStep", "Screen center X");
				press(session, "m");
				Session.requestCommand(video, 1, 100);
				press(session, "c");
				session.waitForLog("msgCalibrationStep", "Screen Center Y");
				press(session, "r");
				session.waitForLog("msgCalibrationReset");
				// The test expects LENS_RESET to reach the client as REINIT with value 0.
				Session.requestCommand(video, (int)Frame.ACTION.REINIT, 0);
			}
		}

		[Fact]
		public void GrabbedKeyNamesTheButton()
		{
			// bind itself asserts that the button text becomes X, the upper-cased key.
			Session.bind(new Manager(), InputClient.ACTION.IGNORE, "x");
		}
	}
}
