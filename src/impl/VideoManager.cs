/*
 * Takes serialized streams from the shared DataPipeline on a high-priority thread and writes them
 * to the connection. Streams under 10 bytes go out raw as commands, larger ones go out with a
 * 4-byte big-endian length prefix, and oversized ones are dropped. Before every write, validate
 * reads one value from the peer, and 42 or 0 stops the session. Average frame rate and size are
 * logged about once per second.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using VideoCapture.impl.network;

namespace VideoCapture.impl {
	public class VideoManager : ConnectionConsumer {
		private Manager mng;
		private ConnectionManager connection;
		private bool fake3d = false;

		private bool active = false;
		private Thread worker;

		public VideoManager(Manager mng) {
			this.mng = mng;
		}

		public void init() {
		}

		public void connected(ConnectionManager connection) {
			this.connection = connection;
			try {
				// Unlike InputClient, this class sets active itself when the connection arrives.
				active = true;
				worker = new Thread(sendFromQueue);
				worker.Priority = ThreadPriority.Highest;
				worker.Start();
			} catch (Exception e) {
				mng.message("Connection establishing block interrupted " + e, MsgLevel.DEBUG);
				mng.forcedStop(String.Format(Localisation.getInstance().getMsg("errEstablishFail"), e.Message), false);
			}
		}

		public void notConnected(String reason) {
			mng.forcedStop(reason, false);
		}

		
		protected void sendFromQueue() {
			// frameWatch is not started until the first Restart. It reads 0 until one item has gone
			// through, so the 3-second timeout cannot fire before that.
			Stopwatch frameWatch = new Stopwatch();
			long[] stats = new long[] { 0, 0, 0 };
			MemoryStream stream = null;
			Stopwatch statCounter = new Stopwatch();
			statCounter.Start();

			DataPipeline pipeline = DataPipeline.getInstance();

			try {
				while (active) {
					stream = pipeline.takeDelivery();
					if (stream != null) {
						// The payload length is taken from Position, not Length, so a producer
						// must leave the stream positioned at the end of its data.
						long dataLen = stream.Position;

						// Streams over this size are handed back to the pipeline unsent.
						if (dataLen > 299996) {
							mng.message(Localisation.getInstance().getMsg("msgFrameTooLarge"), MsgLevel.LOW);
							pipeline.delivered(stream);
							stream = null;
							continue;
						} else if (dataLen < 10) {
							Console.WriteLine("Send cmd");
							sendCmd(stream);
						} else {
							// When the connection is not available, the frame is dropped. If more
							// than 3 s have passed since the last frame that went through, the
							// session is force-stopped.
							if (!connection.available()) {
								pipeline.delivered(stream);
								stream = null;
								if (frameWatch.ElapsedMilliseconds > 3000) {
									mng.forcedStop(Localisation.getInstance().getMsg("errDeliverFrame"), false);
								}
								continue;
							}
							send(stream);
							pipeline.delivered(stream);
							stream = null;
						}

						// stats holds total milliseconds between frames, total bytes and item
						// count; commands are counted as well.
						stats[0] += frameWatch.ElapsedMilliseconds;
						stats[1] += dataLen;
						stats[2]++;

						// Requiring stats[0] > stats[2] keeps the averaged interval at 1 ms or
						// more, so 1000 / stats[0] cannot divide by zero. Example: 30 frames over
						// 1020 ms average 34 ms, which is logged as 29 fps.
						if (statCounter.ElapsedMilliseconds > 1000
							&& stats[0] > stats[2]) {
								stats[0] /= stats[2];
								stats[1] /= stats[2];
								mng.message($"{1000 / stats[0]}fps, {stats[1] / 1024}Kb",
									MsgLevel.LOW);
								stats[0] = 0;
								stats[1] = 0;
								stats[2] = 0;
								statCounter.Restart();
							}

						frameWatch.Restart();
					}
				}
			} catch (Exception e) {
				if (active) {
					mng.forcedStop(Localisation.getInstance().getMsg("errDeliverFrame"), false);
					mng.message("Could not deliver frame to client " + e, MsgLevel.DEBUG);
				}
			} finally {
				if (stream != null) {
					stream.Dispose();
				}
			}
		}

		protected void sendCmd(MemoryStream stream) {
			if (validate()) {
				connection.write(stream.ToArray());
			}
		}

		protected void send(MemoryStream stream) {
			if (validate()) {
				// GetBytes(long) gives 8 bytes; reversing the first four puts the low 32 bits in
				// big-endian order on a little-endian machine. Example: 1000 bytes gives 00 00 03
				// E8.
				byte[] intVal = BitConverter.GetBytes(stream.Position);
				byte[] sendVal = new byte[4];
				for (int i = 0; i < 4; i++) {
					sendVal[3 - i] = intVal[i];
				}
				connection.write(sendVal);
				connection.write(stream.ToArray(), (int)stream.Position);
			}
		}

		protected bool validate() {
			bool needSend = true;
			// Blocks for one value from the peer before each write, so each frame or command is
			// paced by the client's requests.
			int ret = connection.read();
			if (ret == 42 || ret == 0) {
				if (active) {
					mng.forcedStop(Localisation.getInstance().getMsg("errClientStoppedRequesting"), false);
				}
				needSend = false;
			}
			return needSend;
		}

		public void end() {
			if (active) {
				active = false;

				mng.message("Stopping video", MsgLevel.DEBUG);
				if (connection != null) {
					connection.end();
				}
				if (worker != null && worker.IsAlive) {
					// Waits a fixed 100 ms for the sender to notice that active is false instead
					// of joining the thread.
					Thread.Sleep(100);
					worker = null;
				}
				mng.message("Video stopped", MsgLevel.DEBUG);
			}
		}
	}
}
