/*
 * Tests a chat relay server end to end. Each test starts a real BroadNetwork from a generated
 * appSettings file on a free loopback port, connects ChatPeer clients, and checks either the
 * server's log file or the callbacks each peer receives. Settings writes the file, Start hands it
 * to InitInstance, and Peer opens a client whose callbacks arrive, on its own read thread, in a
 * concurrent queue. Accepts, bodies and closes reach the server only when Update runs, so every
 * wait goes through PumpUntil, which pumps Update rather than just sleeping. Dispose destroys the
 * server, closes the peers and deletes the test's temp directory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using ChatClient;
using Xunit;

namespace BroadServer.Tests
{
    /// <summary>
    /// What the server does, each part through a BroadNetwork started by InitInstance and pumped here, with ChatPeers on loopback
    /// </summary>
    public class BroadNetworkTests : IDisposable
    {
        /// <summary>
        /// Holds the settings file and the server log for this test only; Dispose deletes it
        /// recursively.
        /// </summary>
        private string _dir = Directory.CreateTempSubdirectory("broad").FullName;
        private int _port;
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own server instead of
        /// sharing BroadNetwork.Instance.
        /// </summary>
        private BroadNetwork _server = new BroadNetwork();
        private List<ChatPeer> _peers = new List<ChatPeer>();

        public void Dispose()
        {
            _server.DestoryInstance();
            _peers.ForEach(peer => peer.Dispose());
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Writes the settings, with a free port, and returns their path
        /// </summary>
        private string Settings(params string[] keyValues)
        {
            // Binding port 0 lets the OS pick a free port; it is read back and released so the
            // server can listen on it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // With the default TimeOutValue of 60000, no idle-timeout message arrives within a
            // normal test; LogFileLevel Debug writes every line the tests wait for.
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                ["ServerName"] = "Test", ["GameServerAddress"] = "127.0.0.1", ["Address"] = ".", ["Port"] = _port.ToString(),
                ["MaxUserConnect"] = "16", ["TimeOutValue"] = "60000", ["TimeOutCheck"] = "5000", ["TimeOutCheckNum"] = "16",
                ["LogFile"] = Path.Combine(_dir, "server.log"), ["LogFileLevel"] = "Debug", ["LogConsoleLevel"] = "Off",
            };
            // keyValues come in key/value pairs that override the defaults. An empty value, as in
            // ("ServerName", ""), blanks that setting. The key "" only adds an unused entry.
            for (int i = 0; i < keyValues.Length; i += 2)
                settings[keyValues[i]] = keyValues[i + 1];
            string path = Path.Combine(_dir, "BroadServer.xml");
            new XElement("configuration", new XElement("appSettings",
                settings.Select(kv => new XElement("add", new XAttribute("key", kv.Key), new XAttribute("value", kv.Value))))).Save(path);
            return path;
        }

        private void Start(params string[] keyValues)
        {
            // A null service works because the test pumps Update itself instead of running Main's
            // loop.
            _server.InitInstance(null, Settings(keyValues));
        }

        private ChatPeer Peer(out ConcurrentQueue<string> lines, string localAddress = null)
        {
            ConcurrentQueue<string> received = lines = new ConcurrentQueue<string>();
            ChatPeer peer = new ChatPeer("127.0.0.1", _port, localAddress, received.Enqueue);
            _peers.Add(peer);
            return peer;
        }

        private string Log()
        {
            // FileShare.ReadWrite lets the log be read while NLog holds it open, and OpenOrCreate
            // yields "" before the first line is written instead of throwing.
            using (StreamReader reader = new StreamReader(new FileStream(Path.Combine(_dir, "server.log"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Pumps the server until done() or the time is up
        /// </summary>
        private void PumpUntil(Func<bool> done, int ms = 5000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Stops when done() holds or after ms. With done = () => false it pumps for the full
            // ms, which the tests use to show that nothing more arrives.
            while (!done() && clock.ElapsedMilliseconds < ms)
            {
                _server.Update();
                Thread.Sleep(1);
            }
        }

        private void WaitLog(string text)
        {
            PumpUntil(() => Log().Contains(text));
            // Checks again after pumping, so a timeout fails here and reports the log text.
            Assert.Contains(text, Log());
        }

        private string Next(ConcurrentQueue<string> lines)
        {
            string line = null;
            // line stays null on timeout, which fails the caller's Assert.Equal.
            PumpUntil(() => lines.TryDequeue(out line));
            return line;
        }

        /// <summary>
        /// Alice (2) and Bob (3) registered by the game server and in channel world
        /// </summary>
        private ChatPeer WorldWithAliceAndBob(out ConcurrentQueue<string> alice, out ConcurrentQueue<string> bob)
        {
            ChatPeer game = Peer(out _);
            game.Send("register 2");
            game.Send("register 3");
            // Waiting for the second register makes both users known before they join.
            WaitLog("OnRegister : UserID = 3");
            Peer(out alice).Send("join world 2 Alice");
            Peer(out bob).Send("join world 3 Bob");
            Assert.Equal("JoinChannelResult world 0", Next(alice));
            Assert.Equal("JoinChannelResult world 0", Next(bob));
            return game;
        }

        [Fact]
        public void Start_ListensUntilDestroyed()
        {
            Start();
            Assert.Contains("BroadServer launch succ, now accept request...", Log());
            Peer(out _);
            // The first accepted link takes ID 0 and reports the loopback address.
            WaitLog("OnAccept ID = 0, IP = 127.0.0.1, TotalLink = 1.");

            _server.DestoryInstance();
            // Once destroyed, the port refuses connections, so the ChatPeer constructor throws.
            Assert.Throws<SocketException>(() => Peer(out _));
        }

        [Theory]
        [InlineData("", "Parse XmlConfigureFile: ")]
        [InlineData("ServerName", "ServerName cannot be empty.")]
        [InlineData("GameServerAddress", "GameServerAddress cannot be empty.")]
        public void Start_ReportsBadSettingsAndDoesNotListen(string emptyKey, string report)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The key "" blanks nothing; that case instead points InitInstance at a missing
                // file. Console output is raised to Info so the report is printed, and Console.Out
                // is restored in finally because it is process-wide.
                string path = Settings(emptyKey, "", "LogConsoleLevel", "Info");
                _server.InitInstance(null, emptyKey == "" ? path + ".missing" : path);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains(report, output.ToString());
            Assert.Throws<SocketException>(() => Peer(out _));
        }

        [Fact]
        public void Register_AdoptsEachJoinThatCameFirst_Once()
        {
            Start();
            ChatPeer first = Peer(out ConcurrentQueue<string> firstLines);
            // Joins for the unregistered user 2 still answer 0. Leaving trade before the register
            // drops that waiting join.
            foreach (string request in new[] { "join guild 2 Alice", "join trade 2 Alice", "join world 2 Alice", "leave trade" })
                first.Send(request);
            foreach (string channel in new[] { "guild", "trade", "world" })
                Assert.Equal("JoinChannelResult " + channel + " 0", Next(firstLines));
            Peer(out ConcurrentQueue<string> alice).Send("join world 2 Alice");
            Assert.Equal("JoinChannelResult world 0", Next(alice));

            ChatPeer game = Peer(out _);
            // After register 2, world's hello goes to Alice's later join and not to first, guild
            // reaches first, and trade reaches no one. Unregistering and registering again does
            // not bring the joins back, so "again" reaches nobody.
            foreach (string request in new[] { "register 2", "chat world 2 hello", "chat guild 2 hi", "chat trade 2 sell", "unregister 2", "register 2", "chat world -1 again" })
                game.Send(request);
            Assert.Equal("ChatMessage world Alice: hello", Next(alice));
            Assert.Equal("ChatMessage guild Alice: hi", Next(firstLines));
            PumpUntil(() => false, 300);
            Assert.Empty(alice);
            Assert.Empty(firstLines);
        }

        [Fact]
        public void Chat_ReachesEveryMemberOfTheChannel_AsUserOrSystem()
        {
            Start();
            ChatPeer game = WorldWithAliceAndBob(out ConcurrentQueue<string> alice, out ConcurrentQueue<string> bob);
            // Carol is in guild only, so world chat must not reach her.
            Peer(out ConcurrentQueue<string> carol).Send("join guild 4 Carol");
            game.Send("register 4");

            game.Send("chat world 2 hello");
            game.Send("chat world -1 restart soon");
            foreach (ConcurrentQueue<string> member in new[] { alice, bob })
            {
                Assert.Equal("ChatMessage world Alice: hello", Next(member));
                // UserID -1 sends under the fixed system sender name.
                Assert.Equal("ChatMessage world 系统: restart soon", Next(member));
            }
            Assert.Equal("JoinChannelResult guild 0", Next(carol));
            Assert.Empty(carol);
        }

        [Fact]
        public void GameServerRequests_FromAnotherAddress_AreDropped()
        {
            Start();
            ChatPeer game = WorldWithAliceAndBob(out ConcurrentQueue<string> alice, out _);
            Peer(out ConcurrentQueue<string> carol).Send("join world 4 Carol");
            Assert.Equal("JoinChannelResult world 0", Next(carol));
            ChatPeer forger = Peer(out _, "127.0.0.2");
            forger.Send("register 4");
            forger.Send("unregister 2");
            forger.Send("chat world -1 forged");
            WaitLog("OnSendChat Fail: UserID = -1, ChannelName = world, Msg = forged,GameServerIp=127.0.0.1,ClientIP=127.0.0.2");

            game.Send("chat world -1 real");
            Assert.Equal("ChatMessage world 系统: real", Next(alice));
            PumpUntil(() => !carol.IsEmpty, 300);
            Assert.Empty(carol);
        }

        [Theory]
        [InlineData("unregister 2")]
        [InlineData("leave world")]
        public void UnregisterOrLeave_EndsTheChatLines(string request)
        {
            Start();
            ChatPeer game = WorldWithAliceAndBob(out ConcurrentQueue<string> alice, out ConcurrentQueue<string> bob);
            bool leave = request.StartsWith("leave");
            (leave ? _peers[1] : game).Send(request);
            WaitLog(leave ? "OnLeaveChannel : SessionID = 1, UserID = 2" : "OnUnregister : UserID = 2");

            game.Send("chat world -1 bye");
            Assert.Equal("ChatMessage world 系统: bye", Next(bob));
            PumpUntil(() => !alice.IsEmpty, 300);
            Assert.Empty(alice);
        }

        [Fact]
        public void ClosedLink_LeavesItsChannelsAndWaitingJoins()
        {
            Start();
            ChatPeer game = WorldWithAliceAndBob(out _, out _);
            ChatPeer carol = Peer(out ConcurrentQueue<string> carolLines);
            carol.Send("join guild 4 Carol");
            Assert.Equal("JoinChannelResult guild 0", Next(carolLines));

            // Closes Alice's registered link and Carol's link, whose join is still waiting. A
            // later register 4 must find no join of Carol's to adopt.
            _peers[1].Dispose();
            carol.Dispose();
            WaitLog("ChannelUser Clean : UserID = 2, Channels = world.");
            WaitLog("OnClose ID = 3");
            game.Send("register 4");
            WaitLog("OnRegister : UserID = 4");
            Assert.DoesNotContain("OnJoinChannel Register", Log());
        }

        [Fact]
        public void IdleLink_GetsAnEmptyChatMessage()
        {
            Start("TimeOutValue", "300", "TimeOutCheck", "100");
            Peer(out ConcurrentQueue<string> idle);
            // With a 300 ms timeout checked every 100 ms, an idle link receives a ChatMessage
            // whose three strings are empty.
            Assert.Equal("ChatMessage  : ", Next(idle));
        }

        [Fact]
        public void LinkThatStopsReading_IsWarnedOfThenClosed()
        {
            Start();
            // The client never reads and has a small buffer, so the server's writes back up.
            TcpClient reader = new TcpClient { ReceiveBufferSize = 4096 };
            reader.Connect(IPAddress.Loopback, _port);
            WaitLog("OnAccept ID = 0");
            // 1100 frames of 60000 bytes are queued without pumping. The log shows a warning once
            // 513 wait and a close at 1025.
            for (int i = 0; i < 1100; i++)
                _server.SvSendMsg((ushort)0, new byte[60000]);

            Assert.Contains("Warning[ID = 0]: Net Blocking ... 513" + Environment.NewLine, Log());
            Assert.Contains("Warning[ID = 0]: Net Blocking ... 1025, and close it.", Log());
            WaitLog("OnClose ID = 0");
            reader.Dispose();
        }

        [Fact]
        public void BodyThatDoesNotParse_IsLogged_AndTheServerGoesOn()
        {
            Start();
            ChatPeer peer = Peer(out ConcurrentQueue<string> lines);
            // Id 9 is unknown. {3,0,5,119} is a join whose channel string claims 5 bytes but has
            // 1, so the read throws. Both must be logged, and the link must keep working.
            peer.SendRaw(ChatPeer.Frame(new byte[] { 9, 0 }));
            peer.SendRaw(ChatPeer.Frame(new byte[] { 3, 0, 5, 119 }));
            WaitLog("Parse Message Fail, ID = 0.");
            WaitLog("Message Data = 3,0,5,119.");

            peer.Send("join world 2 Alice");
            Assert.Equal("JoinChannelResult world 0", Next(lines));
        }

        [Fact]
        public void Frames_AreReadWhole_HoweverTheyArrive()
        {
            Start();
            ChatPeer peer = Peer(out ConcurrentQueue<string> lines);
            byte[] joins = ChatPeer.Frame(ChatPeer.Request("join world 2 Alice")).Concat(ChatPeer.Frame(ChatPeer.Request("join guild 2 Alice"))).ToArray();
            // The first 5 bytes are the length header, the request id and the length byte of
            // "world". The rest carries the end of the first frame and the whole second frame.
            peer.SendRaw(joins[..5]);
            PumpUntil(() => false, 100);
            peer.SendRaw(joins[5..]);
            Assert.Equal("JoinChannelResult world 0", Next(lines));
            Assert.Equal("JoinChannelResult guild 0", Next(lines));
        }

        [Fact]
        public void Figures_AreLoggedWhenTheirTimeComes()
        {
            Start();
            Peer(out ConcurrentQueue<string> lines).Send("join world 2 Alice");
            Assert.Equal("JoinChannelResult world 0", Next(lines));

            // Private timestamps are moved ten minutes back through reflection, so the next Update
            // logs the periodic figures at once. Renaming these fields breaks this test.
            foreach (string field in new[] { "_lastNetPrintTime", "_lastMemoryPrintTime" })
                typeof(BroadNetwork).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_server, DateTime.Now.AddMinutes(-10));
            _server.Update();
            // Bodies are counted without frame headers. The join is 2 + (1+5) + 4 + (1+5) = 18
            // bytes; the result is 2 + (1+5) + 4 = 12.
            Assert.Contains("NetworkFlux : Send = 12, Recv = 18.", Log());
            Assert.Contains("MemoryFlux : Usage = ", Log());
        }

        [Fact]
        public void ConvertXmlSpecialChar_EscapesTheFiveCharacters()
        {
            // The existing "&amp;" is escaped again to "&amp;amp;", so '&' is replaced and not
            // skipped.
            Assert.Equal("&lt;a b=&quot;1&quot;&gt;Tom &amp; &apos;Jerry&apos;&amp;amp;",
                _server.ConvertXmlSpecialChar("<a b=\"1\">Tom & 'Jerry'&amp;"));
        }
    }
}
