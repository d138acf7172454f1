/*
 * Declares a connection that exposes its session number and can deliver a channel message from a
 * named sender.
 */
namespace ChatServer
{
	public interface IConnectionObject
	{
		int Session
		{
			get;
		}
		void Send(string channel, string sender, string message);
	}
}
