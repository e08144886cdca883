// Stand-in for Microsoft.Xna.Framework.Net.NetworkSession (XNA 3.1 System Link / LIVE sessions): sessions
// between game processes on this machine. The host listens on a TCP port at Address and publishes its open
// session as a file in SessionFolder, where BeginFind looks; clients connect to the host, which relays
// every message (gamers joining and leaving, ready flags, game state, data packets) keeping the sender.
// Messages are length-prefixed frames whose first byte is their kind. Sockets are read on background
// threads into a queue that Update drains, so every event is raised from Update (but GamerJoined for the
// gamers already there, raised as its handler is added). Every gamer listens on a port of its own: with
// AllowHostMigration, when the host leaves (or its connection drops) the remaining gamer with the lowest id
// becomes host, publishes the session and the others reconnect to it; each raises HostChanged(old, new),
// then GamerLeft for the old host. Without it, or with no gamer left, the session ends.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public sealed class NetworkSession : IDisposable
    {
        // Frame kinds. Hello: tag, port. Info: type, host tag, open public, open private. Welcome: your id, host id,
        // state, max gamers, type, host migration, join in progress, count, then id, tag, ready, port for each.
        // Joined: id, tag, ready, port. Left: id. Ready: id, ready. State: state. Data: sender, recipient (All for
        // everyone), bytes. End: reason. Rejoin: id, to a new host. Lost (never sent): the host's connection dropped.
        const byte Hello = 1, Query = 2, Info = 3, Welcome = 4, Refuse = 5, Joined = 6, Left = 7, Ready = 8, State = 9, Data = 10, End = 11, Rejoin = 12, Lost = 13;
        internal const byte All = 255;

        class Peer
        {
            public byte Id;
            public string Tag;
            public bool Ready;
            public int Port;
            public List<byte[]> Pending; // after a host change, what is sent to the gamer until it reconnects
            public TcpClient Client;
            public Stream Stream;
        }

        public static IPAddress Address { get; set; } = IPAddress.Loopback;
        public static string SessionFolder { get; set; } = Path.Combine(Path.GetTempPath(), "CrateExpectationsSessions");

        public static event EventHandler<InviteAcceptedEventArgs> InviteAccepted;

        // As in XNA, a handler added is told at once of the gamers already in the session.
        public event EventHandler<GamerJoinedEventArgs> GamerJoined
        {
            add { gamerJoined += value; all.ForEach(g => value(this, new GamerJoinedEventArgs(g))); }
            remove { gamerJoined -= value; }
        }
        EventHandler<GamerJoinedEventArgs> gamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<GameStartedEventArgs> GameStarted;
        public event EventHandler<GameEndedEventArgs> GameEnded;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;
        public event EventHandler<HostChangedEventArgs> HostChanged;

        readonly List<NetworkGamer> all = new List<NetworkGamer>();
        readonly List<NetworkGamer> remote = new List<NetworkGamer>();
        readonly List<LocalNetworkGamer> local = new List<LocalNetworkGamer>();
        readonly ConcurrentQueue<byte[]> inbox = new ConcurrentQueue<byte[]>();
        readonly List<Action> later = new List<Action>();
        readonly object sync = new object();
        byte localId, hostId;
        TcpListener listener;
        NetworkSessionType type;

        // Host only: the gamers as the host relays to them (roster[0] is the host), guarded by sync.
        int privateSlots;
        byte nextId = 1;
        readonly List<Peer> roster = new List<Peer>();
        string file;
        DateTime rejoinBy = DateTime.MaxValue;

        // Client only: the connection to the host.
        TcpClient client;
        Stream stream;

        NetworkSession()
        {
            AllGamers = new GamerCollection<NetworkGamer>(all);
            RemoteGamers = new GamerCollection<NetworkGamer>(remote);
            LocalGamers = new GamerCollection<LocalNetworkGamer>(local);
            SessionProperties = new NetworkSessionProperties();
        }

        public GamerCollection<NetworkGamer> AllGamers { get; }
        public GamerCollection<NetworkGamer> RemoteGamers { get; }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get; }
        public NetworkGamer Host => FindGamerById(hostId);
        public bool IsHost { get; private set; }
        public bool IsDisposed { get; private set; }
        public bool IsEveryoneReady => all.TrueForAll(g => g.IsReady);
        public int MaxGamers { get; set; }
        public NetworkSessionState SessionState { get; private set; }
        public NetworkSessionProperties SessionProperties { get; private set; }
        public bool AllowHostMigration { get; set; }
        public bool AllowJoinInProgress { get; set; }

        public static NetworkSession Create(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers, int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties)
        {
            NetworkSession session = new NetworkSession();
            string tag = localGamers.First().Gamertag;
            session.IsHost = true;
            session.type = sessionType;
            session.MaxGamers = maxGamers;
            session.privateSlots = privateGamerSlots;
            session.SessionProperties = sessionProperties ?? session.SessionProperties;
            session.roster.Add(new Peer { Id = 0, Tag = tag, Port = session.Listen() });
            session.AddGamer(0, tag, false, session.Port);
            session.Publish();
            return session;
        }

        int Listen()
        {
            listener = new TcpListener(Address, 0);
            listener.Start();
            return Port;
        }

        int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        // Host: makes the session found by a search and admits gamers.
        void Publish()
        {
            Directory.CreateDirectory(SessionFolder);
            file = Path.Combine(SessionFolder, type + "-" + Port);
            File.WriteAllText(file, Port.ToString());
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static IAsyncResult BeginFind(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers, NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState)
        {
            AsyncResult result = new AsyncResult(asyncState);
            string tag = localGamers.First().Gamertag;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The game stores the IAsyncResult after BeginFind returns and checks it in the callback.
                Thread.Sleep(200);
                result.Complete(Find(sessionType, tag), callback);
            });
            return result;
        }

        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result)
        {
            result.AsyncWaitHandle.WaitOne();
            return (AvailableNetworkSessionCollection)((AsyncResult)result).result;
        }

        // Asks each published session of the type for its host and open slots; a stale file is skipped.
        static AvailableNetworkSessionCollection Find(NetworkSessionType sessionType, string tag)
        {
            List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
            string[] files = Directory.Exists(SessionFolder) ? Directory.GetFiles(SessionFolder, sessionType + "-*") : new string[0];
            foreach (string path in files)
            {
                try
                {
                    int port = int.Parse(File.ReadAllText(path));
                    using (TcpClient c = new TcpClient())
                    {
                        c.Connect(Address, port);
                        c.ReceiveTimeout = 2000;
                        Send(c.GetStream(), Frame(Query));
                        BinaryReader r = Reader(ReadFrame(c.GetStream()));
                        if (r.ReadByte() == (byte)sessionType)
                        {
                            found.Add(new AvailableNetworkSession { port = port, joinerTag = tag, HostGamertag = r.ReadString(), OpenPublicGamerSlots = r.ReadInt32(), OpenPrivateGamerSlots = r.ReadInt32() });
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return new AvailableNetworkSessionCollection(found);
        }

        // Returns once the host has accepted and sent the gamers.
        public static NetworkSession Join(AvailableNetworkSession availableSession)
        {
            TcpClient c = new TcpClient();
            NetworkSession session = new NetworkSession();
            byte[] f = null;
            try
            {
                c.Connect(Address, availableSession.port);
                c.ReceiveTimeout = 5000;
                Send(c.GetStream(), Frame(Hello, availableSession.joinerTag, session.Listen()));
                f = ReadFrame(c.GetStream());
                c.ReceiveTimeout = 0;
            }
            catch (Exception)
            {
            }
            if (f == null || f[0] != Welcome)
            {
                c.Close();
                session.listener?.Stop();
                throw new NetworkSessionJoinException("The session could not be joined");
            }
            BinaryReader r = Reader(f);
            session.client = c;
            session.stream = c.GetStream();
            session.localId = r.ReadByte();
            session.hostId = r.ReadByte();
            session.SessionState = (NetworkSessionState)r.ReadByte();
            session.MaxGamers = r.ReadInt32();
            session.type = (NetworkSessionType)r.ReadByte();
            session.AllowHostMigration = r.ReadBoolean();
            session.AllowJoinInProgress = r.ReadBoolean();
            for (int n = r.ReadByte(); n > 0; n--)
            {
                session.AddGamer(r.ReadByte(), r.ReadString(), r.ReadBoolean(), r.ReadInt32());
            }
            new Thread(session.ReadHost) { IsBackground = true }.Start();
            return session;
        }

        public static NetworkSession JoinInvited(IEnumerable<SignedInGamer> localGamers)
        {
            throw new NetworkSessionJoinException("No invite was accepted");
        }

        public NetworkGamer FindGamerById(byte gamerId) => all.Find(g => g.Id == gamerId);

        public void StartGame() => SetState(NetworkSessionState.Playing);

        public void EndGame() => SetState(NetworkSessionState.Lobby);

        void SetState(NetworkSessionState state)
        {
            if (!IsHost)
            {
                throw new InvalidOperationException("Only the host can start or end the game");
            }
            lock (sync)
            {
                SessionState = state;
                if (state == NetworkSessionState.Lobby)
                {
                    roster.ForEach(p => p.Ready = false);
                }
                Dispatch(Frame(State, (byte)state), All);
            }
        }

        // Completes profile requests and raises the events for everything received since the last call.
        public void Update()
        {
            List<Action> now = new List<Action>(later);
            later.Clear();
            foreach (Action action in now)
            {
                action();
            }
            byte[] f;
            while (!IsDisposed && inbox.TryDequeue(out f))
            {
                Apply(f);
            }
            if (IsHost && DateTime.UtcNow > rejoinBy)
            {
                // gamers that have not reconnected since the host changed have left
                lock (sync)
                {
                    roster.FindAll(p => p.Pending != null).ForEach(Remove);
                }
                rejoinBy = DateTime.MaxValue;
            }
        }

        void Apply(byte[] f)
        {
            BinaryReader r = Reader(f);
            NetworkGamer gamer;
            switch (f[0])
            {
                case Joined:
                    byte id = r.ReadByte();
                    gamer = FindGamerById(id) ?? AddGamer(id, r.ReadString(), r.ReadBoolean(), r.ReadInt32());
                    gamerJoined?.Invoke(this, new GamerJoinedEventArgs(gamer));
                    break;
                case Left:
                    gamer = FindGamerById(r.ReadByte());
                    if (gamer != null)
                    {
                        all.Remove(gamer);
                        remote.Remove(gamer);
                        gamer.HasLeftSession = true;
                        GamerLeft?.Invoke(this, new GamerLeftEventArgs(gamer));
                        gamer.IsDisposed = true;
                    }
                    break;
                case Ready:
                    gamer = FindGamerById(r.ReadByte());
                    if (gamer != null)
                    {
                        gamer.ready = r.ReadBoolean();
                    }
                    break;
                case State:
                    SessionState = (NetworkSessionState)r.ReadByte();
                    if (SessionState == NetworkSessionState.Playing)
                    {
                        GameStarted?.Invoke(this, new GameStartedEventArgs());
                    }
                    else
                    {
                        // As in XNA, the ready flags are cleared when the game ends.
                        all.ForEach(g => g.ready = false);
                        GameEnded?.Invoke(this, new GameEndedEventArgs());
                    }
                    break;
                case Data:
                    gamer = FindGamerById(f[1]);
                    if (gamer != null)
                    {
                        local[0].inbox.Enqueue((gamer, f[3..]));
                    }
                    break;
                case Lost:
                    NetworkGamer oldHost = Host;
                    all.Remove(oldHost);
                    remote.Remove(oldHost);
                    oldHost.HasLeftSession = true;
                    client.Close();
                    NetworkGamer newHost = all.OrderBy(g => g.Id).First();
                    if (!AllowHostMigration || !MoveHost(newHost))
                    {
                        goto case End;
                    }
                    HostChanged?.Invoke(this, new HostChangedEventArgs(oldHost, newHost));
                    GamerLeft?.Invoke(this, new GamerLeftEventArgs(oldHost));
                    oldHost.IsDisposed = true;
                    break;
                case End:
                    SessionState = NetworkSessionState.Ended;
                    SessionEnded?.Invoke(this, new NetworkSessionEndedEventArgs(f[0] == End ? (NetworkSessionEndReason)f[1] : NetworkSessionEndReason.HostEndedSession));
                    break;
            }
        }

        // Client, once the host has gone: becomes the host, or reconnects to the new one.
        bool MoveHost(NetworkGamer newHost)
        {
            hostId = newHost.Id;
            if (newHost.IsLocal)
            {
                lock (sync)
                {
                    IsHost = true;
                    nextId = (byte)(all.Max(g => g.Id) + 1);
                    roster.Add(new Peer { Id = localId, Tag = newHost.Gamertag, Ready = newHost.IsReady, Port = Port });
                    roster.AddRange(remote.Select(g => new Peer { Id = g.Id, Tag = g.Gamertag, Ready = g.IsReady, Port = g.port, Pending = new List<byte[]>() }));
                    rejoinBy = DateTime.UtcNow.AddSeconds(5);
                }
                Publish();
                return true;
            }
            try
            {
                client = new TcpClient();
                client.Connect(Address, newHost.port);
                stream = client.GetStream();
                Send(stream, Frame(Rejoin, localId));
                new Thread(ReadHost) { IsBackground = true }.Start();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        NetworkGamer AddGamer(byte id, string tag, bool ready, int port)
        {
            NetworkGamer gamer;
            if (id == localId)
            {
                LocalNetworkGamer localGamer = new LocalNetworkGamer(this, id, tag, ready);
                local.Add(localGamer);
                gamer = localGamer;
            }
            else
            {
                gamer = new NetworkGamer(this, id, tag, ready);
                remote.Add(gamer);
            }
            gamer.port = port;
            all.Add(gamer);
            return gamer;
        }

        internal IAsyncResult BeginGetProfile(AsyncCallback callback, object state)
        {
            AsyncResult result = new AsyncResult(state);
            later.Add(() => result.Complete(new GamerProfile(), callback));
            return result;
        }

        internal void PostReady(byte id, bool ready) => Post(Frame(Ready, id, ready));

        internal void SendData(PacketWriter data, byte recipient)
        {
            Post(Frame(Data, localId, recipient, ((MemoryStream)data.BaseStream).ToArray()));
            data.BaseStream.SetLength(0);
        }

        // Sends a frame from the local gamer: to the host, or (on the host) straight to its recipients.
        void Post(byte[] f)
        {
            if (IsDisposed)
            {
                return;
            }
            if (!IsHost)
            {
                Send(stream, f);
                return;
            }
            lock (sync)
            {
                if (f[0] == Ready)
                {
                    roster[0].Ready = f[2] != 0;
                }
                Dispatch(f, localId);
            }
        }

        internal void Kick(byte id)
        {
            if (!IsHost || id == localId)
            {
                throw new InvalidOperationException("Only the host can remove another machine");
            }
            lock (sync)
            {
                Peer peer = roster.Find(p => p.Id == id);
                if (peer != null)
                {
                    EndPeer(peer, NetworkSessionEndReason.RemovedByHost);
                    Remove(peer);
                }
            }
        }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            listener.Stop();
            if (IsHost)
            {
                File.Delete(file);
                lock (sync)
                {
                    foreach (Peer peer in roster.Skip(1))
                    {
                        // with host migration the connection just closes, and the others choose a new host
                        EndPeer(peer, AllowHostMigration ? (NetworkSessionEndReason?)null : NetworkSessionEndReason.HostEndedSession);
                    }
                    roster.RemoveRange(1, roster.Count - 1);
                }
            }
            else
            {
                client.Close();
            }
        }

        // Host: the caller holds sync. Sends the frame to each remote gamer it is for except skip, and
        // queues it for the host's own Update unless the host sent it.
        void Dispatch(byte[] f, byte skip)
        {
            bool toOne = f[0] == Data && f[2] != All;
            foreach (Peer peer in roster)
            {
                if (peer.Id != skip && (!toOne || f[2] == peer.Id))
                {
                    if (peer.Stream != null)
                    {
                        Send(peer.Stream, f);
                    }
                    else
                    {
                        peer.Pending?.Add(f);
                    }
                }
            }
            if (skip != localId && (!toOne || f[2] == localId))
            {
                inbox.Enqueue(f);
            }
        }

        // Host: the caller holds sync.
        void Remove(Peer peer)
        {
            if (peer != null && roster.Remove(peer))
            {
                Dispatch(Frame(Left, peer.Id), All);
            }
        }

        // Host: the caller holds sync. The peer closes its end once it has read the End frame, or without one
        // (no reason) once it has handed the session on.
        static void EndPeer(Peer peer, NetworkSessionEndReason? reason)
        {
            if (reason != null)
            {
                Send(peer.Stream, Frame(End, (byte)reason));
            }
            try
            {
                peer.Client.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception)
            {
            }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient c = listener.AcceptTcpClient();
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        // Host: answers a find, or admits a joining gamer and relays what it sends until it leaves.
        void Serve(TcpClient c)
        {
            Stream s = c.GetStream();
            byte[] f = ReadFrame(s);
            Peer peer = null;
            lock (sync)
            {
                int open = IsDisposed || (SessionState != NetworkSessionState.Lobby && !AllowJoinInProgress) ? 0 : Math.Max(0, MaxGamers - privateSlots - roster.Count);
                if (f != null && f[0] == Query)
                {
                    Send(s, Frame(Info, (byte)type, roster[0].Tag, open, privateSlots));
                }
                else if (f != null && f[0] == Hello && open > 0)
                {
                    BinaryReader r = Reader(f);
                    peer = new Peer { Id = nextId++, Tag = r.ReadString(), Port = r.ReadInt32(), Client = c, Stream = s };
                    roster.Add(peer);
                    List<object> parts = new List<object> { peer.Id, localId, (byte)SessionState, MaxGamers, (byte)type, AllowHostMigration, AllowJoinInProgress, (byte)roster.Count };
                    foreach (Peer p in roster)
                    {
                        parts.Add(p.Id);
                        parts.Add(p.Tag);
                        parts.Add(p.Ready);
                        parts.Add(p.Port);
                    }
                    Send(s, Frame(Welcome, parts.ToArray()));
                    Dispatch(Frame(Joined, peer.Id, peer.Tag, false, peer.Port), peer.Id);
                }
                else if (f != null && f[0] == Rejoin && (peer = roster.Find(p => p.Id == f[1] && p.Pending != null)) != null)
                {
                    // a gamer of the session, back after the host changed: what it missed, then as before
                    peer.Client = c;
                    peer.Pending.ForEach(p => Send(s, p));
                    peer.Pending = null;
                    peer.Stream = s;
                }
                else
                {
                    Send(s, Frame(Refuse));
                }
            }
            while (peer != null && (f = ReadFrame(s)) != null)
            {
                lock (sync)
                {
                    if (!roster.Contains(peer))
                    {
                        continue;
                    }
                    if (f[0] == Ready)
                    {
                        peer.Ready = f[2] != 0;
                    }
                    if (f[0] == Ready || f[0] == Data)
                    {
                        f[1] = peer.Id;
                        Dispatch(f, peer.Id);
                    }
                }
            }
            lock (sync)
            {
                Remove(peer);
            }
            c.Close();
        }

        // Client: queues what the host sends; a closed connection means the host has gone.
        void ReadHost()
        {
            byte[] f;
            while ((f = ReadFrame(stream)) != null && f[0] != End)
            {
                inbox.Enqueue(f);
            }
            inbox.Enqueue(f ?? Frame(Lost));
        }

        static byte[] Frame(byte kind, params object[] parts)
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            w.Write(kind);
            foreach (object part in parts)
            {
                if (part is byte b) w.Write(b);
                else if (part is bool flag) w.Write(flag);
                else if (part is int i) w.Write(i);
                else if (part is string text) w.Write(text);
                else w.Write((byte[])part);
            }
            return m.ToArray();
        }

        // Reads a frame's fields after its kind byte.
        static BinaryReader Reader(byte[] f) => new BinaryReader(new MemoryStream(f, 1, f.Length - 1));

        static void Send(Stream s, byte[] f)
        {
            byte[] buffer = new byte[f.Length + 4];
            BitConverter.GetBytes(f.Length).CopyTo(buffer, 0);
            f.CopyTo(buffer, 4);
            try
            {
                s.Write(buffer, 0, buffer.Length);
            }
            catch (Exception)
            {
            }
        }

        static byte[] ReadFrame(Stream s)
        {
            try
            {
                byte[] length = new byte[4];
                s.ReadExactly(length);
                byte[] f = new byte[BitConverter.ToInt32(length)];
                s.ReadExactly(f);
                return f;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
