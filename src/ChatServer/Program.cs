/*
 * Starts the chat server with the config path from the first argument, or else ChatServer.xml
 * beside the program, then blocks the main thread forever.
 */
using System;
using System.IO;
using System.Threading;

namespace ChatServer
{
    class Program
    {
        static void Main(string[] args)
        {
            ChatInstance.Instance.Init(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "ChatServer.xml"));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
