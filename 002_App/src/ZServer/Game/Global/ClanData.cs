/*
 * Clan container holding a uint id counter, starting at 0, and the clan list.
 */
using System.Collections.Generic;
using ZData;

namespace ZServer.Game.Global
{
	public class ClanData
	{
		public uint curId = 0;
		public List<Clan> clans = new List<Clan>();
	}
}
