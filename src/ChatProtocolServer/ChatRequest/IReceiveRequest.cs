using System;

namespace ChatProtocolServer.ChatRequest
{
    /// <summary>
    /// チャットメッセージ受信インターフェース
    /// </summary>
    public interface IReceiveRequest
    {
        /// <summary>
        /// チャットサーバ接続処理
        /// </summary>
        /// <param name="UserId">入室者</param>
        void OnRegister(Int32 UserId, Int16 sessionID);

        /// <summary>
        /// チャットサーバ切断処理
        /// </summary>
        /// <param name="UserId">退室者</param>
        void OnUnregister(Int32 UserId, Int16 sessionID);

        /// <summary>
        /// チャンネル入室処理
        /// </summary>
        /// <param name="User">入室者</param>
        void OnJoinChannel(String Name, Int32 UserId, String User, Int16 sessionID);

        /// <summary>
        /// チャンネル退室処理
        /// </summary>
        /// <param name="Name">チャンネル名</param>
        void OnLeaveChannel(String Name, Int16 sessionID);

        /// <summary>
        /// チャットメッセージ送信処理
        /// </summary>
        /// <param name="UserId">送信元</param>
        /// <param name="Name">送信先</param>
        /// <param name="Msg">送信メッセージ</param>
        void OnSendChat(String Name, Int32 UserId, String Msg, Int16 sessionID);
    }
}
