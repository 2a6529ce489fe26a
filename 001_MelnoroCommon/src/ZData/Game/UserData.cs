/*
 * A snapshot of a User's account fields, filled by the copying constructor; the parameterless
 * constructor leaves every field at its default.
 */
using System.Collections.Generic;

namespace ZData
{
    // The user's own view of its account, sent to its client (MsgServerUser).
    public class UserData
    {
        public uint id;
        public string name;
        public string code;
        public uint mapId;
        public ulong unitId;
        public uint spaceUnitId;
        public UserRole role;
        public uint clanId;
        public bool isPremium;
        public double timeBan;
        public List<string> techList;
        public string researchTech;
        public double timeResearchTech;
        public int techBooster;
        public int currentMission;
        public List<UserTerritory> userTerritories;

        public UserData() { }

        public UserData(User user)
        {
            id = user.id;
            name = user.name;
            code = user.code;
            mapId = user.mapId;
            unitId = user.unitId;
            spaceUnitId = user.spaceUnitId;
            role = user.role;
            clanId = user.clanId;
            isPremium = user.isPremium;
            timeBan = user.timeBan;
            // techList and userTerritories are assigned by reference, so this snapshot shares
            // those lists with the User: changes made through either show in both until one side
            // gets a new list.
            techList = user.techList;
            researchTech = user.researchTech;
            timeResearchTech = user.timeResearchTech;
            techBooster = user.techBooster;
            currentMission = user.currentMission;
            userTerritories = user.userTerritories;
        }
    }
}
