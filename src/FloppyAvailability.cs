/*
 * Shares the feature's on/off setting across a Netcode session. The server, or a game that is not
 * networked, takes the value from the plugin config, and clients learn it through two named
 * messages. Tick must be called repeatedly. It binds handlers and connection callbacks to the
 * current NetworkManager and its CustomMessagingManager, rebinds when either changes, and calls
 * Dispose when networking stops. The server broadcasts when it binds and whenever the config value
 * changes. A client with no known value sends a request every 0.75 seconds until a state reply
 * arrives. Each message starts with version byte 1, and a state message adds a 0 or 1 value.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Horse.Floppy
{
    internal static class FloppyAvailability
    {
        /// <summary>
        /// Server and client must use the same names and version byte, or messages are silently
        /// ignored.
        /// </summary>
        private const string StateMessage = "horse.mycopunk.floppy.availability.v1";
        private const string RequestMessage = "horse.mycopunk.floppy.availability-request.v1";
        private static NetworkManager manager;
        private static CustomMessagingManager messages;
        /// <summary>
        /// On a client, remoteKnown and remoteEnabled hold the server's last reply. On the server,
        /// lastPreference is the config value last broadcast, and Tick compares against it to
        /// detect changes.
        /// </summary>
        private static bool remoteKnown, remoteEnabled, lastPreference;
        private static float nextRequest;

        /// <summary>
        /// The local config decides when there is no manager, it isn't listening, or this side is
        /// the server.
        /// </summary>
        internal static bool CanEdit => NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening
            || NetworkManager.Singleton.IsServer;

        /// <summary>
        /// A client counts as synchronized only while it is bound to the current singleton and has
        /// received a state message since binding.
        /// </summary>
        internal static bool IsSynchronized => CanEdit
            || (manager == NetworkManager.Singleton && messages != null && remoteKnown);

        /// <summary>
        /// An unsynchronized client reads false, so the feature stays off until the server answers.
        /// </summary>
        internal static bool Enabled => CanEdit ? FloppyPlugin.Instance?.Enabled.Value ?? false : IsSynchronized && remoteEnabled;

        /// <summary>
        /// Ignored on clients. Setting lastPreference here stops the next Tick from broadcasting
        /// the same change again.
        /// </summary>
        internal static void SetEnabled(bool enabled)
        {
            if (!CanEdit || FloppyPlugin.Instance == null)
                return;
            FloppyPlugin.Instance.Enabled.Value = enabled;
            FloppyPlugin.Instance.Config.Save();
            lastPreference = enabled;
            if (manager != null && manager.IsServer)
                Broadcast();
        }

        internal static void Tick(float now)
        {
            NetworkManager currentManager = NetworkManager.Singleton;
            CustomMessagingManager currentMessages = currentManager != null && currentManager.IsListening
                ? currentManager.CustomMessagingManager : null;
            // When networking is gone, the old bindings are released once, and later calls return
            // early.
            if (currentManager == null || !currentManager.IsListening || currentMessages == null)
            {
                if (messages != null || manager != null)
                    Dispose();
                return;
            }

            // When the session or manager has been replaced, old handlers are removed before new
            // ones are registered. Remote state is reset, and nextRequest = now makes a client ask
            // on this same Tick.
            if (manager != currentManager || messages != currentMessages)
            {
                Dispose();
                manager = currentManager;
                messages = currentMessages;
                remoteKnown = false;
                nextRequest = now;
                lastPreference = FloppyPlugin.Instance?.Enabled.Value ?? false;
                messages.RegisterNamedMessageHandler(StateMessage, OnState);
                messages.RegisterNamedMessageHandler(RequestMessage, OnRequest);
                manager.OnClientConnectedCallback += OnConnected;
                manager.OnClientDisconnectCallback += OnDisconnected;
                if (manager.IsServer)
                    Broadcast();
            }

            bool currentPreference = FloppyPlugin.Instance?.Enabled.Value ?? false;
            // Catches config changes made outside SetEnabled.
            if (manager.IsServer && currentPreference != lastPreference)
            {
                lastPreference = currentPreference;
                Broadcast();
            }
            // For example, a request sent at now = 10 sets the next allowed request to 10.75, and
            // another is sent then if no reply has arrived.
            if (!manager.IsServer && manager.IsConnectedClient && !remoteKnown && now >= nextRequest)
            {
                nextRequest = now + 0.75f;
                using (FastBufferWriter writer = new FastBufferWriter(1, Allocator.Temp))
                {
                    // The request carries only the version byte.
                    writer.WriteByteSafe(1);
                    messages.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId,
                        writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private static void OnConnected(ulong clientId)
        {
            if (manager == null)
                return;
            // The server sends the state straight to each newly connected client. A client seeing
            // its own connection resets and asks on the next Tick.
            if (manager.IsServer) { SendState(clientId); return; }
            if (clientId == manager.LocalClientId) { remoteKnown = false; nextRequest = 0f; }
        }

        private static void OnDisconnected(ulong clientId)
        {
            if (manager != null && !manager.IsServer && clientId == manager.LocalClientId)
                remoteKnown = false;
        }

        private static void OnRequest(ulong sender, FastBufferReader reader)
        {
            // TryBeginRead confirms the byte exists before it is read. Requests with an unknown
            // version get no reply.
            if (manager == null || !manager.IsServer || !reader.TryBeginRead(1))
                return;
            reader.ReadByteSafe(out byte version);
            if (version == 1)
                SendState(sender);
        }

        private static void OnState(ulong sender, FastBufferReader reader)
        {
            // Only messages from the server with at least two bytes are read. A wrong version or a
            // value above 1 leaves the state unchanged.
            if (manager == null || manager.IsServer || sender != NetworkManager.ServerClientId || !reader.TryBeginRead(2))
                return;
            reader.ReadByteSafe(out byte version);
            reader.ReadByteSafe(out byte value);
            if (version != 1 || value > 1)
                return;
            remoteEnabled = value == 1;
            remoteKnown = true;
        }

        private static void SendState(ulong clientId)
        {
            if (messages == null || manager == null || !manager.IsServer)
                return;
            using (FastBufferWriter writer = new FastBufferWriter(2, Allocator.Temp))
            {
                writer.WriteByteSafe(1);
                // On the server, Enabled reads the config value.
                writer.WriteByteSafe(Enabled ? (byte)1 : (byte)0);
                messages.SendNamedMessage(StateMessage, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void Broadcast()
        {
            if (messages == null || manager == null || !manager.IsServer)
                return;
            using (FastBufferWriter writer = new FastBufferWriter(2, Allocator.Temp))
            {
                writer.WriteByteSafe(1);
                writer.WriteByteSafe(Enabled ? (byte)1 : (byte)0);
                messages.SendNamedMessageToAll(StateMessage, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Detaches from the bound objects before clearing them. lastPreference is kept, and Tick
        /// resets it when it binds again.
        /// </summary>
        internal static void Dispose()
        {
            if (manager != null)
            {
                manager.OnClientConnectedCallback -= OnConnected;
                manager.OnClientDisconnectCallback -= OnDisconnected;
            }
            if (messages != null)
            {
                messages.UnregisterNamedMessageHandler(StateMessage);
                messages.UnregisterNamedMessageHandler(RequestMessage);
            }
            manager = null;
            messages = null;
            remoteKnown = false;
            remoteEnabled = false;
            nextRequest = 0f;
        }
    }
}
