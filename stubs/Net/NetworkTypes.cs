// Stand-in for Microsoft.Xna.Framework.Net (XNA 3.1 System Link / LIVE sessions): the gamers, packets,
// enums, event args and exceptions that go with NetworkSession (NetworkSession.cs).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Imitates XNA's networking types: local gamers queue incoming packets as byte arrays, packet
    /// readers and writers wrap memory streams, and gamer actions are passed on to the owning
    /// session.
    /// </summary>
    public enum NetworkSessionType { Local, SystemLink, PlayerMatch, Ranked }
    public enum NetworkSessionState { Lobby, Playing, Ended }
    public enum NetworkSessionEndReason { ClientSignedOut, HostEndedSession, RemovedByHost, Disconnected }
    public enum SendDataOptions { None, Reliable, InOrder, ReliableInOrder }

    public class NetworkGamer : Gamer
    {
        internal readonly NetworkSession session;
        internal bool ready;
        internal int port; // where the gamer's machine listens, should it become host

        internal NetworkGamer(NetworkSession session, byte id, string gamertag, bool ready)
        {
            this.session = session;
            this.ready = ready;
            Id = id;
            Gamertag = gamertag;
            Machine = new NetworkMachine(session, id);
        }

        public byte Id { get; }
        public bool IsLocal => this is LocalNetworkGamer;
        public bool IsReady => ready;
        public bool HasLeftSession { get; internal set; }
        public NetworkMachine Machine { get; }

        // Completes in the session's next Update, on the game thread.
        public IAsyncResult BeginGetProfile(AsyncCallback callback, object state) => session.BeginGetProfile(callback, state);

        /// <summary>
        /// Ignores the result and returns a newly constructed profile, unlike XNA, where this
        /// returns the profile of the gamer the request was made for.
        /// </summary>
        public GamerProfile EndGetProfile(IAsyncResult result) => new GamerProfile();
    }

    public sealed class LocalNetworkGamer : NetworkGamer
    {
        internal readonly Queue<(NetworkGamer, byte[])> inbox = new Queue<(NetworkGamer, byte[])>();

        internal LocalNetworkGamer(NetworkSession session, byte id, string gamertag, bool ready) : base(session, id, gamertag, ready)
        {
        }

        public new bool IsReady
        {
            get { return ready; }
            set
            {
                if (value != ready)
                {
                    ready = value;
                    session.PostReady(Id, value);
                }
            }
        }

        public bool IsDataAvailable => inbox.Count > 0;

        /// <summary>
        /// The options argument is ignored here, unlike XNA, where it chooses reliable and in-order
        /// delivery; the packet is handed to the session addressed to all gamers.
        /// </summary>
        public void SendData(PacketWriter data, SendDataOptions options) => session.SendData(data, NetworkSession.All);

        /// <summary>
        /// As above, the options argument is ignored in this stub, while XNA uses it to set
        /// delivery for this one recipient.
        /// </summary>
        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient) => session.SendData(data, recipient.Id);

        // Replaces the reader's content with the next packet.
        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            (NetworkGamer from, byte[] bytes) = inbox.Dequeue();
            sender = from;
            MemoryStream stream = (MemoryStream)data.BaseStream;
            stream.SetLength(0);
            stream.Write(bytes, 0, bytes.Length);
            stream.Position = 0;
            return bytes.Length;
        }
    }

    public sealed class NetworkMachine
    {
        readonly NetworkSession session;
        readonly byte id;

        internal NetworkMachine(NetworkSession session, byte id)
        {
            this.session = session;
            this.id = id;
        }

        public void RemoveFromSession() => session.Kick(id);
    }

    public class PacketWriter : BinaryWriter
    {
        public PacketWriter() : base(new MemoryStream())
        {
        }

        public int Length => (int)BaseStream.Length;

        public void Write(Vector2 value)
        {
            Write(value.X);
            Write(value.Y);
        }
    }

    public class PacketReader : BinaryReader
    {
        public PacketReader() : base(new MemoryStream())
        {
        }

        public int Length => (int)BaseStream.Length;
        public int Position { get { return (int)BaseStream.Position; } set { BaseStream.Position = value; } }

        public Vector2 ReadVector2()
        {
            float x = ReadSingle();
            return new Vector2(x, ReadSingle());
        }
    }

    public class NetworkSessionProperties
    {
        readonly int?[] values = new int?[8];

        public int? this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }
    }

    public sealed class AvailableNetworkSession
    {
        internal int port;
        internal string joinerTag;

        public string HostGamertag { get; internal set; }
        public int OpenPublicGamerSlots { get; internal set; }
        public int OpenPrivateGamerSlots { get; internal set; }
    }

    public sealed class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> list) : base(list)
        {
        }
    }

    class AsyncResult : IAsyncResult
    {
        readonly ManualResetEvent done = new ManualResetEvent(false);
        internal object result;

        internal AsyncResult(object state) { AsyncState = state; }

        public object AsyncState { get; }
        public WaitHandle AsyncWaitHandle => done;
        public bool CompletedSynchronously => false;
        public bool IsCompleted { get; private set; }

        internal void Complete(object result, AsyncCallback callback)
        {
            this.result = result;
            IsCompleted = true;
            done.Set();
            if (callback != null)
            {
                callback(this);
            }
        }
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        public GamerJoinedEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        public GamerLeftEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; }
    }

    public class GameStartedEventArgs : EventArgs
    {
    }

    public class GameEndedEventArgs : EventArgs
    {
    }

    public class NetworkSessionEndedEventArgs : EventArgs
    {
        public NetworkSessionEndedEventArgs(NetworkSessionEndReason endReason) { EndReason = endReason; }
        public NetworkSessionEndReason EndReason { get; }
    }

    public class HostChangedEventArgs : EventArgs
    {
        public HostChangedEventArgs(NetworkGamer oldHost, NetworkGamer newHost) { OldHost = oldHost; NewHost = newHost; }
        public NetworkGamer OldHost { get; }
        public NetworkGamer NewHost { get; }
    }

    public class InviteAcceptedEventArgs : EventArgs
    {
        public InviteAcceptedEventArgs(SignedInGamer gamer, bool isCurrentSession) { Gamer = gamer; IsCurrentSession = isCurrentSession; }
        public SignedInGamer Gamer { get; }
        public bool IsCurrentSession { get; }
    }

    public class NetworkException : Exception
    {
        public NetworkException(string message) : base(message) { }
    }

    public class NetworkSessionJoinException : NetworkException
    {
        public NetworkSessionJoinException(string message) : base(message) { }
    }
}
