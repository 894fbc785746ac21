namespace VideoCapture.impl
{
	/// <summary>
	/// An output that head-tracking angles, in degrees, are turned into.
	/// </summary>
	public interface EmulatedInput
	{
		void init(int[] scales, bool[] inverts, bool register = true);

		void dispose(bool unregister = true);

		void setScale(int[] scales, bool[] inverts);

		void processInput(float yaw, float pitch, float roll, int yawOffset = 0, bool ignore = false);
	}
}
