// Stand-in for Unity Netcode for GameObjects: managers in one process joined to each other,
// delivering named messages at once. One manager is the local game's (Singleton); a second one
// plays the remote peer.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, Reliable, ReliableSequenced }

    public sealed class NetworkManager
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; set; }
        readonly Dictionary<ulong, NetworkManager> peers = new();
        ulong nextClientId = 1;
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public void StartHost() { Start(); IsServer = IsConnectedClient = true; LocalClientId = ServerClientId; }
        public void StartClient() => Start();
        void Start() { Shutdown(); IsListening = true; CustomMessagingManager = new CustomMessagingManager(this); }

        /// <summary>Host side: joins a started client manager; both sides raise their connected callbacks.</summary>
        public ulong Connect(NetworkManager client)
        {
            ulong id = nextClientId++;
            peers[id] = client; client.peers[ServerClientId] = this;
            client.LocalClientId = id; client.IsConnectedClient = true;
            OnClientConnectedCallback?.Invoke(id); client.OnClientConnectedCallback?.Invoke(id);
            return id;
        }

        public void Disconnect(ulong clientId)
        {
            if (!peers.Remove(clientId, out var client)) return;
            client.peers.Clear(); client.IsConnectedClient = false;
            OnClientDisconnectCallback?.Invoke(clientId); client.OnClientDisconnectCallback?.Invoke(clientId);
        }

        public void Shutdown()
        {
            if (IsServer) foreach (var id in peers.Keys.ToList()) Disconnect(id);
            else peers.GetValueOrDefault(ServerClientId)?.Disconnect(LocalClientId);
            IsListening = IsServer = IsConnectedClient = false; CustomMessagingManager = null;
        }

        internal void Deliver(string name, ulong clientId, byte[] payload) =>
            peers.GetValueOrDefault(clientId)?.CustomMessagingManager?.Receive(name, LocalClientId, payload);

        internal IEnumerable<ulong> Peers => peers.Keys.ToList();
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager owner;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        internal CustomMessagingManager(NetworkManager owner) => this.owner = owner;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        /// <summary>
        /// The delivery mode is ignored, so even Unreliable sends arrive and in order, unlike
        /// Netcode, where Unreliable may drop or reorder them.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            owner.Deliver(name, clientId, messageStream.ToArray());
        public void SendNamedMessageToAll(string name, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (var id in owner.Peers) SendNamedMessage(name, id, messageStream, networkDelivery);
        }

        internal void Receive(string name, ulong sender, byte[] payload) => handlers.GetValueOrDefault(name)?.Invoke(sender, new FastBufferReader(payload));
    }

    public struct FastBufferWriter : IDisposable
    {
        readonly byte[] buffer;
        int length;
        public FastBufferWriter(int size, Allocator allocator) { buffer = new byte[size]; length = 0; }
        public void WriteByteSafe(byte value)
        {
            if (length >= buffer.Length) throw new OverflowException("Writing past the end of the buffer.");
            buffer[length++] = value;
        }
        public byte[] ToArray() => buffer[..length];
        /// <summary>
        /// Dispose does nothing here, while Netcode's writer releases its native buffer and must be
        /// disposed.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        readonly byte[] buffer;
        int position;
        public FastBufferReader(byte[] payload) { buffer = payload; position = 0; }
        public bool TryBeginRead(int bytes) => buffer.Length - position >= bytes;
        public void ReadByteSafe(out byte value)
        {
            if (position >= buffer.Length) throw new OverflowException("Reading past the end of the buffer.");
            value = buffer[position++];
        }
    }
}
