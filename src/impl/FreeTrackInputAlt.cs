namespace VideoCapture.impl
{
	/// <summary>
	/// FreeTrack output for games that read the angles in degrees.
	/// </summary>
	public class FreeTrackInputAlt : FreeTrackInput
	{
		protected override float angle(float degrees)
		{
			return degrees;
		}
	}
}
