using System;
using System.IO;

namespace ChatProtocolServer.ChatRequest
{
    /// <summary>
    /// Reads the requests a peer sends: a UInt16 id, then the fields (BinaryReader)
    /// </summary>
    public static class ReceiveRequest
    {
        /// <summary>
        /// Calls the handler's method for one body; false for an unknown id, throws for a body cut short
        /// </summary>
        public static bool Parse(IReceiveRequest handler, byte[] msg, Int16 sessionID)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(msg)))
            {
                switch (reader.ReadUInt16())
                {
                    case 1:
                        handler.OnRegister(reader.ReadInt32(), sessionID);
                        return true;
                    case 2:
                        handler.OnUnregister(reader.ReadInt32(), sessionID);
                        return true;
                    case 3:
                        handler.OnJoinChannel(reader.ReadString(), reader.ReadInt32(), reader.ReadString(), sessionID);
                        return true;
                    case 4:
                        handler.OnLeaveChannel(reader.ReadString(), sessionID);
                        return true;
                    case 5:
                        handler.OnSendChat(reader.ReadString(), reader.ReadInt32(), reader.ReadString(), sessionID);
                        return true;
                    default:
                        return false;
                }
            }
        }
    }
}
