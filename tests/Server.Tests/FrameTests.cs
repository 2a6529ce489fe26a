/*
 * Runs the network thread inside the test process and checks both directions: client messages
 * decoded onto netToGame, and server messages sent to a user. A connection is bound to user 5 by
 * sending a login code and then feeding the net a user data message, as the game manager does.
 * Each test starts with four queues emptied, and Dispose stops the thread for tests that
 * connected.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lidgren.Network;
using Newtonsoft.Json;
using Xunit;
using ZData;
using ZServer;

namespace Server.Tests
{
    // The server frame in-process: the network thread (ServerNet) on a free port.
    public class FrameTests : IDisposable
    {
        ServerNet net;
        Thread netThread;

        public FrameTests()
        {
            TestWorld.Enter();
            Drain();
        }

        public void Dispose()
        {
            // A test that never connected has no thread to stop.
            if (net == null) return;
            net.Terminate();
            Assert.True(netThread.Join(10000));
        }

        /// <summary>
        /// Empties the queues so that a test sees only its own messages.
        /// </summary>
        internal static void Drain()
        {
            Data.threads.netToGame.GetWork();
            Data.threads.gameToDataBase.GetWork();
            Data.threads.dataBaseToGame.GetWork();
            Data.threads.gameToGameManager.GetWork();
        }

        // the next item of type T that a channel receives
        internal static T Next<T>(WorkQueue channel) where T : class
        {
            // Items are gathered across polls, and items of other types are dropped.
            List<object> got = new List<object>();
            T found = null;
            TestWorld.Until(() =>
            {
                got.AddRange(channel.GetWork());
                found = got.Find(o => o is T) as T;
                return found != null;
            }, typeof(T).Name);
            return found;
        }

        GameClient Connect()
        {
            // The port is set in the config before the net is built; a nonzero port from GetPort
            // is the sign that it is listening.
            Data.gameConfig.port = TestWorld.FreePort();
            net = new ServerNet(1, "Net");
            netThread = new Thread(net.Run);
            netThread.Start();
            TestWorld.Until(() => net.GetPort() != 0, "listening");
            return new GameClient(Data.gameConfig.port);
        }

        // binds the client's connection to user 5, as the game manager does after login
        MsgNetClient Bind(GameClient client)
        {
            client.Send(EMsgNetClient.loginCode, new MsgClientLoginCode { name = "Pilot", code = "1" });
            // Before binding, the message carries id 0; user data built from its address ties that
            // connection to user 5.
            MsgNetClient login = Next<MsgNetClient>(Data.threads.netToGame);
            net.GameMsg(new MsgGameUserData(5, 1, new User { id = 5 }, login.address));
            return login;
        }

        [Fact]
        public void ClientMessageArrivesDecodedWithItsSender()
        {
            using GameClient client = Connect();
            MsgNetClient login = Bind(client);
            Assert.Equal(EMsgNetClient.loginCode, login.type);
            Assert.Equal("Pilot", JsonConvert.DeserializeObject<MsgClientLoginCode>(login.json).name);
            Assert.Equal(0u, login.id);
            Assert.Same(net, login.netUser);

            // After binding, messages from the same connection carry id 5.
            client.Send(EMsgNetClient.setUserName, new MsgClientSetUserName { name = "Ace" });
            MsgNetClient named = Next<MsgNetClient>(Data.threads.netToGame);
            Assert.Equal(EMsgNetClient.setUserName, named.type);
            Assert.Equal(5u, named.id);
        }

        [Fact]
        public void ClanFlagCarriesItsBytes()
        {
            Connect();
            // A raw Lidgren client builds the clan flag frame by hand: the type as an int, a JSON
            // body, the byte count, then the bytes.
            NetClient client = new NetClient();
            client.Connect("127.0.0.1", Data.gameConfig.port);
            byte[] flag = { 1, 2, 3, 250 };
            NetOutgoingMessage msg = client.CreateMessage();
            msg.Write((int)EMsgNetClient.clanFlag);
            msg.Write("{}");
            msg.Write(flag.Length);
            msg.Write(flag);
            client.SendMessage(msg);
            MsgClientClanFlag got = Next<MsgClientClanFlag>(Data.threads.netToGame);
            client.Disconnect("");
            Assert.Equal(EMsgNetClient.clanFlag, got.type);
            Assert.Equal(flag, got.flag);
        }

        [Fact]
        public void ServerMessageReachesTheBoundUser()
        {
            using GameClient client = Connect();
            Bind(client);
            // Addressed to user 5, the message reaches the client bound to it; the wait allows 10
            // seconds.
            net.SendMsg(new MsgServerTime(5, 123.5));
            Assert.Equal(123.5, client.Wait<MsgServerTime>(EMsgNetServer.time, 10000).time);
        }

        [Fact]
        public void LostConnectionOfBoundUserIsReported()
        {
            GameClient client = Connect();
            Bind(client);
            // Closing the client here, not at the end of scope, drops the connection while the
            // test still waits; the report must be a disconnect of user 5 from this net.
            client.Dispose();
            MsgGameUserStatusConnect status = Next<MsgGameUserStatusConnect>(Data.threads.gameToGameManager);
            Assert.Equal(5u, status.Id);
            Assert.False(status.statusConnect);
            Assert.Same(net, status.netUser);
        }
    }
}
