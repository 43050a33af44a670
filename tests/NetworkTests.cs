/*
 * Tests for sharing the Floppy enabled setting between host and client over Netcode named
 * messages. Start sets the local manager as Singleton in the chosen role and makes the remote
 * manager record each payload it receives into received. Send writes raw bytes from the remote
 * side, so tests can craft both valid and malformed messages. Every payload shown starts with 1,
 * and state messages add a 0 or 1 flag. The tests cover a client holding its shop until the host's
 * state arrives, rejecting bad states, the host pushing its state, and unload releasing a waiting
 * shop.
 */
using System.Collections.Generic;
using Horse.Floppy;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Floppy.Tests
{
    public class NetworkTests : Host
    {
        /// <summary>
        /// Both sides must use these exact names for messages to reach their handlers.
        /// </summary>
        const string State = "horse.mycopunk.floppy.availability.v1", Request = "horse.mycopunk.floppy.availability-request.v1";
        readonly NetworkManager local = new(), remote = new();
        readonly List<byte[]> received = new();

        /// <summary>
        /// listen picks what the remote records: Request when local is the client, State when local
        /// is the host.
        /// </summary>
        void Start(bool asHost, string listen)
        {
            NetworkManager.Singleton = local;
            if (asHost) { local.StartHost(); remote.StartClient(); }
            else { local.StartClient(); remote.StartHost(); }
            remote.CustomMessagingManager.RegisterNamedMessageHandler(listen, (sender, reader) =>
            {
                var bytes = new List<byte>();
                // Draining one byte at a time until TryBeginRead(1) fails leaves exactly the sent
                // bytes, in order.
                while (reader.TryBeginRead(1)) { reader.ReadByteSafe(out byte value); bytes.Add(value); }
                received.Add(bytes.ToArray());
            });
            Engine.Frame();
        }

        void Send(string name, ulong to, params byte[] payload)
        {
            // The buffer is sized to the payload and disposed by using after the send.
            // ReliableSequenced keeps messages in order.
            using var writer = new FastBufferWriter(payload.Length, Allocator.Temp);
            foreach (var value in payload) writer.WriteByteSafe(value);
            remote.CustomMessagingManager.SendNamedMessage(name, to, writer, NetworkDelivery.ReliableSequenced);
        }

        static OuroObjective Spawn(float x) => GameStartup.SpawnShop(3, new Vector3(x, 1.5F, 0), new Vector3(0, 0, 1));

        [Fact]
        public void ClientShopWaitsForTheHostsSetting()
        {
            Start(false, Request);
            ulong id = remote.Connect(local);
            var first = Spawn(0);
            // With no reply for 2 seconds, the client sends three requests, each the single byte
            // 1. No station is built and upgrades stay hidden.
            Engine.Run(2);
            Assert.Null(Station);
            Assert.False(first.StoreRoom.UpgradesShown);
            Assert.Equal(3, received.Count);
            Assert.Equal(new byte[] { 1 }, received[0]);

            // The state [1, 1] enables Floppy, and 2.5 more seconds bring the station up.
            Send(State, id, 1, 1);
            Engine.Run(2.5F);
            Assert.True(Station.isActiveAndEnabled);

            // Reconnecting sends a fourth request on the next frame. The state [1, 0] then shows
            // the vanilla upgrades on the second shop.
            remote.Disconnect(id); id = remote.Connect(local);
            Engine.Frame();
            Assert.Equal(4, received.Count);
            var second = Spawn(20);
            Send(State, id, 1, 0);
            Engine.Frame();
            Assert.True(second.StoreRoom.UpgradesShown);
        }

        [Fact]
        public void MalformedOrForeignStatesLeaveTheClientWaiting()
        {
            Start(false, Request);
            ulong id = remote.Connect(local);
            // Rejected inputs: leading byte 2, flag 2, a one-byte message, and a well-formed state
            // arriving from id 5 instead of the host.
            Send(State, id, 2, 1);
            Send(State, id, 1, 2);
            Send(State, id, 1);
            local.CustomMessagingManager.Receive(State, 5, new byte[] { 1, 1 });
            Assert.False(FloppyAvailability.IsSynchronized);
            Send(State, id, 1, 1);
            Assert.True(FloppyAvailability.IsSynchronized);
        }

        [Fact]
        public void HostSendsItsSettingOnConnectOnChangeAndOnRequest()
        {
            Start(true, State);
            ulong id = local.Connect(remote);
            // Connecting alone delivers [1, 1]. SetEnabled, the config change and the request each
            // add one message, for four in all.
            Assert.Equal(new byte[] { 1, 1 }, received[^1]);
            FloppyAvailability.SetEnabled(false);
            Assert.Equal(new byte[] { 1, 0 }, received[^1]);
            FloppyPlugin.Instance.Enabled.Value = true;
            Engine.Frame();
            Assert.Equal(new byte[] { 1, 1 }, received[^1]);
            Send(Request, NetworkManager.ServerClientId, 1);
            Assert.Equal(4, received.Count);
        }

        [Fact]
        public void UnloadingRunsAWaitingShopsSetup()
        {
            Start(false, Request);
            remote.Connect(local);
            var objective = Spawn(0);
            Engine.Frame();
            Assert.False(objective.StoreRoom.UpgradesShown);
            // Unload finishes the waiting shop's setup with vanilla upgrades shown.
            BepInEx.Bootstrap.Chainloader.Unload();
            Assert.True(objective.StoreRoom.UpgradesShown);
        }
    }
}
