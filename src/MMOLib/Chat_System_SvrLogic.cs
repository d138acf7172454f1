/*
 * Keeps chat state in three tables: user ID to bound session, session to connected user, and
 * channel name to channel. A user must be registered before JoinChannel will accept them.
 * JoinChannel binds the user to one session and creates channels on first use. Disconnect runs
 * from Unregister or a closed connection; it leaves all joined channels, drops the session and
 * unbinds the user. Incoming bytes reach the On handlers through ReceiveRequest. Join results are
 * sent back through SendCallback, whose logging hook Init installs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VirtualWorld;
using Network;
using System.Reflection;
using Common.ClassLib;
using ChatProtocolServer.ChatRequest;
using ChatProtocolServer.ChatCallback;

namespace ChatServer
{
    public class ChatInstance : FrontendInstance<ChatInstance>, IReceiveRequest
    {
        /// <summary>
        /// Messages in this channel are broadcast with an empty sender and skip all user checks;
        /// its name comes from the string configuration.
        /// </summary>
        private string SystemChannel = StringConfig.Instance.GetString("1");

        /// <summary>
        /// Maps a user ID to the session bound to it, with 0 meaning registered but not bound. Only
        /// users in this table can join channels or chat outside the system channel.
        /// </summary>
        private Dictionary<int, int> registeredTable;

        /// <summary>
        /// Holds an entry from a session's first successful join until Disconnect.
        /// </summary>
        private Dictionary<int, ConnectedUser> connectedTable;

        /// <summary>
        /// Channels are created on first join and never removed here.
        /// </summary>
        private Dictionary<string, ChatChannel> channels;

        public override void Init(string configFile)
        {
            base.Init(configFile);

            registeredTable = new Dictionary<int, int>();

            connectedTable = new Dictionary<int, ConnectedUser>();

            channels = new Dictionary<string, ChatChannel>();

            // BeforeCallback is static, so this hook applies to every SendCallback call in the
            // process, not just this instance's.
            SendCallback.BeforeCallback = ChatBeforeCallback;
        }

        #region 消息头前后处理

        /// <summary>
        /// Logs an outgoing message as Callback Name(param=value, ...), with each value cut to 30
        /// characters, so a 45-character message logs only its first 30. An exception, such as from
        /// a null argument, is logged as fatal and not rethrown.
        /// </summary>
        public void ChatBeforeCallback(System.Reflection.MethodBase method, params object[] arguments)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("Callback {0}(", method.Name);
                ParameterInfo[] parameters = method.GetParameters();
                for (int i = 0; i < parameters.Length; i++)
                {
                    // Looks up each argument by parameter position, so arguments must arrive in
                    // declared order.
                    string str = arguments[parameters[i].Position].ToString();
                    sb.AppendFormat("{0}={1}", 
                        parameters[i].Name, 
                        str.Substring(0, Math.Min(str.Length, 30)));
                    if (i + 1 < parameters.Length)
                    {
                        sb.Append(", ");
                    }
                }
                sb.Append(")");
                Log.Debug(sb.ToString());
            }
            catch (Exception e)
            {
                Log.Fatal(e, e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Logs the request as Call Name(param=value, ..., SessionID=n) and returns a running
        /// Stopwatch as the call state.
        /// </summary>
        public object BeforeCall(int sessionID, 
            System.Reflection.MethodInfo method,
            params object[] arguments)
        {
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("Call {0}(", method.Name);
                ParameterInfo[] parameters = method.GetParameters();
                foreach (ParameterInfo p in parameters)
                {
                    // Stops at the first parameter that has no argument, so a short argument list
                    // logs only the fields it supplies.
                    if (p.Position >= arguments.Length)
                    {
                        break;
                    }
                    string str = arguments[p.Position].ToString();
                    sb.AppendFormat("{0}={1}, ", 
                        p.Name, 
                        str.Substring(0, Math.Min(str.Length, 30)));
                }
                sb.AppendFormat("SessionID={0})", sessionID);
                Log.Debug(sb.ToString());
            }
            catch (Exception e)
            {
                Log.Fatal(e, e.Message, e.StackTrace);
            }
            finally
            {
                // Started in finally, so a running watch is returned even when logging throws.
                watch.Start();
            }
            return watch;
        }

        public void AfterCall(int sessionID, 
            object state, System.Reflection.MethodInfo method,
            params object[] arguments)
        {            
        }

        #endregion

        #region 操作
        /// <summary>
        /// Adds the user or overwrites the existing entry with session 0.
        /// </summary>
        private void Register(int userId)
        {
            registeredTable[userId] = 0;
        }

        private void Unregister(int userId)
        {
            if (registeredTable.ContainsKey(userId))
            {
                // Must run before Remove, because Disconnect finds the session through this entry.
                Disconnect(userId);
                registeredTable.Remove(userId);
            }
        }

        private void Disconnect(int userId)
        {
            if (registeredTable.ContainsKey(userId))
            {
                int session = registeredTable[userId];
                LeaveChannel(session);
                if (connectedTable.ContainsKey(session))
                {
                    connectedTable.Remove(session);
                }
                // Keeps the registration but unbinds the session, so the user can join again from
                // a new session.
                registeredTable[userId] = 0;
            }
        }

        /// <summary>
        /// Returns false for an unregistered user or one bound to another session. For example, if
        /// user 7 joined on session 3, a join from session 5 is logged and fails, while another
        /// join from session 3 succeeds.
        /// </summary>
        private bool JoinChannel(int session, string name, int userId, string nick)
        {
            if (!registeredTable.ContainsKey(userId))
            {
                return false;
            }

            if (registeredTable[userId] != 0)
            {
                if (registeredTable[userId] != session)
                {
                    Log.Info("User {0} has too many sessions.", userId);
                    return false;
                }
            }
            else
            {
                registeredTable[userId] = session;
            }

            if (!connectedTable.ContainsKey(session))
            {
                ConnectedUser user = new ConnectedUser(session, userId, nick);
                connectedTable.Add(session, user);
            }

            ConnectedUser connectedUser = connectedTable[session];
            // Set on every join, so the latest nickname is used in all of the user's channels.
            connectedUser.Nickname = nick;

            if (!channels.ContainsKey(name))
            {
                channels[name] = new ChatChannel(name);
            }

            ChatChannel channel = channels[name];
            // The user's channel list and the channel's membership change together, so joining a
            // channel twice does nothing.
            if (!connectedUser.JoinedChannels.Contains(name))
            {
                connectedUser.JoinedChannels.Add(name);
                channel.Join(connectedUser);
            }
            return true;
        }

        /// <summary>
        /// Does nothing if the channel or session is unknown or the user is not a member.
        /// </summary>
        private void LeaveChannel(int session, string name)
        {
            if (!channels.ContainsKey(name))
                return;

            if (!connectedTable.ContainsKey(session))
            {
                return;
            }

            ConnectedUser connectedUser = connectedTable[session];
            if (connectedUser.JoinedChannels.Contains(name))
            {
                ChatChannel channel = channels[name];
                channel.Leave(connectedUser);
                connectedUser.JoinedChannels.Remove(name);
            }
        }

        private void LeaveChannel(int session)
        {
            if (!connectedTable.ContainsKey(session))
            {
                return;
            }

            ConnectedUser connectedUser = connectedTable[session];
            // There is no increment because RemoveAt(0) shifts the list; index 0 is handled until
            // the list is empty.
            for (int i = 0; i < connectedUser.JoinedChannels.Count; )
            {
                ChatChannel channel = channels[connectedUser.JoinedChannels[i]];
                channel.Leave(connectedUser);

                connectedUser.JoinedChannels.RemoveAt(i);
            }
        }

        /// <summary>
        /// Ignores unknown channels. Outside the system channel, the user ID must be bound to this
        /// same sending session and be a member of the channel, or the message is dropped.
        /// </summary>
        private void Chat(int sender, string name, int userid, string message)
        {
            if (!channels.ContainsKey(name))
                return;

            if (name == SystemChannel)
            {
                channels[name].Chat(string.Empty, message);
            }
            else
            {
                if (!registeredTable.ContainsKey(userid))
                {
                    return;
                }

                int session = registeredTable[userid];
                if (session != sender || !connectedTable.ContainsKey(session))
                {
                    return;
                }

                ConnectedUser connectedUser = connectedTable[session];
                if (connectedUser.JoinedChannels.Contains(name))
                {
                    channels[name].Chat(connectedUser, connectedUser.Nickname, message);
                }
            }
        }

        #endregion

        #region Handler/out
        public override void OnClose(ushort id)
        {
            base.OnClose(id);
            // A session that never joined has no entry here, so there is nothing to clean up.
            if (connectedTable.ContainsKey(id))
            {
                Disconnect(connectedTable[id].UserId);
            }
        }

        protected override bool ReceiveRequest(byte[] array, short session)
        {
            // Hands the raw bytes and session to the request parser, with this instance as the
            // handler.
            return ChatProtocolServer.ChatRequest.ReceiveRequest.Parse(this, array, session);
        }

        #endregion

        #region IReceiveRequest 成员
        
        #region 在线状态
        public void OnRegister(int UserId, int sessionID)
        {
            Log.Info("Session {0} Register:{1}", sessionID, UserId);
            Register(UserId);
        }

        public void OnUnregister(int UserId, int sessionID)
        {
            Log.Info("Session {0} Unregister:{1}", sessionID, UserId);
            Unregister(UserId);
        }
        #endregion
        #region 聊天
        public void OnJoinChannel(string Name, int UserId, string User, int sessionID)
        {
            Log.Info("Session {0} JoinChannel:{1}, Name:{2}", sessionID, UserId, User);
            // Replies on the requesting session with result 0 on success and -1 on failure.
            if (JoinChannel(sessionID, Name, UserId, User))
            {
                CoreInstance<ChatInstance>.Instance.SendMsg((ushort)sessionID, SendCallback.JoinChannelResult(Name, 0));
            }
            else
            {
                CoreInstance<ChatInstance>.Instance.SendMsg((ushort)sessionID, SendCallback.JoinChannelResult(Name, -1));
            }
        }

        public void OnLeaveChannel(string Name, int sessionID)
        {
            Log.Info("Session {0} LeaveChannel.", sessionID);
            // The request carries no user ID; the session alone identifies the member.
            LeaveChannel(sessionID, Name);
        }

        public void OnSendChat(string Name, int UserId, string Msg, int sessionID)
        {
            Log.Info("Session {0} SendChat:{1}, Message:{2}", sessionID, UserId, Msg);
            // The session comes first here and acts as the sender checked against the user's bound
            // session.
            Chat(sessionID, Name, UserId, Msg);
        }
        #endregion
        #endregion

    }
}
