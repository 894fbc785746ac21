using System.Drawing;
using System.Windows.Forms;

namespace VideoCapture.impl
{
	/// <summary>
	/// Moves the cursor by the change of yaw (x) and pitch (y) since the last packet.
	/// </summary>
	public class MouseInput : EmulatedInput
	{
		private const int PIXELS_PER_DEGREE = 10;

		private float xScale = 1;
		private float yScale = 1;
		private float lastYaw;
		private float lastPitch;
		private bool started = false;

		/// <summary>
		/// Scale 0 to 100 gives factor 1 to 5, negative when inverted.
		/// </summary>
		public static float factor(int scale, bool invert)
		{
			return (1 + (scale / 25f)) * (invert ? -1 : 1);
		}

		public void init(int[] scales, bool[] inverts, bool register = true)
		{
			setScale(scales, inverts);
		}

		public void dispose(bool unregister = true)
		{
			// The cursor holds nothing to release, and nothing is registered.
		}

		public void setScale(int[] scales, bool[] inverts)
		{
			xScale = factor(scales[0], inverts[0]);
			yScale = factor(scales[1], inverts[1]);
		}

		public void processInput(float yaw, float pitch, float roll, int yawOffset = 0, bool ignore = false)
		{
			if (started && !ignore)
			{
				Point position = Cursor.Position;
				position.X += (int)((wrap(yaw - lastYaw) + yawOffset) * xScale * PIXELS_PER_DEGREE);
				position.Y += (int)(wrap(pitch - lastPitch) * yScale * PIXELS_PER_DEGREE);
				Cursor.Position = position;
			}
			started = true;
			lastYaw = yaw;
			lastPitch = pitch;
		}

		/// <summary>
		/// A change of angle into -180..180 degrees, so crossing 180 is a small step.
		/// </summary>
		private static float wrap(float degrees)
		{
			return degrees > 180 ? degrees - 360 : degrees < -180 ? degrees + 360 : degrees;
		}
	}
}
