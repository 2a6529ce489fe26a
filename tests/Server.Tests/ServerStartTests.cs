/*
 * Runs a real server process with a network client from start to finish. A blank login creates a
 * new user, whose user record, start map info, map cells and unit arrive in that order. A rename
 * then gives the user a five-digit code. After a clean stop and a second start, the same name and
 * code bring back the same user and unit.
 */
using System.IO;
using Xunit;
using ZData;

namespace Server.Tests
{
    public class ServerStartTests
    {
        // The README's start: the world loads, the start planet is created and saved, the network listens;
        // a client logs in as a new user, names itself, and after a restart logs in again by name and code.
        [Fact]
        public void NewUserNamesItselfAndComesBackAfterRestart()
        {
            using ServerProcess server = new ServerProcess();
            server.Start();
            UserData user;
            Unit unit;
            using (GameClient client = new GameClient(server.port))
            {
                // An empty name and an empty code ask for a new user, so no seeding is needed
                // before this login.
                client.Send(EMsgNetClient.loginCode, new MsgClientLoginCode { name = "", code = "" });
                user = client.Wait<MsgServerUser>(EMsgNetServer.user).user;
                MsgServerMapInfo mapInfo = client.Wait<MsgServerMapInfo>(EMsgNetServer.mapInfo);
                Assert.Equal(1u, mapInfo.mapId);
                MsgServerMap map = client.Wait<MsgServerMap>(EMsgNetServer.map);
                Assert.NotEmpty(map.cells);
                unit = client.Wait<MsgServerUnit>(EMsgNetServer.unit).unit;
                Assert.Equal(user.unitId, unit.id);

                client.Send(EMsgNetClient.setUserName, new MsgClientSetUserName { name = "Pilot" });
                user = client.Wait<MsgServerUser>(EMsgNetServer.user).user;
                Assert.Equal("Pilot", user.name);
                // The code in this reply is kept in user and reused for the login after the
                // restart.
                Assert.Matches("^[0-9]{5}$", user.code);
            }
            server.Stop();
            Assert.Contains("Server stopped", server.Output);
            // The saved start map file must exist after the stop, so that the second start can
            // reload the same world.
            Assert.True(File.Exists(Path.Combine(server.dir, "data/maps/map1.dt")));

            server.Start();
            using (GameClient client = new GameClient(server.port))
            {
                client.Send(EMsgNetClient.loginCode, new MsgClientLoginCode { name = "Pilot", code = user.code });
                UserData again = client.Wait<MsgServerUser>(EMsgNetServer.user).user;
                Assert.Equal(user.id, again.id);
                Unit unitAgain = client.Wait<MsgServerUnit>(EMsgNetServer.unit).unit;
                Assert.Equal(unit.id, unitAgain.id);
                // The same id and position after the restart show that the unit came back from the
                // saved data.
                Assert.Equal(unit.pos, unitAgain.pos);
            }
            server.Stop();
        }
    }
}
