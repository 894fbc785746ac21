using System;
using System.Net.Sockets;

namespace VideoCapture.impl
{
	/// <summary>
	/// Forwards the angles to an external sensor program as one UDP datagram a packet: the sensor
	/// type as an int, then yaw, pitch and roll as floats, little-endian.
	/// </summary>
	public class ExternalSensorInput : EmulatedInput
	{
		private UdpClient udp;
		private int port;
		private int sensorType;

		/// <summary>
		/// scales holds the port and the sensor type; inverts is not used.
		/// </summary>
		public void init(int[] scales, bool[] inverts, bool register = true)
		{
			port = scales[0];
			sensorType = scales[1];
			udp = new UdpClient();
		}

		public void dispose(bool unregister = true)
		{
			udp.Close();
		}

		public void setScale(int[] scales, bool[] inverts)
		{
			// The external program does its own scaling.
		}

		public void processInput(float yaw, float pitch, float roll, int yawOffset = 0, bool ignore = false)
		{
			byte[] datagram = new byte[16];
			BitConverter.GetBytes(sensorType).CopyTo(datagram, 0);
			BitConverter.GetBytes(yaw).CopyTo(datagram, 4);
			BitConverter.GetBytes(pitch).CopyTo(datagram, 8);
			BitConverter.GetBytes(roll).CopyTo(datagram, 12);
			udp.Send(datagram, datagram.Length, "127.0.0.1", port);
		}
	}
}
