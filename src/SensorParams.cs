/*
 * Settings read from the window: type holds a SensorParamsType value, and the scales range from 0
 * to 100.
 */
namespace VideoCapture
{
	public class SensorParams
	{
		public enum SensorParamsType { MOUSE, FREETRACK, FREETRACK_ALT, TRACKIR, DIYMT, SCP }

		public int type;
		public int xScale;
		public int yScale;
		public int zScale;
		public bool xInvert;
		public bool yInvert;
		public bool zInvert;
		public bool trackIRFix;

		public SensorParams()
		{

		}
	}
}
