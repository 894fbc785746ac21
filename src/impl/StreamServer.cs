/*
 * Serves encoded frames to a single TCP client using a small byte-level protocol. init starts the
 * listener and an establish thread, which accepts one client, sends a one-byte fake3d flag, reads
 * one request byte and reports it to Manager. That thread then starts sendFromQueue, which takes
 * MemoryStreams from DataPipeline, waits for a request byte before sending each frame, and hands
 * every stream back for reuse. dispose clears active to end the loop and closes the stream, client
 * and listener; when the user triggers it, it first sends four zero bytes and reads a reply.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;






namespace VideoCapture.impl
{
    internal class StreamServer
    {
        TcpListener server;
        NetworkStream netStream;
        TcpClient tcpClient = null;
        readonly Manager mng;
        Thread clientThread;
        DataPipeline dataPipeline;
        /// <summary>
        /// Read by the send loop on its own thread; dispose sets it false and sendFromQueue sets it
        /// true when it starts.
        /// </summary>
        bool active = true;
        int port;
        /// <summary>
        /// Each entry is {milliseconds since previous frame, frame bytes}.
        /// </summary>
        List<long[]> stats = new List<long[]>();
        Stopwatch frameWatch = new Stopwatch();

        public StreamServer(Manager mng)
        {
            this.mng = mng;
        }

        public void dispose(bool userTriggered)
        {
            active = false;
            mng.message("Disconnecting streaming server", MsgLevel.DEBUG);
            if (userTriggered)
            {
                try
                {
                    // Four zero bytes go out before closing, then one reply byte is awaited; any
                    // error, including netStream still being null, is swallowed.
                    netStream.Write(new byte[4], 0, 4);
                    netStream.Flush();
                    waitForDeliveryRequest();
                }
                catch (Exception) { }
            }
            if (netStream != null)
            {
                try
                {
                    netStream.Close();
                }
                catch (Exception) { }
            }
            netStream = null;
            if (tcpClient != null)
            {
                try
                {
                    tcpClient.Close();
                }
                catch (Exception) { }
            }
            if (server != null)
            {
                try
                {
                    // Stopping the listener makes a pending AcceptTcpClient in establish throw,
                    // and establish then returns because active is already false.
                    server.Stop();
                }
                catch (Exception) { }
            }
            mng.message("Streaming server disconnected", MsgLevel.DEBUG);
        }

        public void init(string ip, int port, bool fake3d)
        {
            this.port = port;
            try
            {
                // A malformed ip or a port already in use throws here and is routed to forcedStop.
                server = new TcpListener(IPAddress.Parse(ip), port);
                server.Start();
                dataPipeline = DataPipeline.getInstance();
                clientThread = new Thread(establish);
                // fake3d is boxed into the thread argument and unboxed in establish.
                clientThread.Start(fake3d);
            }
            catch (Exception e)
            {
                mng.forcedStop("Network error starting server " + e.Message, false);
            }
        }

        private void establish(Object fake3d)
        {
            try
            {
                mng.message("Waiting for client at port " + port, MsgLevel.HIGH);
                mng.message("-", MsgLevel.LOW);
                // Perform a blocking call to accept requests.
                tcpClient = server.AcceptTcpClient();
                netStream = tcpClient.GetStream();
                // Sends 1 for fake3d and 0 otherwise.
                netStream.WriteByte((byte)((bool)fake3d ? 1 : 0));
                int request = waitForDeliveryRequest();
                mng.message("Handshaked " + request, MsgLevel.DEBUG);
                mng.clientConnected(request);
            }
            catch (Exception e)
            {
                mng.message("Connection establishing block interrupted " + e, MsgLevel.DEBUG);
                // Returns early only once dispose has cleared active; otherwise the send thread is
                // started even after a failure.
                if (!active) return;
            }
            Thread stream = new Thread(sendFromQueue);
            stream.Start();
        }

        /// <summary>
        /// Returns the byte read (0 to 255), -1 when the stream has ended, or 0 when the read
        /// threw.
        /// </summary>
        private int waitForDeliveryRequest()
        {
            int request = 0;
            try
            {
                request = netStream.ReadByte();
            }
            catch (Exception e) { mng.message("CheckDelivered exception " + e, MsgLevel.DEBUG); }
            return request;
        }

        private void sendFromQueue()
        {
            active = true;
            frameWatch.Restart();
            MemoryStream stream = null;
            try
            {
                while (active)
                {
                    stream = dataPipeline.unqueueStreamToSend();
                    if (stream != null)
                    {
                        // The frame runs from 0 to the current Position, so Position rather than
                        // Length is the size sent.
                        long streamLen = stream.Position;
                        // Frames over 499996 bytes are skipped, but the stream is still requeued;
                        // the 488 in the message is roughly 499996 / 1024.
                        if (streamLen > 499996)
                        {
                            stats.Clear();
                            mng.message("Frame too large (> " + 488 + "kb)", MsgLevel.LOW);
                        }
                        else
                        {
                            send(stream);
                        }
                        // Nulled once handed back so the finally block cannot dispose a stream the
                        // pipeline now owns.
                        dataPipeline.queueStreamToWrite(stream);
                        stream = null;
                        stats.Add(new long[] { frameWatch.ElapsedMilliseconds, streamLen });
                        // Averages are reported once 31 entries exist; for example, an average of
                        // 33 ms and 40960 bytes prints 1000 / 33 = 30fps and 40Kb, all using
                        // integer division.
                        if (stats.Count > 30)
                        {
                            long avgtime = 0;
                            long avgsize = 0;
                            foreach (long[] sts in stats)
                            {
                                avgtime += sts[0];
                                avgsize += sts[1];
                            }
                            avgtime /= stats.Count;
                            avgsize /= (stats.Count * 1024);
                            mng.message(1000 / avgtime + "fps, frame size " + avgsize + "Kb", MsgLevel.LOW);
                            stats.Clear();
                        }
                        // Restarting here makes each timing the gap between consecutive dequeued
                        // frames, including the wait for the client's request.
                        frameWatch.Restart();
                    }
                    else Consts.MINI_DELAY();
                }
            }
            catch (Exception e)
            {
                mng.forcedStop("Could not deliver frame to client", false);
                mng.message("Could not deliver frame to client " + e, MsgLevel.DEBUG);
            } finally {
                // Disposes only a stream that was dequeued but not yet handed back when the
                // exception occurred.
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
        }

        private void send(MemoryStream stream)
        {
            // Before each frame the client must send 69; 42 or 0 stops streaming, and any other
            // value, including -1 from a closed stream, is treated as a version mismatch.
            int request = waitForDeliveryRequest();
            if (request == 42)
            {
                mng.forcedStop("Client stopped requesting data (" + request + ")", false);
                return;
            }
            else if (request == 0)
            {
                mng.forcedStop("Client stopped requesting data (" + request + ")", false);
                return;
            }
            else if (request != 69)
            {
                mng.forcedStop("Expected version number: " + 69 + ", received: " + request, false);
                mng.message("Client/Server version mismatch, please make sure both apps are up to date", MsgLevel.HIGH);
                return;
            }
            // GetBytes gives 8 bytes of the long in machine order; on a little-endian machine the
            // loop reverses the low four into big-endian, so 1000 becomes 00 00 03 E8.
            byte[] streamLen = BitConverter.GetBytes(stream.Position);
            byte[] revLen = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                revLen[3 - i] = streamLen[i];
            }
            netStream.Write(revLen, 0, revLen.Length);
            // ToArray copies the whole buffer, but only the first Position bytes are written.
            netStream.Write(stream.ToArray(), 0, (int)stream.Position);
            netStream.Flush();
        }
    }
}
