/*
 * Runs a TCP server that reads length-prefixed messages from each client and hands each body, with
 * its session id, to the subclass's ReceiveRequest. Init loads the XML server config, starts
 * listening and launches the accept loop. Each accepted client gets a fresh id in the sessions map
 * and its own async read loop. The sessions lock serializes request handling, close handling and
 * sends, so handlers run one at a time. A read loop ends on an oversized length, a refused request
 * or an I/O failure, and then calls OnClose.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Common.ClassLib;

namespace Network
{
    // The TCP front end: every message, both ways, is a 4-byte little-endian length, then the body.
    public abstract class FrontendInstance<T> : CoreInstance<T> where T : new()
    {
        /// <summary>
        /// A length above this ends the session, while exactly 65536 is still accepted.
        /// </summary>
        private const int MaxBody = 65536;

        private ServerObject server;

        private TcpListener listener;

        private Dictionary<ushort, NetworkStream> sessions = new Dictionary<ushort, NetworkStream>();

        /// <summary>
        /// The search for a free id starts after this one, so a freed id is not reused at once.
        /// </summary>
        private ushort lastSession;

        public virtual void Init(string configFile)
        {
            using (FileStream file = File.OpenRead(configFile))
            {
                server = (ServerObject)new XmlSerializer(typeof(ServerObject)).Deserialize(file);
            }
            listener = new TcpListener(IPAddress.Parse(server._szAddress), server._nPort);
            listener.Start();
            Log.Info("{0} listens on {1}:{2}", server._szName, server._szAddress, server._nPort);
            // On the thread pool, away from any caller's synchronization context.
            Task.Run(Accept);
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                ushort session;
                lock (sessions)
                {
                    // _nPressure counts open sessions. Once it reaches _maxLink a new client is
                    // closed straight away, so with _maxLink 2 a third connection is refused while
                    // two are open.
                    if (server._nPressure >= server._maxLink)
                    {
                        client.Close();
                        continue;
                    }
                    // Ids stay within 1..short.MaxValue, as ReceiveRequest takes a short.
                    do
                    {
                        // Wraps round: from 32767 the result is 32767 % 32767 + 1 = 1, so 0 is
                        // never handed out.
                        lastSession = (ushort)(lastSession % short.MaxValue + 1);
                    }
                    while (sessions.ContainsKey(lastSession));
                    session = lastSession;
                    sessions.Add(session, client.GetStream());
                    server._nPressure++;
                }
                // Not awaited: Receive is async void, so accepting goes on while it reads.
                Receive(session, client);
            }
        }

        private async void Receive(ushort session, TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            byte[] length = new byte[4];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(length);
                    // A negative length passes this check, but allocating the array then throws,
                    // and the catch below ends the session.
                    if (BinaryPrimitives.ReadInt32LittleEndian(length) > MaxBody)
                    {
                        break;
                    }
                    byte[] body = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
                    await stream.ReadExactlyAsync(body);
                    lock (sessions)
                    {
                        // The short cast keeps the value, because ids never exceed short.MaxValue.
                        if (!ReceiveRequest(body, (short)session))
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached on every exit from the loop, so the session entry and its pressure count are
            // released each time.
            lock (sessions)
            {
                OnClose(session);
            }
            client.Close();
        }

        protected abstract bool ReceiveRequest(byte[] array, short session);

        /// <summary>
        /// Callers hold the sessions lock. An override must call this base method, or the id and
        /// the count are never freed.
        /// </summary>
        public virtual void OnClose(ushort id)
        {
            sessions.Remove(id);
            server._nPressure--;
        }

        public void SendMsg(ushort session, byte[] body)
        {
            lock (sessions)
            {
                NetworkStream stream;
                if (sessions.TryGetValue(session, out stream))
                {
                    // A 10-byte body becomes a 14-byte frame whose first four bytes hold 10,
                    // little-endian.
                    byte[] frame = new byte[4 + body.Length];
                    BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
                    body.CopyTo(frame, 4);
                    // Queued in order on the socket: a client that reads no more holds up no other.
                    // A failed send ends in its task and the read side closes the session.
                    stream.WriteAsync(frame);
                }
            }
        }
    }
}
