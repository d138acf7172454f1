/*
 * Declares what a chat request handler must implement: hooks around each call and one On method
 * per request kind, each taking the decoded fields and the sender's session ID.
 */
using Common.ClassLib;
using Network;

namespace ChatProtocolServer.ChatRequest
{
    public interface IReceiveRequest
    {

        /// <summary>
        /// The object returned here has the same type as the state parameter of AfterCall.
        /// </summary>
        object BeforeCall(int sessionID, System.Reflection.MethodInfo method, params object[] arguments);
        void AfterCall(int sessionID, object state, System.Reflection.MethodInfo method, params object[] arguments);

        void OnRegister  ( int UserId, int sessionID );

        void OnUnregister  ( int UserId, int sessionID );

        void OnJoinChannel( string Name, int UserId, string User, int sessionID );

        void OnLeaveChannel( string Name, int sessionID );

        void OnSendChat( string Name, int UserId, string Msg, int sessionID );


    }

}
