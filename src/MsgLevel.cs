/*
 * Message levels; Manager.message sends every level but DEBUG to the window log.
 */
namespace VideoCapture
{
	public enum MsgLevel { DEBUG, LOW, HIGH }
}
