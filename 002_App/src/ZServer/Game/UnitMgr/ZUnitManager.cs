/*
 * Drives per-tick unit updates for the game data d and handles player requests about transport
 * fuel, species info, friends and clans. UpdateUnits moves units and runs the battle steps, then
 * settles the deaths queued by AddDead. UpdateTransport refuels vehicles from their equipped fuel.
 * The clan methods check the caller's User, their clan membership and their role through ClanBase,
 * and most failed checks return with no reply. On success most of them send the caller an updated
 * MsgServerClan. Money costs are taken from the caller's unit, and an inventory message follows.
 */
using System.Collections.Generic;
using ZData;
using System.IO;
using ZServer.Game.Global;

namespace ZServer.Game.UnitMgr
{
	public class ZUnitManager : BaseGameManager
	{
		/// <summary>
		/// Deaths queued with their cause by AddDead; UpdateUnits drains this list at the end of
		/// each call.
		/// </summary>
		List<KeyValuePair<ulong, string>> deadUnits = new List<KeyValuePair<ulong, string>>();

		public ZUnitManager(ZGameData d) : base(d)
		{
		}

		public void UpdateUnits(float dt)
		{
			for (int i = 0; i < d.unitList.Count; i++) {
				Unit unit = d.unitList [i];

				// Movement runs only for units with a queued road, while battle preparation and
				// the battle update run for every unit.
				if (unit.road.Count > 0)
					d.moveManager.UpdateUnitMove (unit);
				
				d.battleManager.UpdatePrepareBattle (dt, unit);
				d.battleManager.UpdateBattle (unit);
			}

			// Deaths are settled after all units have updated. An id no longer in d.units is
			// skipped, userId 0 goes to DeadBot, and any other userId goes to DeadUnit with the
			// cause.
			for (int i = 0; i < deadUnits.Count; i++) {
				if (d.units.ContainsKey (deadUnits [i].Key)) {
					if (d.units [deadUnits [i].Key].userId == 0)
						d.paramManager.DeadBot (deadUnits [i].Key);
					else
						d.paramManager.DeadUnit (deadUnits [i].Key, deadUnits [i].Value);
				}
			}
			deadUnits.Clear ();
		}

		public void UpdateTransport()
		{
			// Only units whose box carries a transport are refuelled, once per call.
			foreach (var a in d.units) {
				if (a.Value.box != null && a.Value.box.transport != null ) {
					UpdateTransport (a.Value, a.Value.box.type, a.Value.box.transport);
				}
			}
		}

		private void UpdateTransport(Unit unit, int blockType, Transport transport)
		{
			var binfo = GameData.blockInfo [blockType];
			Item engine = Util.GetItemEquipment (blockType, transport, "engine");
			Item fuel = Util.GetItemEquipment (blockType, transport, "fuel");
			// The rocket engine and fuel slots are tried first, and the car_engine and auto_fuel
			// pair is checked only when one of the rocket slots is empty. If both rocket slots are
			// filled but the engine has no rocketEngine or engineFuel data, nothing is refuelled.
			if (engine != null && fuel != null) {
				var item = GameData.itemInfo [engine.type];
				if (item.rocketEngine != null && item.engineFuel != null)
				{
					// If the engine's engineFuel rejects this fuel type, the method stops here
					// without trying the car pair.
					if (!item.engineFuel.IsFuel (fuel.type))
						return;
					var maxEnergyReserve = item.rocketEngine.energyReserve;
					RefuelTransport (unit, transport, maxEnergyReserve, fuel, binfo, "fuel");
				}
			} else {
				Item car_engine = Util.GetItemEquipment (blockType, transport, "car_engine");
				Item auto_fuel = Util.GetItemEquipment (blockType, transport, "auto_fuel");
				if (car_engine != null && auto_fuel != null) {
					var item = GameData.itemInfo [car_engine.type];
					if (item.carEngine != null && item.engineFuel != null)
					{
						if (!item.engineFuel.IsFuel (auto_fuel.type))
							return;
						var maxEnergyReserve = item.carEngine.energyReserve;
						RefuelTransport (unit, transport, maxEnergyReserve, auto_fuel, binfo, "auto_fuel");
					}
				}
			}
		}

		/// <summary>
		/// Fills the transport with whole fuel units up to maxEnergy. Example: maxEnergy 100,
		/// energy 30, fuel energy 20 and 5 units held give countFuel 70. 70/20 truncates to 3, and
		/// the check 30+20 &lt;= 100 passes, so energy becomes 90 and 2 units remain.
		/// </summary>
		void RefuelTransport(Unit unit, Transport transport, float maxEnergy, Item itemFuel, BlockInfoItem info, string fuel)
		{
			float countFuel = maxEnergy - transport.energy;
			float fuelEnergy = GameData.itemInfo [itemFuel.type].energy;
			int realCountFuel = (int)(countFuel / fuelEnergy);
			// Caps the transfer at the number of units the stack holds.
			if (itemFuel.count < realCountFuel)
				realCountFuel = itemFuel.count;

			if (realCountFuel > 0 && fuelEnergy > 0 && transport.energy + fuelEnergy <= maxEnergy)
			{
				transport.energy += fuelEnergy * realCountFuel;
				itemFuel.count -= realCountFuel;
				// An emptied stack is removed from the transport slot whose index matches the
				// block's equipment entry with the same type string as fuel.
				if (itemFuel.count <= 0) {
					int id = info.transport.equipment.FindIndex (f => f.type == fuel);
					transport.Equipment [id].Remove (itemFuel);
				}
				// After a refuel the owner receives both the transport state and its equipment.
				if (unit != null) {
					d.SendMsg (unit.userId, new MsgServerTransportInfo (unit.userId, unit.id, unit.box.transport));
					d.SendMsg (unit.userId, new MsgServerTransportEquipment (unit.userId, unit.id, unit.box.transport));
				}
			}
		}

		/// <summary>
		/// Two silicon species always count as related. Otherwise they are related if they share an
		/// id, if one is the other's parent, or if they have the same parent value.
		/// </summary>
		public bool IsRelatedSpecies(Species species1, Species species2)
		{
			if (species1.isSilicon && species2.isSilicon)
				return true;
			if (species1.id == species2.id)
				return true;
			if (species1.parent == species2.id)
				return true;
			if (species2.parent == species1.id)
				return true;
			if (species1.parent == species2.parent)
				return true;
			return false;
		}

		public void AddDead(ulong unitId, string causeDeath)
		{
			deadUnits.Add (new KeyValuePair<ulong, string>(unitId, causeDeath));
		}

		public void UpdateUnitAction(float dt)
		{
			// Units with userId 0 are skipped, so only player units run their queued actions.
			for (int i = 0; i < d.unitList.Count; i++) {
				if (d.unitList [i].userId != 0)
					d.unitList [i].UpdateUnitActions (dt);
			}
		}

		/// <summary>
		/// Sends the caller the target's species, life and genA/genB values, but only when the
		/// caller's unit has an equipped item of type 281.
		/// </summary>
		public void GetUnitInfo(uint userId, ulong targetUnitId)
		{
			if (!d.units.ContainsKey (targetUnitId))
				return;
			Unit cUnit = d.GetUnit (userId);
			if (cUnit == null)
				return;
			Item equip = cUnit.Inventory.GetEquipItem ();
			if (equip == null)
				return;
			if (equip.type != 281)
				return;

			// When d.Range(0, 100) gives a value below 50, the item loses one durability and the
			// caller's inventory is resent. The item is removed at 0 or below. The species info is
			// sent either way.
			if (d.Range (0, 100) < 50) {
				equip.durability--;
				if (equip.durability <= 0)
					cUnit.Inventory.Remove (equip);
				d.SendMsg (userId, new MsgServerInventory (userId, cUnit.Inventory, InventoryType.unit, cUnit.pos));
			}

			Unit unit = d.units [targetUnitId];
			double life = unit.life;
			float a1 = unit.GetParam (UnitParamType.genA).val;
			float a2 = unit.GetParam (UnitParamType.genB).val;
			Species species = ZSpeciesManager.GetSpecies (unit.speciesId);
			d.SendMsg (userId, new MsgServerSpecies (userId, species, life, a1, a2));
		}

		public void Friend(uint userId, uint friendId, bool isAdd)
		{
			if (isAdd)
				FriendBase.AddFriend (userId, friendId);
			else
				FriendBase.RemoveFriend (userId, friendId);
			// The friend list is resent after both adding and removing.
			d.SendMsg (userId, new MsgServerFriendList (userId, FriendBase.GetFriend (userId)));
		}

		public void FriendAccess(uint userId, uint friendId, FriendAccessType accessType, bool isOn)
		{
			FriendBase.SetAccess (userId, friendId, accessType, isOn);
			d.SendMsg (userId, new MsgServerFriendList (userId, FriendBase.GetFriend (userId)));
		}

		/// <summary>
		/// List.Find returns the first unit at pos, or null when no unit stands there.
		/// </summary>
		public Unit GetUnitPos(Vector2w pos)
		{
			return d.unitList.Find (f => f.pos == pos);
		}

		/// <summary>
		/// Creates a clan for a user who is not in one. The name must be 3 to 20 characters long
		/// and the unit must hold at least 1,000,000 money.
		/// </summary>
		public void BuyClan(uint userId, string name)
		{
			User user = d.GetUser (userId);
			if (user == null)
				return;

			if (user.clanId != 0)
				return;
			
			if (name.Length < 3 || name.Length > 20)
				return;
			Unit unit = d.GetUnit (userId);
			if (unit == null)
				return;
			if (unit.GetMoney () < 1000000) {
				d.SendMsg (userId, new MsgServerNotification (userId, "not_enough_money"));
				return;
			}

			var clan = ClanBase.AddClan (name, userId);
			// Money is taken only after ClanBase.AddClan returns a clan, so a failed creation
			// costs nothing.
			if (clan == null)
				return;
			unit.DeleteMoney (1000000);
			d.SendMsg (user.id, new MsgServerInventory (user.id, unit.Inventory, InventoryType.unit, unit.pos));
			user.clanId = clan.id;
			d.SendMsg (userId, new MsgServerClan (userId, clan));
		}

		public void UpgradeClan(uint userId)
		{
			User user = d.GetUser (userId);
			if (user == null)
				return;
			if (user.clanId == 0)
				return;
			
			var clan = ClanBase.GetClan (user.clanId);
			if (clan == null)
				return;
			var u = clan.users.Find (f => f.userId == userId);
			if (u == null)
				return;
			// Any role other than user may upgrade, and the 1,000,000 is deducted before
			// ClanBase.UpgradeClan runs.
			if (u.role == ClanRole.user)
				return;
			Unit unit = d.GetUnit (userId);
			if (unit == null)
				return;
			if (unit.GetMoney () < 1000000) {
				d.SendMsg (userId, new MsgServerNotification (userId, "not_enough_money"));
				return;
			}
			unit.DeleteMoney (1000000);
			d.SendMsg (user.id, new MsgServerInventory (user.id, unit.Inventory, InventoryType.unit, unit.pos));
			clan = ClanBase.UpgradeClan (user.clanId);
			d.SendMsg (userId, new MsgServerClan (userId, clan));
		}

		public void ClanInvite(uint userId, uint inviteId)
		{
			User user = d.GetUser (userId);
			if (user == null)
				return;
			if (user.clanId == 0)
				return;
			var clan = ClanBase.GetClan (user.clanId);
			if (clan == null)
				return;
			// A clan at maxUserCount takes no invites.
			if (clan.users.Count >= clan.maxUserCount)
				return;
			var subUser = clan.users.Find (f => f.userId == userId);
			if (subUser == null)
				return;
			// Only a member whose role is neither user nor officer may invite.
			if (subUser.role == ClanRole.user || subUser.role == ClanRole.officer)
				return;
			var user2 = d.GetUser (inviteId);
			if (user2 == null)
				return;
			if (user2.clanId != 0)
				return;
			// The invite is stored as a single pending clan id on the invitee, so a newer invite
			// replaces an older one.
			user2.inviteClanId = clan.id;
			user2.SendMsg (new MsgServerClanInvite (inviteId, clan.id, clan.name));
		}

		public void ClanInviteConfirm(uint userId, uint clanId)
		{
			User user = d.GetUser (userId);
			if (user == null)
				return;
			if (user.clanId != 0)
				return;
			// Confirmation works only for the clan id last offered, and the capacity is checked
			// again here.
			if (user.inviteClanId != clanId)
				return;
			var clan = ClanBase.GetClan (clanId);
			if (clan == null)
				return;
			if (clan.users.Count >= clan.maxUserCount)
				return;
			user.clanId = clanId;
			// Clearing the pending invite means the same invite cannot be confirmed twice.
			user.inviteClanId = 0;
			ClanBase.AddUserToClan (clanId, userId);
			d.SendMsg (userId, new MsgServerClan (userId, clan));
		}

		public void ClanDeleteUser(uint userId, uint deleteUserId)
		{
			User user = d.GetUser (userId);
			if (user == null)
				return;
			if (user.clanId == 0)
				return;
			var clan = ClanBase.GetClan (user.clanId);
			if (clan == null)
				return;
			var u = clan.users.Find (f => f.userId == userId);
			if (u == null)
				return;
			// Removal needs a caller whose role is neither user nor officer.
			if (u.role == ClanRole.user || u.role == ClanRole.officer)
				return;
			var du = clan.users.Find (f => f.userId == deleteUserId);
			if (du == null)
				return;
			// The target must hold none of the leader, general or officer roles.
			if (du.role == ClanRole.leader || du.role == ClanRole.general || du.role == ClanRole.officer)
				return;
			ClanBase.DeleteUser (clan.id, deleteUserId);
			User deleted = d.GetUser (deleteUserId);
			// The removed user's clanId is cleared only when d.GetUser finds them.
			if (deleted != null)
				deleted.clanId = 0;
			d.SendMsg (userId, new MsgServerClan (userId, clan));
		}

		public void ClanSetRole(uint userId, uint userRoleId, ClanRole role)
		{
			User user = d.GetUser (userId);
			if (user == null)
				return;
			if (user.clanId == 0)
				return;
			if (role == ClanRole.leader)
				return;
			var clan = ClanBase.GetClan (user.clanId);
			if (clan == null)
				return;
			var u = clan.users.Find (f => f.userId == userId);
			if (u == null)
				return;
			if (u.role != ClanRole.leader && u.role != ClanRole.general)
				return;
			var du = clan.users.Find (f => f.userId == userRoleId);
			if (du == null)
				return;
			if (du.role == ClanRole.leader)
				return;
			ClanBase.SetRoleUser (user.clanId, userRoleId, role);
			d.SendMsg (userId, new MsgServerClan (userId, clan));
		}

		public void ClanExit(uint userId)
		{
			User user = d.GetUser (userId);
			if (user == null)
				return;
			if (user.clanId == 0)
				return;
			var clan = ClanBase.GetClan (user.clanId);
			if (clan == null)
				return;
			var u = clan.users.Find (f => f.userId == userId);
			if (u == null)
				return;
			// A leader may leave only as the last member.
			if (u.role == ClanRole.leader && clan.users.Count > 1)
				return;
			ClanBase.DeleteUser (clan.id, userId);
			user.clanId = 0;
			// A null clan tells the client it no longer has a clan.
			d.SendMsg (userId, new MsgServerClan (userId,null));
		}

		public void ClanSetSlot(uint userId, uint userSlotId, Vector2w pos)
		{
			User user = d.GetUser (userId);
			if (user == null)
				return;
			if (user.clanId == 0)
				return;
			var clan = ClanBase.GetClan (user.clanId);
			if (clan == null)
				return;
			var u = clan.users.Find (f => f.userId == userId);
			if (u == null)
				return;
			if (u.role == ClanRole.user)
				return;
			var du = clan.users.Find (f => f.userId == userSlotId);
			if (du == null)
				return;
			// Officers may set only their own slot, and generals may set any slot except the
			// leader's; the leader may set any slot.
			if (u.role == ClanRole.officer && u.userId != du.userId)
				return;
			if (u.role == ClanRole.general && du.role == ClanRole.leader)
				return;
			ClanBase.SetSlotUser (user.clanId, userSlotId, pos);
			d.SendMsg (userId, new MsgServerClan (userId, clan));
		}

		public void RenameClan(uint userId, string name)
		{
			User user = d.GetUser (userId);
			if (user == null)
				return;
			if (user.clanId == 0)
				return;
			if (name.Length < 3 || name.Length > 20)
				return;
			// The 500,000 funds are checked before the clan and role, so a non-leader who lacks
			// money still receives the not_enough_money notice. Only the leader can rename.
			Unit unit = d.GetUnit (userId);
			if (unit.GetMoney () < 500000) {
				d.SendMsg (userId, new MsgServerNotification (userId, "not_enough_money"));
				return;
			}
			var clan = ClanBase.GetClan (user.clanId);
			if (clan == null)
				return;
			var u = clan.users.Find (f => f.userId == userId);
			if (u == null)
				return;
			if (u.role != ClanRole.leader)
				return;
			ClanBase.RenameClan (user.clanId, name);
			unit.DeleteMoney (500000);
			d.SendMsg (user.id, new MsgServerInventory (user.id, unit.Inventory, InventoryType.unit, unit.pos));
			user.clanId = clan.id;
			d.SendMsg (userId, new MsgServerClan (userId, clan));
		}

		public void ClanBuyTrading(uint userId)
		{
			User user = d.GetUser (userId);
			if (user == null)
				return;
			if (user.clanId == 0)
				return;
			var clan = ClanBase.GetClan (user.clanId);
			if (clan == null)
				return;
			var u = clan.users.Find (f => f.userId == userId);
			if (u == null)
				return;
			if (u.role == ClanRole.officer || u.role == ClanRole.user)
				return;
			// Needs a caller who is neither officer nor user, at least 500 clan points, and
			// trading not yet enabled.
			if (clan.clanPoint < 500)
				return;
			if (clan.isTrading)
				return;
			ClanBase.SetTrading (user.clanId);
			d.SendMsg (userId, new MsgServerClan (userId, clan));
		}

		public void BuyTerminalPlace(uint userId)
		{
			User user = d.GetUser (userId);
			if (user == null)
				return;
			if (user.clanId == 0)
				return;
			var clan = ClanBase.GetClan (user.clanId);
			if (clan == null)
				return;
			var u = clan.users.Find (f => f.userId == userId);
			if (u == null)
				return;
			if (!clan.isTrading)
				return;
			
			Unit unit = d.GetUnit (userId);
			if (unit == null)
				return;
			// Any member of a trading clan may buy a terminal place by paying
			// GameConst.costTerminalPlace items of type 346 from the unit's inventory.
			int c = unit.Inventory.GetItemCount (346);
			if (c < GameConst.costTerminalPlace)
				return;
			unit.Inventory.DeleteItem (346, GameConst.costTerminalPlace);
			d.SendMsg (unit.userId, new MsgServerInventory (unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
			// The place is registered, and the terminal requested, under the caller's own userId.
			TerminalManager.SetTradingPlace (userId);
			TerminalManager.RequestTerminal (user, userId);
		}

		public void RequestTerminalPlace(uint userId)
		{
			User user = d.GetUser (userId);
			if (user == null)
				return;
			if (user.clanId == 0)
				return;
			var clan = ClanBase.GetClan (user.clanId);
			if (clan == null)
				return;
			var u = clan.users.Find (f => f.userId == userId);
			if (u == null)
				return;
			// Sends the use count of the caller's terminal, or nothing if the caller has no
			// terminal.
			TradingTerminal term = TerminalManager.GetTerminal (userId);
			if (term == null)
				return;
			user.SendMsg (new MsgServerTerminalPlace (userId, term.countUse));
		}

		public void SetClanFlag(uint userId, byte[] flag)
		{
			User user = d.GetUser (userId);
			if (user == null)
				return;
			if (user.clanId == 0)
				return;

			Unit unit = d.GetUnit (userId);
			if (unit.GetMoney () < 500000) {
				d.SendMsg (userId, new MsgServerNotification (userId, "not_enough_money"));
				return;
			}

			var clan = ClanBase.GetClan (user.clanId);
			if (clan == null)
				return;
			var u = clan.users.Find (f => f.userId == userId);
			if (u == null)
				return;
			if (u.role != ClanRole.leader)
				return;
			ClanBase.SetFlag (clan.id, flag);

			// BinaryWriter puts a 4-byte little-endian length before the raw flag bytes. The file
			// is therefore length-prefixed data, not bare image bytes.
			string filePath = "data/flags/flag" + clan.id.ToString () + ".png";
			BinaryWriter writer = new BinaryWriter (File.Open (filePath, FileMode.Create));
			writer.Write (flag.Length);
			writer.Write (flag);
			writer.Close ();

			// The 500,000 is deducted only after ClanBase.SetFlag and the file write.
			unit.DeleteMoney (500000);
			d.SendMsg (user.id, new MsgServerInventory (user.id, unit.Inventory, InventoryType.unit, unit.pos));
			d.SendMsg (userId, new MsgServerClan (userId, clan));
		}
	}
}
