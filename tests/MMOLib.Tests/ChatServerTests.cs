/*
 * Runs the chat server in-process on a loopback port with console output captured, and drives it
 * through raw TCP clients that frame and encode requests just as the server decodes them. Each
 * test uses its own user ids and channel names, so tests sharing the one server do not disturb
 * each other. Replies come back in order, so an expected refused join proves that no chat message
 * arrived before it. One test starts a second server on another port to check the connection
 * limit.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ChatServer;
using Common.ClassLib;
using Xunit;

namespace MMOLib.Tests
{
    // Each test speaks the README's wire protocol to the real server, as a game client does.
    public class ChatServerTests
    {
        const int Port = 7651;
        /// <summary>
        /// Request ids as they go on the wire; Client writes one as the first four bytes of each
        /// body.
        /// </summary>
        const uint Register = 0x3a6f2c11u, Unregister = 0x4b7e3d22u, Join = 0x5c8d4e33u, Leave = 0x6d9c5f44u, Chat = 0x7eab6055u;
        /// <summary>
        /// Captures every log line so the trace test can search it.
        /// </summary>
        static readonly StringWriter log = new StringWriter();

        static ChatServerTests()
        {
            Console.SetOut(log);
            // The static constructor starts the shared server once, before any test runs, with
            // room for 100 connections.
            ChatInstance.Instance.Init(Config(Port, 100));
        }

        static string Config(int port, int maxLink)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Test" + port + ".xml");
            // Each port gets its own file, so the two servers' configs do not overwrite each
            // other.
            File.WriteAllText(path, $"<ServerObject><_szName>Test</_szName><_szAddress>127.0.0.1</_szAddress><_nPort>{port}</_nPort><_maxLink>{maxLink}</_maxLink></ServerObject>");
            return path;
        }

        class Client : IDisposable
        {
            /// <summary>
            /// The five-second timeouts make a missing reply fail the read instead of hanging the
            /// test.
            /// </summary>
            TcpClient tcp = new TcpClient { NoDelay = true, ReceiveTimeout = 5000, SendTimeout = 5000 };
            BinaryReader reader;

            public Client(int port = Port)
            {
                tcp.Connect(IPAddress.Loopback, port);
                reader = new BinaryReader(tcp.GetStream());
            }

            public void Send(uint id, params object[] fields)
            {
                MemoryStream body = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(body);
                writer.Write(id);
                foreach (object field in fields)
                {
                    // Ints are written as four bytes; any other field must be a string and is sent
                    // as length-prefixed UTF-8, matching OutStream.
                    if (field is int value)
                    {
                        writer.Write(value);
                    }
                    else
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes((string)field);
                        writer.Write(bytes.Length);
                        writer.Write(bytes);
                    }
                }
                SendBody(body.ToArray());
            }

            public void SendBody(byte[] body)
            {
                // BitConverter uses host byte order, which matches the server's little-endian
                // prefix only on little-endian machines.
                tcp.GetStream().Write([.. BitConverter.GetBytes(body.Length), .. body]);
            }

            string ReadString() => Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));

            public string Read()
            {
                // Discards the frame length, then uses the message id to tell a join result from a
                // chat message.
                reader.ReadInt32();
                return reader.ReadUInt32() == 0xc92cb30bu
                    ? $"JoinChannelResult({ReadString()}, {reader.ReadInt32()})"
                    : $"ChatMessage({ReadString()}, {ReadString()}, {ReadString()})";
            }

            public string JoinChannel(string channel, int user, string nick)
            {
                Send(Join, channel, user, nick);
                return Read();
            }

            /// <summary>
            /// A closed peer shows as readable with zero bytes available; with seconds set to 0,
            /// Poll returns at once.
            /// </summary>
            public bool Closed(int seconds = 5) => tcp.Client.Poll(seconds * 1000000, SelectMode.SelectRead) && tcp.Client.Available == 0;

            public void Dispose() => tcp.Dispose();
        }

        static Client Member(int user, string nick, string channel)
        {
            Client client = new Client();
            client.Send(Register, user);
            // Register sends no reply, so the next frame is the join result, where 0 means joined.
            Assert.Equal($"JoinChannelResult({channel}, 0)", client.JoinChannel(channel, user, nick));
            return client;
        }

        // The server answers in order: a refused join coming next means no chat message came before it.
        static void NothingReceived(Client client)
        {
            // User 0 is never registered, so the join is refused with -1 and joins nothing.
            Assert.Equal("JoinChannelResult(probe, -1)", client.JoinChannel("probe", 0, ""));
        }

        [Fact]
        public void ConnectionPastMaxLinkIsClosed()
        {
            // A separate server with _maxLink 2 keeps the first two connections and closes the
            // third when it is accepted.
            new ChatInstance().Init(Config(Port + 1, 2));
            using Client first = new Client(Port + 1), second = new Client(Port + 1), third = new Client(Port + 1);
            Assert.True(third.Closed());
            Assert.False(first.Closed(0));
        }

        [Fact]
        public void BadMessageClosesItsConnection()
        {
            using Client unknown = new Client(), cutShort = new Client(), tooLong = new Client();
            // Four bytes hold only an unknown id, so parsing fails.
            unknown.SendBody([1, 2, 3, 4]);
            // The nickname string is missing, so reading it runs past the end of the body.
            cutShort.Send(Join, "bad", 10);
            // The body is 4 + 4 + 4 + 65536 = 65548 bytes, over the limit, so the length alone
            // closes the connection.
            tooLong.Send(Register, 10, new string('x', 65536));
            Assert.True(unknown.Closed());
            Assert.True(cutShort.Closed());
            Assert.True(tooLong.Closed());
            // A fresh member still joins, so the bad connections left the server working.
            Member(10, "Good", "good").Dispose();
        }

        [Fact]
        public void JoinChannelIsRefusedUnregisteredOrBoundElsewhere()
        {
            using Client first = Member(20, "First", "join"), second = new Client();
            // User 21 never registered.
            Assert.Equal("JoinChannelResult(join, -1)", second.JoinChannel("join", 21, "Never"));
            // User 20 is already bound to the first connection.
            Assert.Equal("JoinChannelResult(join, -1)", second.JoinChannel("join", 20, "Again"));
        }

        [Fact]
        public void ChatReachesTheOtherMembersOnly()
        {
            using Client alice = Member(30, "Alice", "chat"), bob = Member(31, "Bob", "chat"), carol = Member(32, "Carol", "other");
            // The braces must arrive untouched, not be treated as a format item.
            alice.Send(Chat, "chat", 30, "hello {0}");
            Assert.Equal("ChatMessage(chat, Alice, hello {0})", bob.Read());
            // Carol is outside the channel and gives Alice's id; neither she nor Bob receives
            // anything.
            carol.Send(Chat, "chat", 30, "not from Alice");
            NothingReceived(carol);
            NothingReceived(bob);
            // Bob reads no more: his full buffers must not hold up the others.
            for (int i = 0; i < 400; i++)
            {
                // About 24 MB goes toward Bob, who never reads, yet Alice's probe reply must still
                // come back.
                alice.Send(Chat, "chat", 30, new string('x', 60000));
            }
            NothingReceived(alice);
        }

        [Fact]
        public void SystemChannelReachesEveryMember()
        {
            // The system channel's name comes from key "1" of the string table.
            string system = StringConfig.Instance.GetString("1");
            using Client alice = Member(40, "Alice", system), bob = Member(41, "Bob", system), anyone = new Client();
            // An unregistered client with user 0 may post here, and the sender name arrives empty.
            anyone.Send(Chat, system, 0, "news");
            Assert.Equal($"ChatMessage({system}, , news)", alice.Read());
            Assert.Equal($"ChatMessage({system}, , news)", bob.Read());
        }

        [Fact]
        public void LeftChannelSendsNoMore()
        {
            using Client alice = Member(50, "Alice", "leave"), bob = Member(51, "Bob", "leave"), carol = Member(52, "Carol", "leave");
            // Leave sends no reply; the probe confirms it was handled before Alice chats.
            bob.Send(Leave, "leave");
            NothingReceived(bob);
            alice.Send(Chat, "leave", 50, "bye");
            Assert.Equal("ChatMessage(leave, Alice, bye)", carol.Read());
            NothingReceived(bob);
        }

        [Fact]
        public void UnregisteredUserIsOutUntilRegisteredAgain()
        {
            using Client alice = Member(60, "Alice", "unregister"), bob = Member(61, "Bob", "unregister");
            bob.Send(Unregister, 61);
            // The refused join shows the registration is gone, and the silent chat shows Bob also
            // left the channel.
            Assert.Equal("JoinChannelResult(unregister, -1)", bob.JoinChannel("unregister", 61, "Bob"));
            alice.Send(Chat, "unregister", 60, "gone?");
            NothingReceived(alice);
            NothingReceived(bob);
            // Registering again lets the same connection rejoin.
            bob.Send(Register, 61);
            Assert.Equal("JoinChannelResult(unregister, 0)", bob.JoinChannel("unregister", 61, "Bob"));
        }

        [Fact]
        public void ClosedConnectionLeavesItsChannels()
        {
            using Client alice = Member(70, "Alice", "close"), bob = Member(71, "Bob", "close");
            // Carol disconnects; the pause gives the server time to run its close handling before
            // her id is used again.
            Member(72, "Carol", "close").Dispose();
            System.Threading.Thread.Sleep(100);
            using Client carol = new Client();
            // Her user id joins again from a new connection, so closing released it.
            Assert.Equal("JoinChannelResult(close, 0)", carol.JoinChannel("close", 72, "Carol"));
            alice.Send(Chat, "close", 70, "still here");
            Assert.Equal("ChatMessage(close, Alice, still here)", bob.Read());
        }

        [Fact]
        public void RequestsAndRepliesAreTraced()
        {
            Member(80, "Tracy", "trace").Dispose();
            string text;
            // Console.Out is a synchronized wrapper that locks itself on each write, so holding
            // its lock stops log lines being written while the text is copied.
            lock (Console.Out)
            {
                text = log.ToString();
            }
            // Each request and reply is logged at Debug level with its named arguments; session
            // ids vary, so only the text up to them is checked.
            Assert.Contains("Debug Call OnRegister(UserId=80, SessionID=", text);
            Assert.Contains("Debug Call OnJoinChannel(Name=trace, UserId=80, User=Tracy, SessionID=", text);
            Assert.Contains("Debug Callback JoinChannelResult(Name=trace, Result=0)", text);
        }
    }
}
