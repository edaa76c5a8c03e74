// Replacement for the maker's ServerUtility library, which can't be had: the TCP server that BroadNetwork derives from.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using NLog;

namespace ServerUtility
{
    /// <summary>
    /// TCP server of framed messages (a 2-byte little-endian body length, then the body);
    /// the network threads queue their events and Update hands them over on the caller's thread
    /// </summary>
    public abstract class NetWorkLink
    {
        /// <summary>
        /// One accepted link and the frames still waiting to be written
        /// </summary>
        private class Link
        {
            public Socket Sock;
            public NetworkStream Stream;
            public IPEndPoint Remote;
            public Queue<byte[]> Waiting = new Queue<byte[]>();
            public bool Writing = false;
        }

        private Logger _logger = LogManager.CreateNullLogger();
        private TcpListener _listener = null;
        private Link[] _links = new Link[0];
        private ConcurrentQueue<Action> _events = new ConcurrentQueue<Action>();

        public void SetLogger(Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Listens on every IPv4 address of the machine; link ids are 0 .. maxConnect-1
        /// </summary>
        public void Create(ushort port, ushort maxConnect)
        {
            _links = new Link[maxConnect];
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            _ = AcceptLoop(_listener);
        }

        public void Destroy()
        {
            _listener?.Stop();
            lock (_links)
            {
                foreach (Link link in _links)
                    link?.Sock.Close();
            }
        }

        /// <summary>
        /// Hands over, in order, the accepts, bodies and closes that the network threads queued
        /// </summary>
        public void Update()
        {
            while (_events.TryDequeue(out Action ev))
                ev();
        }

        /// <summary>
        /// The peer's IPv4 address with its first octet in the high byte
        /// </summary>
        public void GetRemoteAddress(ushort id, ref uint ip, ref ushort port)
        {
            IPEndPoint remote = GetLink(id).Remote;
            ip = BinaryPrimitives.ReadUInt32BigEndian(remote.Address.GetAddressBytes());
            port = (ushort)remote.Port;
        }

        /// <summary>
        /// Swaps the four bytes of an address, giving what new IPAddress(long) takes
        /// </summary>
        public uint ReverseIP(uint ip)
        {
            return BinaryPrimitives.ReverseEndianness(ip);
        }

        /// <summary>
        /// Frames and queues msg without blocking; returns how many of the link's messages still wait to be written
        /// </summary>
        public int SendMsg(ushort id, byte[] msg)
        {
            Link link = GetLink(id);
            if (link == null) return 0;

            byte[] frame = new byte[msg.Length + 2];
            BinaryPrimitives.WriteUInt16LittleEndian(frame, (ushort)msg.Length);
            msg.CopyTo(frame, 2);
            lock (link)
            {
                link.Waiting.Enqueue(frame);
                if (!link.Writing)
                {
                    link.Writing = true;
                    Task.Run(() => WriteLoop(link));
                }
                return link.Waiting.Count;
            }
        }

        /// <summary>
        /// Ends a link; its OnClose follows in Update
        /// </summary>
        public void CloseLink(ushort id, string reason)
        {
            Link link = GetLink(id);
            if (link == null) return;
            _logger.Info("CloseLink ID = {0}, Reason = {1}.", id, reason);
            link.Sock.Close();
        }

        public abstract void OnAccept(ushort id);
        public abstract void OnClose(ushort id);
        public abstract void OnRecv(ushort id, ref byte data, int len);
        /// <summary>
        /// For outgoing links, which this library's server never opens
        /// </summary>
        public abstract void OnConnect(ushort id, ref byte Act);
        public abstract void OnConnectFailed(ref byte Act);

        private Link GetLink(ushort id)
        {
            lock (_links)
            {
                return id < _links.Length ? _links[id] : null;
            }
        }

        private async Task AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                Socket sock;
                try
                {
                    sock = await listener.AcceptSocketAsync();
                }
                catch (Exception)
                {
                    return; //Destroy stopped the listener
                }

                Link link = new Link { Sock = sock, Stream = new NetworkStream(sock), Remote = (IPEndPoint)sock.RemoteEndPoint };
                int id;
                lock (_links)
                {
                    id = Array.IndexOf(_links, null);
                    if (id >= 0) _links[id] = link;
                }
                if (id < 0)
                {
                    _logger.Warn("Link refused: all {0} link ids are in use.", _links.Length);
                    sock.Close();
                    continue;
                }
                _events.Enqueue(() => OnAccept((ushort)id));
                _ = ReadLoop((ushort)id, link);
            }
        }

        private async Task ReadLoop(ushort id, Link link)
        {
            byte[] head = new byte[2];
            try
            {
                while (true)
                {
                    await link.Stream.ReadExactlyAsync(head);
                    byte[] body = new byte[BinaryPrimitives.ReadUInt16LittleEndian(head)];
                    await link.Stream.ReadExactlyAsync(body);
                    _events.Enqueue(() => OnRecv(id, ref MemoryMarshal.GetArrayDataReference(body), body.Length));
                }
            }
            catch (Exception)
            {
                //peer closed, error or CloseLink
            }
            link.Sock.Close();
            _events.Enqueue(() =>
            {
                lock (_links)
                {
                    _links[id] = null;
                }
                OnClose(id);
            });
        }

        private async Task WriteLoop(Link link)
        {
            try
            {
                while (true)
                {
                    byte[] frame;
                    lock (link)
                    {
                        if (link.Waiting.Count == 0)
                        {
                            link.Writing = false;
                            return;
                        }
                        frame = link.Waiting.Peek();
                    }
                    await link.Stream.WriteAsync(frame);
                    lock (link)
                    {
                        link.Waiting.Dequeue();
                    }
                }
            }
            catch (Exception)
            {
                link.Sock.Close(); //the read loop then ends the link
            }
        }
    }
}
