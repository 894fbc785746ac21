namespace VideoCapture.impl
{
	/// <summary>
	/// FreeTrack output registered where TrackIR games look for their client.
	/// </summary>
	public class TrackIRInput : FreeTrackInput
	{
		protected override string registryKey
		{
			get { return @"Software\NaturalPoint\NATURALPOINT\NPClient Location"; }
		}
	}
}
