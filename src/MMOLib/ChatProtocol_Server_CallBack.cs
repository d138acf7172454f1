/*
 * Builds outgoing chat messages as byte arrays. Each static method first passes its own method and
 * arguments to the BeforeCallback hook, if one is set. It then writes a fixed 32-bit message
 * identifier, followed by its fields in parameter order, into an InStream and returns the
 * resulting bytes.
 */
using VirtualWorld;
using System.Reflection;

namespace ChatProtocolServer.ChatCallback
{
    public class SendCallback
    {
        /// <summary>
        /// Receives the method being encoded and its arguments in declared order, so a hook can
        /// match each argument to a parameter by position.
        /// </summary>
        public delegate void BeforeCallbackHandler( MethodBase method, params object[] arguments );

        public static BeforeCallbackHandler BeforeCallback;

        public static byte[] JoinChannelResult( string Name, int Result)
        {
            if( BeforeCallback != null)
                BeforeCallback( MethodBase.GetCurrentMethod(), Name, Result );

            InStream inStream = new InStream();

            // unchecked turns the unsigned constant, which is above int.MaxValue, into a negative
            // int with the same bits.
            inStream.WriteInt(unchecked((int)0xc92cb30bu));

            inStream.WriteString(Name);

            inStream.WriteInt(Result);

            return inStream.GetByteStream();
        }
        public static byte[] ChatMessage( string Name, string User, string Message)
        {
            if( BeforeCallback != null)
                BeforeCallback( MethodBase.GetCurrentMethod(), Name, User, Message );

            InStream inStream = new InStream();

            inStream.WriteInt(unchecked((int)0xd2498a6fu));

            inStream.WriteString(Name);

            inStream.WriteString(User);

            inStream.WriteString(Message);

            return inStream.GetByteStream();
        }

    }

}
