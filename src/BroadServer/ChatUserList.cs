/*
 * Field-only containers for chat user state: a registered user with a map of channel entries, one
 * channel entry with its session and name, and a waiting user that holds channel and session
 * together. Callers read and set fields directly.
 */
using System;
using System.Collections.Generic;

namespace BroadServer
{
    /// <summary>
    /// チャットユーザー情報クラス
    /// </summary>
    public class ChatUserInfo
    {
        public Int32 UserID = 0;
        /// <summary>
        /// The default of 1900-01-01 is parsed with Convert.ToDateTime and stays until a caller
        /// assigns a real time.
        /// </summary>
        public DateTime RegisterTime = Convert.ToDateTime("1900-01-01");
        /// <summary>
        /// Each user gets a new empty map, and string keys compare case-sensitively by default.
        /// </summary>
        public Dictionary<string, ChannelUserInfo> ChannelUserList = new Dictionary<string, ChannelUserInfo>(); 

    }

    /// <summary>
    /// チャンネルユーザー情報クラス
    /// </summary>
    public class ChannelUserInfo
    {
        /// <summary>
        /// Starts at -1 until a caller sets a session.
        /// </summary>
        public Int16 SessionID = -1;
        public string UserName = "";
        public DateTime JoinTime = Convert.ToDateTime("1900-01-01");        
    }

    /// <summary>
    /// チャットサーバー外部待機ユーザー情報クラス
    /// </summary>
    public class WaitChatUserInfo
    {
        public Int32 UserID = 0;
        public string UserName = "";
        public string ChannelName = "";
        public Int16 SessionID = -1;
        public DateTime RegisterTime = Convert.ToDateTime("1900-01-01");
    }
}
