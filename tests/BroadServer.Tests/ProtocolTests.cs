/*
 * Tests the chat wire format in both directions. Request bytes built by ChatPeer.Request go
 * through ReceiveRequest.Parse into a recording handler, and callback bytes from SendCallback are
 * read back field by field with a BinaryReader. Parse takes the handler, the bytes and a session
 * id, and in these tests the session id reaches each handler call as its last argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ChatClient;
using ChatProtocolServer.ChatCallback;
using ChatProtocolServer.ChatRequest;
using Xunit;

namespace BroadServer.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Writes down each request it is handed
        /// </summary>
        private class Recorder : IReceiveRequest
        {
            /// <summary>
            /// Each entry names the method and lists its arguments in order, so one list comparison
            /// checks both the order of the calls and their values.
            /// </summary>
            public List<string> Calls = new List<string>();
            public void OnRegister(Int32 UserId, Int16 sessionID) { Calls.Add($"Register {UserId} {sessionID}"); }
            public void OnUnregister(Int32 UserId, Int16 sessionID) { Calls.Add($"Unregister {UserId} {sessionID}"); }
            public void OnJoinChannel(String Name, Int32 UserId, String User, Int16 sessionID) { Calls.Add($"Join {Name} {UserId} {User} {sessionID}"); }
            public void OnLeaveChannel(String Name, Int16 sessionID) { Calls.Add($"Leave {Name} {sessionID}"); }
            public void OnSendChat(String Name, Int32 UserId, String Msg, Int16 sessionID) { Calls.Add($"Chat {Name} {UserId} {Msg} {sessionID}"); }
        }

        [Fact]
        public void Parse_HandsEveryRequestToItsMethodWithItsFields()
        {
            Recorder recorder = new Recorder();
            // The negative ids and the non-ASCII channel name check that signed numbers and UTF-8
            // text survive the round trip, and "hello all" checks that the message keeps its inner
            // space.
            foreach (string line in new[] { "register 7", "unregister -2", "join 世界 7 Alice", "leave guild", "chat world -1 hello all" })
                Assert.True(ReceiveRequest.Parse(recorder, ChatPeer.Request(line), 3));

            Assert.Equal(new[] { "Register 7 3", "Unregister -2 3", "Join 世界 7 Alice 3", "Leave guild 3", "Chat world -1 hello all 3" }, recorder.Calls);
        }

        [Fact]
        public void Parse_UnknownIdIsFalse_CutShortBodyThrows()
        {
            Recorder recorder = new Recorder();
            // A request whose id matches no handler method makes Parse return false rather than
            // throw.
            Assert.False(ReceiveRequest.Parse(recorder, new byte[] { 6, 0 }, 0));
            byte[] join = ChatPeer.Request("join world 7 Alice");
            // Dropping the last byte, or passing no bytes at all, makes the reader run past the
            // end, and none of these calls reaches the handler.
            Assert.Throws<EndOfStreamException>(() => ReceiveRequest.Parse(recorder, join[..^1], 0));
            Assert.Throws<EndOfStreamException>(() => ReceiveRequest.Parse(recorder, new byte[0], 0));
            Assert.Empty(recorder.Calls);
        }

        [Fact]
        public void Callbacks_GiveIdThenFields()
        {
            // A callback is a UInt16 id followed by length-prefixed strings and Int32 values, and
            // ending exactly at the stream length shows there are no trailing bytes.
            BinaryReader result = new BinaryReader(new MemoryStream(SendCallback.JoinChannelResult("world", 0)));
            Assert.Equal(1, result.ReadUInt16());
            Assert.Equal("world", result.ReadString());
            Assert.Equal(0, result.ReadInt32());
            Assert.Equal(result.BaseStream.Length, result.BaseStream.Position);

            BinaryReader chat = new BinaryReader(new MemoryStream(SendCallback.ChatMessage("world", "系统", "hi")));
            Assert.Equal(2, chat.ReadUInt16());
            Assert.Equal("world", chat.ReadString());
            Assert.Equal("系统", chat.ReadString());
            Assert.Equal("hi", chat.ReadString());
            Assert.Equal(chat.BaseStream.Length, chat.BaseStream.Position);
        }
    }
}
