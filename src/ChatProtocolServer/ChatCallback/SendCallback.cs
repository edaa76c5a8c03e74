using System;
using System.IO;

namespace ChatProtocolServer.ChatCallback
{
    /// <summary>
    /// Builds the callbacks sent to a peer: a UInt16 id, then the fields (BinaryWriter)
    /// </summary>
    public static class SendCallback
    {
        /// <summary>
        /// Answer to a channel join
        /// </summary>
        public static byte[] JoinChannelResult(String Name, Int32 Result)
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((UInt16)1);
                writer.Write(Name);
                writer.Write(Result);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// A chat line of a channel
        /// </summary>
        public static byte[] ChatMessage(String Name, String User, String Msg)
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((UInt16)2);
                writer.Write(Name);
                writer.Write(User);
                writer.Write(Msg);
            }
            return stream.ToArray();
        }
    }
}
