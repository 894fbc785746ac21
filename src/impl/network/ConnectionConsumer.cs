/*
 * Told by a ConnectionManager's listener thread whether a client connected, or why not.
 */
namespace VideoCapture.impl.network
{
	public interface ConnectionConsumer
	{
		void connected(ConnectionManager connection);

		void notConnected(string reason);
	}
}
