/*
 * Decodes one request body: a leading int picks the request, its fields are read in order, and the
 * IReceiveRequest method of the same name is invoked by reflection with the session appended.
 * BeforeCall and AfterCall bracket each call and share the state that BeforeCall returns. An
 * unknown id or a body that ends early yields false.
 */
using VirtualWorld;
using System.IO;
using System.Reflection;

namespace ChatProtocolServer.ChatRequest
{
    public static class ReceiveRequest
    {
        public static bool Parse(IReceiveRequest handler, byte[] array, short session)
        {
            OutStream outStream = new OutStream(array);
            try
            {
                switch (outStream.ReadInt())
                {
                    case unchecked((int)0x3a6f2c11u):
                        return Call(handler, session, "OnRegister", outStream.ReadInt());
                    case unchecked((int)0x4b7e3d22u):
                        return Call(handler, session, "OnUnregister", outStream.ReadInt());
                    case unchecked((int)0x5c8d4e33u):
                        // C# evaluates arguments left to right, so the fields are read in wire
                        // order: string, int, string.
                        return Call(handler, session, "OnJoinChannel", outStream.ReadString(), outStream.ReadInt(), outStream.ReadString());
                    case unchecked((int)0x6d9c5f44u):
                        return Call(handler, session, "OnLeaveChannel", outStream.ReadString());
                    case unchecked((int)0x7eab6055u):
                        return Call(handler, session, "OnSendChat", outStream.ReadString(), outStream.ReadInt(), outStream.ReadString());
                }
            }
            catch (EndOfStreamException)
            {
            }
            return false;
        }

        private static bool Call(IReceiveRequest handler, short session, string name, params object[] arguments)
        {
            MethodInfo method = typeof(IReceiveRequest).GetMethod(name);
            object state = handler.BeforeCall(session, method, arguments);
            // The session goes last, widened to int, so each handler method takes it as a trailing
            // int parameter.
            method.Invoke(handler, [.. arguments, (int)session]);
            handler.AfterCall(session, state, method, arguments);
            return true;
        }
    }
}
