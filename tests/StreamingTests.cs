/*
 * Checks the program end to end on the real ports and the shared DataPipeline, which is why the
 * assembly attribute turns off parallel tests. It covers the window opening, frames and commands
 * reaching a client, a waiting frame being replaced, and a session stopping and starting again.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using VideoCapture;
using VideoCapture.impl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VideoCapture.Tests
{
	public class StreamingTests
	{
		[Fact]
		public void TheProgramOpensItsWindow()
		{
			Process program = Process.Start("mono", "VideoCapture.exe");
			try
			{
				// xdotool search exits with 0 once a window titled exactly VideoCapture exists.
				Session.wait(() => Session.run("xdotool", "search --name ^VideoCapture$") == 0, 10000);
			}
			finally
			{
				program.Kill();
			}
		}

		[Fact]
		public void StreamsFramesAndCommandsUntilTheClientSendsZero()
		{
			using (Session session = new Session(new SensorParams()))
			using (TcpClient video = Session.connect(Manager.VIDEO_PORT))
			{
				byte[] item = Session.request(video);
				// FF D8 opens every JPEG file.
				Assert.True(item.Length > 2 && item[0] == 0xFF && item[1] == 0xD8);

				MemoryStream large = new MemoryStream();
				large.Write(new byte[299997], 0, 299997);
				// The program logs this item as too large, and the next request returns a
				// different item.
				DataPipeline.getInstance().deliver(large);
				session.waitForLog("msgFrameTooLarge");
				Assert.NotEqual(299997, Session.request(video).Length);

				session.manager.sendCmd(5, 100);
				Session.requestCommand(video, 5, 100);
				// Keeps requesting until a log line containing fps appears.
				while (!session.log.ToString().Contains("fps, "))
				{
					Session.request(video);
				}

				video.GetStream().WriteByte(0);
				session.waitForLog("errClientStoppedRequesting");
				Assert.False(session.manager.isRunning());
			}
		}

		[Fact]
		public void AWaitingFrameIsReplacedButCommandsAreKept()
		{
			DataPipeline pipeline = DataPipeline.getInstance();
			// Drains whatever earlier tests left in the shared queue.
			while (pipeline.takeDelivery() != null) { }
			MemoryStream[] items = new MemoryStream[4];
			for (int i = 0; i < 4; i++)
			{
				items[i] = pipeline.emptyStream();
				// Even items are 6-byte commands and odd ones 20-byte frames; delivering item 3
				// removes the waiting item 1 and recycles it, so 0, 2 and 3 remain.
				items[i].Write(new byte[i % 2 == 0 ? 6 : 20], 0, i % 2 == 0 ? 6 : 20);
				pipeline.deliver(items[i]);
			}
			Assert.Same(items[0], pipeline.takeDelivery());
			Assert.Same(items[2], pipeline.takeDelivery());
			Assert.Same(items[3], pipeline.takeDelivery());
			// Returns null after waiting about 100 ms on the empty queue.
			Assert.Null(pipeline.takeDelivery());
		}

		[Fact]
		public void StopsWhenTheClientRequestsNothingFor3Seconds()
		{
			using (Session session = new Session(new SensorParams()))
			using (TcpClient video = Session.connect(Manager.VIDEO_PORT))
			{
				Session.request(video);
				session.waitForLog("errDeliverFrame", 5000);
				Assert.False(session.manager.isRunning());
			}
		}

		[Fact]
		public void StartsAgainAfterAStopAndAfterAForcedStop()
		{
			Manager manager = new Manager();
			manager.start(new SensorParams());
			manager.stop();
			using (Session session = new Session(new SensorParams(), manager))
			{
				// A closed sensor connection ends the session, with errStoppedListeningSensor
				// logged.
				Session.connect(Manager.SENSOR_PORT).Close();
				session.waitForLog("errStoppedListeningSensor");
				Assert.False(manager.isRunning());

				manager.start(new SensorParams());
				using (TcpClient video = Session.connect(Manager.VIDEO_PORT))
				{
					Assert.True(Session.request(video).Length > 2);
				}
			}
		}
	}
}
