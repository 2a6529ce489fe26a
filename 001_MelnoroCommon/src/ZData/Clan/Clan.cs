using System.Collections.Generic;

namespace ZData
{
    // A clan (kept by ClanBase in data/game/clans.json): members, the 5x5 slot grid, researched techs.
    public class Clan
    {
        public uint id;
        public string name;
        public long rating;
        public int clanPoint;
        public int maxUserCount;
        public bool isTrading;
        public List<ClanUser> users = new List<ClanUser>();
        public List<ClanSlot> slots = new List<ClanSlot>();
        public List<string> tech = new List<string>();

        // New year: every member chooses a slot anew.
        public void ResetSlots()
        {
            for (int i = 0; i < slots.Count; i++) slots[i].userId = 0;
        }

        public ClanSlot GetSlot(uint userId)
        {
            return slots.Find(f => f.userId == userId);
        }

        public bool IsTech(string techId)
        {
            return tech.Contains(techId);
        }
    }
}
