/*
 * Holds one connected client's session, user id, nickname and joined channel names. It delivers a
 * channel message by encoding a ChatMessage callback and sending it on that session through the
 * chat instance.
 */
using System.Collections.Generic;
using Network;
using ChatProtocolServer.ChatCallback;

namespace ChatServer
{
    public class ConnectedUser : IConnectionObject
    {
        public int Session { get; private set; }

        public int UserId { get; private set; }

        public string Nickname { get; set; }

        public List<string> JoinedChannels { get; private set; }

        public ConnectedUser(int session, int userId, string nick)
        {
            Session = session;
            UserId = userId;
            Nickname = nick;
            JoinedChannels = new List<string>();
        }

        public void Send(string channel, string sender, string message)
        {
            // The ushort cast loses nothing, because front-end session ids stay within 1..32767.
            CoreInstance<ChatInstance>.Instance.SendMsg((ushort)Session, SendCallback.ChatMessage(channel, sender, message));
        }
    }
}
