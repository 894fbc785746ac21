/*
 * Runs each tracker output end to end. A Session is built from SensorParams and fed yaw, pitch and
 * roll packets. Each test then looks for the result where that output type leaves it: the screen
 * cursor, the FT_SharedMem mapped file, the NPClient registry value and a TrackIRFixer process, or
 * a UDP datagram on Manager.EXTERNAL_PORT. Results are polled with Session.wait.
 */
using System;
using System.Drawing;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;
using VideoCapture.impl;
using Xunit;

namespace VideoCapture.Tests
{
	public class TrackingTests
	{
		private static SensorParams sensorParams(SensorParams.SensorParamsType type)
		{
			return new SensorParams { type = (int)type };
		}

		/// <summary>
		/// Sends a packet and waits until the cursor has moved from where it was.
		/// </summary>
		private static Point move(Session session, float yaw, float pitch)
		{
			Point before = Cursor.Position;
			session.packet(yaw, pitch, 0);
			Session.wait(() => Cursor.Position != before);
			return new Point(Cursor.Position.X - before.X, Cursor.Position.Y - before.Y);
		}

		[Fact]
		public void MouseMovesByTheChangeOfAnglesWithScalesAndInverts()
		{
			SensorParams mouse = sensorParams(SensorParams.SensorParamsType.MOUSE);
			using (Session session = new Session(mouse))
			{
				Cursor.Position = new Point(600, 500);
				// The first packet only sets the reference angles. After it, 2 and 1 degrees give
				// 20 and 10 px, so the default is 10 px per degree.
				session.packet(0, 0, 0);
				Assert.Equal(new Point(20, 10), move(session, 2, 1));

				// Scale 10 gives factor 1.4, so 1.25 degrees of pitch is 17 px.
				mouse.xScale = 50;
				mouse.xInvert = true;
				mouse.yScale = 10;
				session.manager.inputClient.paramsChange(mouse);
				// Yaw changes by 2 degrees: 10 px per degree, times 3 for scale 50, inverted,
				// gives -60 px. Pitch changes by 1.25 degrees.
				Assert.Equal(new Point(-60, 17), move(session, 4, 2.25f));

				// From 179 to -179 degrees is 2 degrees on, not 358 back.
				move(session, 179, 1);
				// The 175 degrees of yaw just sent would push the cursor thousands of pixels off
				// screen, where Windows clamps it. It is reset so the measured step is not
				// clipped.
				Cursor.Position = new Point(600, 500);
				// Yaw moves 2 degrees again, so x is -60 px; pitch stays at 1, so y is 0.
				Assert.Equal(new Point(-60, 0), move(session, -179, 1));
			}
		}

		[Fact]
		public void FreeTrackWritesRadiansAndItsAlternativeDegrees()
		{
			foreach (SensorParams.SensorParamsType type in new[] { SensorParams.SensorParamsType.FREETRACK,
				SensorParams.SensorParamsType.FREETRACK_ALT })
			{
				SensorParams freeTrack = sensorParams(type);
				freeTrack.xScale = 25;
				using (Session session = new Session(freeTrack))
				{
					session.packet(30, -60, 10);
					FreeTrackInput.FreeTrackData data = new FreeTrackInput.FreeTrackData();
					Session.wait(() =>
					{
						using (MemoryMappedFile map = MemoryMappedFile.OpenExisting("FT_SharedMem"))
						using (MemoryMappedViewAccessor accessor = map.CreateViewAccessor())
						{
							accessor.Read(0, out data);
						}
						// A DataID above 0 shows that a frame has been written. The map is
						// reopened on each poll.
						return data.DataID > 0;
					});
					// FREETRACK is checked in radians and FREETRACK_ALT in degrees, to 4 decimal
					// places.
					float unit = type == SensorParams.SensorParamsType.FREETRACK ? (float)Math.PI / 180 : 1;
					// The packet's -60 appears here as Yaw 60, and its 30 as Pitch.
					Assert.Equal(60 * unit, data.Yaw, 4);
					Assert.Equal(30 * unit, data.Pitch, 4);
					Assert.Equal(10 * unit, data.Roll, 4);
				}
			}
		}

		[Fact]
		public void TrackIRRegistersAndRunsTheFixerWhileTracking()
		{
			SensorParams trackIR = sensorParams(SensorParams.SensorParamsType.TRACKIR);
			trackIR.trackIRFix = true;
			string key = @"HKEY_CURRENT_USER\Software\NaturalPoint\NATURALPOINT\NPClient Location";
			using (Session session = new Session(trackIR))
			{
				Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, Registry.GetValue(key, "Path", null));
				Assert.Equal(0, fixers());
			}
			// With a default of null, GetValue returns null whether the value or the whole key is
			// gone.
			Assert.Null(Registry.GetValue(key, "Path", null));
			Session.wait(() => fixers() != 0);
		}

		/// <summary>
		/// 0 while a fixer runs. Mono names every managed process after itself, so the command
		/// line is searched.
		/// </summary>
		private static int fixers()
		{
			// With -f, pgrep matches the full command line.
			return Session.run("pgrep", "-f TrackIRFixer.exe");
		}

		[Fact]
		public void ExternalSensorGetsEachPacketAsADatagram()
		{
			// The listener is bound before the session exists, so the first datagram has a
			// receiver.
			using (UdpClient external = new UdpClient(new IPEndPoint(IPAddress.Loopback, Manager.EXTERNAL_PORT)))
			using (Session session = new Session(sensorParams(SensorParams.SensorParamsType.DIYMT)))
			{
				// If no datagram arrives, Receive throws SocketException after 5 seconds instead
				// of blocking.
				external.Client.ReceiveTimeout = 5000;
				session.packet(30, -60, 10);
				IPEndPoint from = null;
				byte[] datagram = external.Receive(ref from);
				// Layout: the sensor type as Int32 at offset 0, then three Singles at offsets 4, 8
				// and 12. The packet's -60 arrives as 30 in the second.
				Assert.Equal((int)SensorParams.SensorParamsType.DIYMT, BitConverter.ToInt32(datagram, 0));
				Assert.Equal(new[] { 30f, 30f, 10f }, new[] { BitConverter.ToSingle(datagram, 4),
					BitConverter.ToSingle(datagram, 8), BitConverter.ToSingle(datagram, 12) });
			}
		}
	}
}
