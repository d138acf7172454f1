/*
 * Keeps a channel's members in join order and sends a chat message to each of them, skipping the
 * sender's own connection when one is given.
 */
using System.Collections.Generic;

namespace ChatServer
{
    public class ChatChannel
    {
        private string name;

        /// <summary>
        /// Duplicates are allowed: a user who joins twice receives each message twice, and Leave
        /// removes one entry.
        /// </summary>
        private List<IConnectionObject> members = new List<IConnectionObject>();

        public ChatChannel(string name)
        {
            this.name = name;
        }

        public void Join(IConnectionObject user)
        {
            members.Add(user);
        }

        public void Leave(IConnectionObject user)
        {
            members.Remove(user);
        }

        public void Chat(string sender, string message)
        {
            // A null sender matches no member, so everyone receives it.
            Chat(null, sender, message);
        }

        public void Chat(IConnectionObject from, string sender, string message)
        {
            foreach (IConnectionObject member in members)
            {
                if (member != from)
                {
                    member.Send(name, sender, message);
                }
            }
        }
    }
}
