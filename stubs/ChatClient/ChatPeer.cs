// Plain stand-in for BroadServer's peers, the game server and the game clients, which are other programs:
// it sends the requests typed as lines and prints the callbacks it receives.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ChatClient
{
    /// <summary>
    /// One peer of BroadServer, speaking its wire format over TCP
    /// </summary>
    public class ChatPeer : IDisposable
    {
        private TcpClient _client;
        private NetworkStream _stream;

        /// <summary>
        /// Connects (from localAddress when it is not null) and hands each callback received, as a line, to onCallback
        /// </summary>
        public ChatPeer(string host, int port, string localAddress, Action<string> onCallback)
        {
            _client = localAddress == null ? new TcpClient() : new TcpClient(new IPEndPoint(IPAddress.Parse(localAddress), 0));
            _client.Connect(host, port);
            _stream = _client.GetStream();
            new Thread(() => ReadLoop(onCallback)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// ChatClient HOST PORT [LOCAL_ADDRESS]: sends each line of standard input as its request
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ChatClient HOST PORT [LOCAL_ADDRESS]");
                return;
            }
            using (ChatPeer peer = new ChatPeer(args[0], int.Parse(args[1]), args.Length > 2 ? args[2] : null, Console.WriteLine))
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim() == "") continue;
                    try
                    {
                        peer.Send(line);
                    }
                    catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException)
                    {
                        Console.Error.WriteLine("not a request ({0}): register ID | unregister ID | join CHANNEL ID NAME | leave CHANNEL | chat CHANNEL ID TEXT...", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The request body for a line: register ID, unregister ID, join CHANNEL ID NAME, leave CHANNEL or chat CHANNEL ID TEXT...
        /// </summary>
        public static byte[] Request(string line)
        {
            string[] words = line.Trim().Split(' ', 4);
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                switch (words[0])
                {
                    case "register":
                        writer.Write((UInt16)1);
                        writer.Write(Int32.Parse(words[1]));
                        break;
                    case "unregister":
                        writer.Write((UInt16)2);
                        writer.Write(Int32.Parse(words[1]));
                        break;
                    case "join":
                    case "chat":
                        writer.Write((UInt16)(words[0] == "join" ? 3 : 5));
                        writer.Write(words[1]);
                        writer.Write(Int32.Parse(words[2]));
                        writer.Write(words[3]);
                        break;
                    case "leave":
                        writer.Write((UInt16)4);
                        writer.Write(words[1]);
                        break;
                    default:
                        throw new FormatException("unknown request " + words[0]);
                }
            }
            return stream.ToArray();
        }

        /// <summary>
        /// A body with its 2-byte little-endian length before it
        /// </summary>
        public static byte[] Frame(byte[] body)
        {
            byte[] frame = new byte[body.Length + 2];
            BinaryPrimitives.WriteUInt16LittleEndian(frame, (UInt16)body.Length);
            body.CopyTo(frame, 2);
            return frame;
        }

        public void Send(string line)
        {
            SendRaw(Frame(Request(line)));
        }

        /// <summary>
        /// Writes bytes to the server as they are
        /// </summary>
        public void SendRaw(byte[] bytes)
        {
            _stream.Write(bytes);
        }

        public void Dispose()
        {
            _client.Close();
        }

        private void ReadLoop(Action<string> onCallback)
        {
            byte[] head = new byte[2];
            try
            {
                while (true)
                {
                    _stream.ReadExactly(head);
                    byte[] body = new byte[BinaryPrimitives.ReadUInt16LittleEndian(head)];
                    _stream.ReadExactly(body);
                    BinaryReader reader = new BinaryReader(new MemoryStream(body));
                    switch (reader.ReadUInt16())
                    {
                        case 1:
                            onCallback("JoinChannelResult " + reader.ReadString() + " " + reader.ReadInt32());
                            break;
                        case 2:
                            onCallback("ChatMessage " + reader.ReadString() + " " + reader.ReadString() + ": " + reader.ReadString());
                            break;
                    }
                }
            }
            catch (Exception)
            {
                //the link ended
            }
        }
    }
}
