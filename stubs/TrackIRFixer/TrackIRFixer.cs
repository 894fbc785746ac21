// Stand-in for the TrackIR fixer program that InputClient starts beside TrackIR output: it does
// nothing but wait until it is killed.
using System.Threading;

namespace TrackIRFixer
{
	public static class Program
	{
		public static void Main()
		{
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
