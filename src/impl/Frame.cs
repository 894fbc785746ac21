namespace VideoCapture.impl
{
	public class Frame
	{
		/// <summary>
		/// Commands to the client, after the twelve calibration steps 1 to 12.
		/// </summary>
		public enum ACTION { REINIT = 13, SENSOR_RESET = 14 }
	}
}
