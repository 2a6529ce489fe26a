#region

using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ZData;
using ZServer.Game.Global;

#endregion

namespace ZServer.Game {
    public class ZGame {
        ZGameData d = null;

        public ZGame(SpaceObject spaceObject, StarSystem star, ZWorld world) {
            d = new ZGameData(spaceObject, star, world);
        }

        public ZGame(ZWorld world) {
            d = new ZGameData(world);
        }

        public void ApplyMsgNet(MsgNetClient msg) {
            User user = d.GetUser(msg.id);
            if(user != null && user.isBlock) return;
            switch(msg.type) {
            case EMsgNetClient.setUserName:
                MsgClientSetUserName msgSetUserName = JsonConvert.DeserializeObject<MsgClientSetUserName>(msg.json);
                SetUserName(msg.id, msgSetUserName.name);
                break;
            case EMsgNetClient.unitMove: {
                MsgClientUnitMove msgUnitMove = JsonConvert.DeserializeObject<MsgClientUnitMove>(msg.json);
                if(msgUnitMove != null && d.moveManager != null) d.moveManager.UnitMove(msg.id, msgUnitMove.pos);
                break;
            }
            case EMsgNetClient.rButtonClick: {
                MsgClientRButtonClick msgRButtonClick = JsonConvert.DeserializeObject<MsgClientRButtonClick>(msg.json);
                if(d.actionManager != null) d.actionManager.RButtonClick(msg.id, msgRButtonClick.pos, msgRButtonClick.isShift);
                break;
            }
            case EMsgNetClient.moveItems: {
                MsgClientMoveItems msgUnitGetItem = JsonConvert.DeserializeObject<MsgClientMoveItems>(msg.json);
                d.inventoryManager.MoveItems(msg.id, msgUnitGetItem.items,
                    msgUnitGetItem.inventoryTypeSource, msgUnitGetItem.inventoryTypeTarget,
                    msgUnitGetItem.isDrop, msgUnitGetItem.pos);
                break;
            }
            case EMsgNetClient.equipItem: {
                MsgClientEquipItem msgEquipItem = JsonConvert.DeserializeObject<MsgClientEquipItem>(msg.json);
                d.inventoryManager.Equip(msg.id, msgEquipItem.itemIndex, msgEquipItem.isEquip);
                break;
            }
            case EMsgNetClient.signal: {
                MsgClientSignal msgReceivedSignal = JsonConvert.DeserializeObject<MsgClientSignal>(msg.json);
                ProcClientSignal(msg.id, msgReceivedSignal.signal);
                break;
            }
            case EMsgNetClient.craft: {
                MsgClientCraft msgGetCraft = JsonConvert.DeserializeObject<MsgClientCraft>(msg.json);
                d.actionManager.Craft(msg.id, msgGetCraft.itemId, msgGetCraft.count, msgGetCraft.pos);
                break;
            }
            case EMsgNetClient.requestContainerInventory: {
                MsgClientRequestContainerInventory msgGetCell = JsonConvert.DeserializeObject<MsgClientRequestContainerInventory>(msg.json);
                RequestContainerInventory(msg.id, msgGetCell.pos);
                break;
            }
            case EMsgNetClient.requestMachine: {
                MsgClientRequestMachine msgGetCell = JsonConvert.DeserializeObject<MsgClientRequestMachine>(msg.json);
                RequestMachine(msg.id, msgGetCell.pos);
                break;
            }
            case EMsgNetClient.machineItemDrop: {
                MsgClientMachineItemDrop msgGetCell = JsonConvert.DeserializeObject<MsgClientMachineItemDrop>(msg.json);
                d.inventoryManager.MachineItemDrop(msg.id, msgGetCell.itemIndex, msgGetCell.pos, msgGetCell.machineItemType);
                break;
            }
            case EMsgNetClient.machineItemTake: {
                MsgClientMachineItemTake msgGetCell = JsonConvert.DeserializeObject<MsgClientMachineItemTake>(msg.json);
                d.inventoryManager.MachineItemTake(msg.id, msgGetCell.pos, msgGetCell.machineItemType);
                break;
            }
            case EMsgNetClient.attackUnit: {
                MsgClientAttackUnit msgGetCell = JsonConvert.DeserializeObject<MsgClientAttackUnit>(msg.json);
                d.battleManager.AttackUnit(msg.id, msgGetCell.targetUnitId);
                break;
            }
            case EMsgNetClient.useItem: {
                MsgClientUseItem msgGetCell = JsonConvert.DeserializeObject<MsgClientUseItem>(msg.json);
                Unit unit = d.GetUnit(msg.id);
                if(unit != null) d.inventoryManager.UseItem(unit, msgGetCell.itemIndex);
                break;
            }
            case EMsgNetClient.requestUserName: {
                MsgClientRequestUserName msgGetCell = JsonConvert.DeserializeObject<MsgClientRequestUserName>(msg.json);
                RequestUserName(msg.id, msgGetCell.user);
                break;
            }
            case EMsgNetClient.switchBlock: {
                MsgClientSwitchBlock msgGetItem = JsonConvert.DeserializeObject<MsgClientSwitchBlock>(msg.json);
                d.actionManager.SwitchBlock(msg.id, msgGetItem.pos);
                break;
            }
            case EMsgNetClient.splitItem: {
                MsgClientSplitItem msgGetItem = JsonConvert.DeserializeObject<MsgClientSplitItem>(msg.json);
                d.inventoryManager.SplitItem(msg.id, msgGetItem.indexItem, msgGetItem.count);
                break;
            }
            case EMsgNetClient.unionItems: {
                MsgClientUnionItems msgGetItem = JsonConvert.DeserializeObject<MsgClientUnionItems>(msg.json);
                d.inventoryManager.UnionItems(msg.id, msgGetItem.items);
                break;
            }
            case EMsgNetClient.buySkill: {
                MsgClientBuySkill msgBuySkill = JsonConvert.DeserializeObject<MsgClientBuySkill>(msg.json);
                d.paramManager.BuySkill(msg.id, msgBuySkill.paramType);
                break;
            }
            case EMsgNetClient.requestUnitBox: {
                MsgClientRequestUnitBox msgGetCell = JsonConvert.DeserializeObject<MsgClientRequestUnitBox>(msg.json);
                RequestUnitBox(msg.id, msgGetCell.unitId);
                break;
            }
            case EMsgNetClient.equipmentItemDrop: {
                MsgClientEquipmentItemDrop msgGetItem = JsonConvert.DeserializeObject<MsgClientEquipmentItemDrop>(msg.json);
                d.inventoryManager.EquipmentItemDrop(msg.id, msgGetItem.itemIndex);
                break;
            }
            case EMsgNetClient.equipmentItemTake: {
                MsgClientEquipmentItemTake msgGetItem = JsonConvert.DeserializeObject<MsgClientEquipmentItemTake>(msg.json);
                d.inventoryManager.EquipmentItemTake(msg.id, msgGetItem.equipIndex);
                break;
            }
            case EMsgNetClient.launch: {
                MsgClientLaunch msgGetItem = JsonConvert.DeserializeObject<MsgClientLaunch>(msg.json);
                if(!IsSpace()) d.actionManager.Launch(msg.id, msgGetItem.unitId);
                break;
            }
            case EMsgNetClient.landing: {
                MsgClientLanding msgGetItem = JsonConvert.DeserializeObject<MsgClientLanding>(msg.json);
                if(d.IsSpace) d.spaceManager.Landing(msg.id, msgGetItem.unitId);
                break;
            }
            case EMsgNetClient.rocketSpeed: {
                MsgClientRocketSpeed msgGetItem = JsonConvert.DeserializeObject<MsgClientRocketSpeed>(msg.json);
                if(d.IsSpace) d.spaceManager.RocketSpeed(msg.id, msgGetItem.unitId, msgGetItem.speed);
                break;
            }
            case EMsgNetClient.rocketRotate: {
                MsgClientRocketRotate msgGetItem = JsonConvert.DeserializeObject<MsgClientRocketRotate>(msg.json);
                if(d.IsSpace) d.spaceManager.RocketRotate(msg.id, msgGetItem.unitId, msgGetItem.rotate);
                break;
            }
            case EMsgNetClient.culinary: {
                MsgClientCulinary msgGetItem = JsonConvert.DeserializeObject<MsgClientCulinary>(msg.json);
                d.actionManager.Culinary(msg.id, msgGetItem.itemId, msgGetItem.count, msgGetItem.pos);
                break;
            }
            case EMsgNetClient.getAbility: {
                MsgClientGetAbility msgGetItem = JsonConvert.DeserializeObject<MsgClientGetAbility>(msg.json);
                d.paramManager.GetAbility(msg.id, msgGetItem.abilityId);
                break;
            }
            case EMsgNetClient.researchTech: {
                MsgClientResearchTech msgGetItem = JsonConvert.DeserializeObject<MsgClientResearchTech>(msg.json);
                d.paramManager.ResearchTech(msg.id, msgGetItem.tech, msgGetItem.isBrain);
                break;
            }
            case EMsgNetClient.delLand: {
                MsgClientDelLand msgGetItem = JsonConvert.DeserializeObject<MsgClientDelLand>(msg.json);
                d.paramManager.DeleteLand(msg.id, msgGetItem.mapId, msgGetItem.pos);
                break;
            }
            case EMsgNetClient.landAddDay: {
                MsgClientLandAddDay msgGetItem = JsonConvert.DeserializeObject<MsgClientLandAddDay>(msg.json);
                d.paramManager.LandAddDay(msg.id, msgGetItem.mapId, msgGetItem.pos, msgGetItem.days);
                break;
            }
            case EMsgNetClient.requestMapName: {
                MsgClientRequestPlanetName msgGetItem = JsonConvert.DeserializeObject<MsgClientRequestPlanetName>(msg.json);
                RequestMapName(msg.id, msgGetItem.mapId);
                break;
            }
            case EMsgNetClient.coinConvert: {
                MsgClientCoinConvert msgGetItem = JsonConvert.DeserializeObject<MsgClientCoinConvert>(msg.json);
                d.inventoryManager.CoinConvert(msg.id, msgGetItem.itemIndex);
                break;
            }
            case EMsgNetClient.shopSetItem: {
                MsgClientShopSetItem msgGetItem = JsonConvert.DeserializeObject<MsgClientShopSetItem>(msg.json);
                d.actionManager.ShopSetItem(msg.id, msgGetItem.pos, msgGetItem.itemIndex, msgGetItem.priceType, msgGetItem.priceCount);
                break;
            }
            case EMsgNetClient.shopRemoveItem: {
                MsgClientShopRemoveItem msgGetItem = JsonConvert.DeserializeObject<MsgClientShopRemoveItem>(msg.json);
                d.actionManager.ShopRemoveItem(msg.id, msgGetItem.pos, msgGetItem.itemIndex);
                break;
            }
            case EMsgNetClient.shopBuyItem: {
                MsgClientShopBuyItem msgGetItem = JsonConvert.DeserializeObject<MsgClientShopBuyItem>(msg.json);
                d.actionManager.ShopBuyItem(msg.id, msgGetItem.pos, msgGetItem.itemIndex);
                break;
            }
            case EMsgNetClient.requestShop: {
                MsgClientRequestShop msgGetItem = JsonConvert.DeserializeObject<MsgClientRequestShop>(msg.json);
                d.actionManager.RequestShop(msg.id, msgGetItem.pos);
                break;
            }
            case EMsgNetClient.itemUp: {
                MsgClientItemUp msgGetItem = JsonConvert.DeserializeObject<MsgClientItemUp>(msg.json);
                d.inventoryManager.ItemUp(msg.id, msgGetItem.pos, msgGetItem.inventoryType, msgGetItem.itemIndex);
                break;
            }
            case EMsgNetClient.userInfo: {
                MsgClientUserInfo msgGetItem = JsonConvert.DeserializeObject<MsgClientUserInfo>(msg.json);
                SetUserInfo(msg.id, msgGetItem.screenSize, msgGetItem.country, msgGetItem.videoCard);
                break;
            }
            case EMsgNetClient.itemDelete: {
                MsgClientItemDelete msgGetItem = JsonConvert.DeserializeObject<MsgClientItemDelete>(msg.json);
                d.inventoryManager.ItemDelete(msg.id, msgGetItem.pos, msgGetItem.inventoryType, msgGetItem.itemIndex);
                break;
            }
            case EMsgNetClient.spaceAction: {
                MsgClientSpaceAction msgGetItem = JsonConvert.DeserializeObject<MsgClientSpaceAction>(msg.json);
                if(IsSpace()) d.spaceManager.SpaceAction(msg.id, msgGetItem.targetId, msgGetItem.action);
                break;
            }
            case EMsgNetClient.itemDrop: {
                MsgClientItemDrop msgGetItem = JsonConvert.DeserializeObject<MsgClientItemDrop>(msg.json);
                if(IsSpace()) d.spaceManager.ItemsDrop(msg.id, msgGetItem.itemIndex);
                break;
            }
            case EMsgNetClient.mixture: {
                MsgClientMixture msgGetItem = JsonConvert.DeserializeObject<MsgClientMixture>(msg.json);
                d.actionManager.Mixture(msg.id, msgGetItem.itemId, msgGetItem.count, msgGetItem.pos);
                break;
            }
            case EMsgNetClient.getUnitInfo: {
                MsgClientGetUnitInfo msgGetItem = JsonConvert.DeserializeObject<MsgClientGetUnitInfo>(msg.json);
                d.unitManager.GetUnitInfo(msg.id, msgGetItem.targetUnitId);
                break;
            }
            case EMsgNetClient.repair: {
                MsgClientRepair msgGetItem = JsonConvert.DeserializeObject<MsgClientRepair>(msg.json);
                d.actionManager.Repair(msg.id, msgGetItem.pos);
                break;
            }
            case EMsgNetClient.friend: {
                MsgClientFriend msgGetItem = JsonConvert.DeserializeObject<MsgClientFriend>(msg.json);
                d.unitManager.Friend(msg.id, msgGetItem.friendId, msgGetItem.isAdd);
                break;
            }
            case EMsgNetClient.friendAccess: {
                MsgClientFriendAccess msgGetItem = JsonConvert.DeserializeObject<MsgClientFriendAccess>(msg.json);
                d.unitManager.FriendAccess(msg.id, msgGetItem.friendId, msgGetItem.accessType, msgGetItem.isOn);
                break;
            }
            case EMsgNetClient.loadTransport: {
                MsgClientLoadTransport msgGetItem = JsonConvert.DeserializeObject<MsgClientLoadTransport>(msg.json);
                d.inventoryManager.LoadTransport(msg.id, msgGetItem.pos);
                break;
            }
            case EMsgNetClient.unloadTransport: {
                MsgClientUnloadTransport msgGetItem = JsonConvert.DeserializeObject<MsgClientUnloadTransport>(msg.json);
                d.inventoryManager.UnloadTransport(msg.id, msgGetItem.indexes);
                break;
            }
            case EMsgNetClient.stationMove: {
                MsgClientStationMove msgGetItem = JsonConvert.DeserializeObject<MsgClientStationMove>(msg.json);
                if(!IsSpace()) d.actionManager.StationMove(msg.id, msgGetItem.pos);
                break;
            }
            case EMsgNetClient.stationWarp: {
                MsgClientStationWarp msgGetItem = JsonConvert.DeserializeObject<MsgClientStationWarp>(msg.json);
                if(!IsSpace()) d.actionManager.StationWarp(msg.id, msgGetItem.pos);
                break;
            }
            case EMsgNetClient.stationRename: {
                MsgClientStationRename msgGetItem = JsonConvert.DeserializeObject<MsgClientStationRename>(msg.json);
                d.actionManager.StationRename(msg.id, msgGetItem.name);
                break;
            }
            case EMsgNetClient.requestStarName: {
                MsgClientRequestStarName msgGetItem = JsonConvert.DeserializeObject<MsgClientRequestStarName>(msg.json);
                RequestStarName(msg.id, msgGetItem.starId);
                break;
            }
            case EMsgNetClient.drawingTable: {
                MsgClientDrawingTable msgGetItem = JsonConvert.DeserializeObject<MsgClientDrawingTable>(msg.json);
                d.actionManager.DrawingTable(msg.id, msgGetItem.pos, msgGetItem.isAction, msgGetItem.isGet);
                break;
            }
            case EMsgNetClient.buyClan: {
                MsgClientBuyClan msgGetItem = JsonConvert.DeserializeObject<MsgClientBuyClan>(msg.json);
                d.unitManager.BuyClan(msg.id, msgGetItem.name);
                break;
            }
            case EMsgNetClient.clanInvite: {
                MsgClientClanInvite msgGetItem = JsonConvert.DeserializeObject<MsgClientClanInvite>(msg.json);
                d.unitManager.ClanInvite(msg.id, msgGetItem.inviteId);
                break;
            }
            case EMsgNetClient.clanInviteConfirm: {
                MsgClientClanInviteConfirm msgGetItem = JsonConvert.DeserializeObject<MsgClientClanInviteConfirm>(msg.json);
                d.unitManager.ClanInviteConfirm(msg.id, msgGetItem.clanId);
                break;
            }
            case EMsgNetClient.clanDeleteUser: {
                MsgClientClanDeleteUser msgGetItem = JsonConvert.DeserializeObject<MsgClientClanDeleteUser>(msg.json);
                d.unitManager.ClanDeleteUser(msg.id, msgGetItem.deleteUserId);
                break;
            }
            case EMsgNetClient.clanSetRole: {
                MsgClientClanSetRole msgGetItem = JsonConvert.DeserializeObject<MsgClientClanSetRole>(msg.json);
                d.unitManager.ClanSetRole(msg.id, msgGetItem.userRoleId, msgGetItem.role);
                break;
            }
            case EMsgNetClient.requestClanName: {
                MsgClientRequestClanName msgGetItem = JsonConvert.DeserializeObject<MsgClientRequestClanName>(msg.json);
                RequestClanName(msg.id, msgGetItem.clanId);
                break;
            }
            case EMsgNetClient.clanSetSlot: {
                MsgClientClanSetSlot msgGetItem = JsonConvert.DeserializeObject<MsgClientClanSetSlot>(msg.json);
                d.unitManager.ClanSetSlot(msg.id, msgGetItem.userSlotId, msgGetItem.pos);
                break;
            }
            case EMsgNetClient.renameClan: {
                MsgClientRenameClan msgGetItem = JsonConvert.DeserializeObject<MsgClientRenameClan>(msg.json);
                d.unitManager.RenameClan(msg.id, msgGetItem.name);
                break;
            }
            case EMsgNetClient.researchTechClan: {
                MsgClientResearchTechClan msgGetItem = JsonConvert.DeserializeObject<MsgClientResearchTechClan>(msg.json);
                d.paramManager.ResearchTechClan(msg.id, msgGetItem.tech);
                break;
            }
            case EMsgNetClient.terminalBuyItem: {
                MsgClientTerminalBuyItem msgGetItem = JsonConvert.DeserializeObject<MsgClientTerminalBuyItem>(msg.json);
                if(d.actionManager != null) d.actionManager.TerminalBuyItem(msg.id, msgGetItem.userTerminalId, msgGetItem.itemId);
                break;
            }
            case EMsgNetClient.terminalSetItem: {
                MsgClientTerminalSetItem msgGetItem = JsonConvert.DeserializeObject<MsgClientTerminalSetItem>(msg.json);
                if(d.actionManager != null) d.actionManager.TerminalSetItem(msg.id, msgGetItem.itemIndex, msgGetItem.costs);
                break;
            }
            case EMsgNetClient.terminalRemoveItem: {
                MsgClientTerminalRemoveItem msgGetItem = JsonConvert.DeserializeObject<MsgClientTerminalRemoveItem>(msg.json);
                if(d.actionManager != null) d.actionManager.TerminalRemoveItem(msg.id, msgGetItem.itemIndex);
                break;
            }
            case EMsgNetClient.setUserZone: {
                MsgClientSetUserZone msg1 = JsonConvert.DeserializeObject<MsgClientSetUserZone>(msg.json);
                d.mapManager.SetUserZone(msg.id, new WRect(msg1.rect));
                break;
            }
            case EMsgNetClient.removeUserZone: {
                MsgClientRemoveUserZone msg1 = JsonConvert.DeserializeObject<MsgClientRemoveUserZone>(msg.json);
                d.mapManager.RemoveUserZone(msg.id, msg1.zoneId);
                break;
            }
            case EMsgNetClient.robotItemTake: {
                MsgClientRobotItemTake msg1 = JsonConvert.DeserializeObject<MsgClientRobotItemTake>(msg.json);
                d.inventoryManager.RobotItemTake(msg.id, msg1.robotId, msg1.equipIndex);
                break;
            }
            case EMsgNetClient.robotItemDrop: {
                MsgClientRobotItemDrop msg1 = JsonConvert.DeserializeObject<MsgClientRobotItemDrop>(msg.json);
                d.inventoryManager.RobotItemDrop(msg.id, msg1.robotId, msg1.itemIndex);
                break;
            }
            case EMsgNetClient.robotProgram: {
                MsgClientRobotProgram msg1 = JsonConvert.DeserializeObject<MsgClientRobotProgram>(msg.json);
                d.inventoryManager.RobotProgram(msg.id, msg1.robotId, msg1.program);
                break;
            }
            case EMsgNetClient.robotActivate: {
                MsgClientRobotActivate msg1 = JsonConvert.DeserializeObject<MsgClientRobotActivate>(msg.json);
                d.inventoryManager.RobotActivate(msg.id, msg1.robotId, msg1.isActivate);
                break;
            }
            case EMsgNetClient.requestRobotInventory: {
                MsgClientRequestRobotInventory msg1 = JsonConvert.DeserializeObject<MsgClientRequestRobotInventory>(msg.json);
                RequestRobotInventory(msg.id, msg1.pos);
                break;
            }
            case EMsgNetClient.requestRobot: {
                MsgClientRequestRobot msg1 = JsonConvert.DeserializeObject<MsgClientRequestRobot>(msg.json);
                RequestRobot(msg.id, msg1.robotId);
                break;
            }
            case EMsgNetClient.robotMoveTarget: {
                MsgClientRobotMoveTarget msg1 = JsonConvert.DeserializeObject<MsgClientRobotMoveTarget>(msg.json);
                d.inventoryManager.RobotMoveTarget(msg.id, msg1.robotId, msg1.pos);
                break;
            }
            case EMsgNetClient.loadUnit: {
                MsgClientLoadUnit msg1 = JsonConvert.DeserializeObject<MsgClientLoadUnit>(msg.json);
                d.inventoryManager.LoadUnit(msg.id, msg1.pos);
                break;
            }
            case EMsgNetClient.unloadUnit: {
                MsgClientUnloadUnit msg1 = JsonConvert.DeserializeObject<MsgClientUnloadUnit>(msg.json);
                d.inventoryManager.UnloadUnits(msg.id, msg1.indexes);
                break;
            }
            case EMsgNetClient.robotParking: {
                MsgClientRobotParking msg1 = JsonConvert.DeserializeObject<MsgClientRobotParking>(msg.json);
                d.inventoryManager.RobotParking(msg.id, msg1.robotId, msg1.pos);
                break;
            }
            case EMsgNetClient.robotAddTimer: {
                MsgClientRobotAddTimer msg1 = JsonConvert.DeserializeObject<MsgClientRobotAddTimer>(msg.json);
                d.inventoryManager.RobotAddTimer(msg.id, msg1.robotId, msg1.timer);
                break;
            }
            case EMsgNetClient.robotRemoveTimer: {
                MsgClientRobotRemoveTimer msg1 = JsonConvert.DeserializeObject<MsgClientRobotRemoveTimer>(msg.json);
                d.inventoryManager.RobotRemoveTimer(msg.id, msg1.robotId, msg1.index);
                break;
            }
            case EMsgNetClient.recyclingItem: {
                MsgClientRecyclingItem msg1 = JsonConvert.DeserializeObject<MsgClientRecyclingItem>(msg.json);
                d.actionManager.RecyclingItem(msg.id, msg1.pos, msg1.itemIndex);
                break;
            }
            case EMsgNetClient.unitDomestication: {
                MsgClientUnitDomestication msg1 = JsonConvert.DeserializeObject<MsgClientUnitDomestication>(msg.json);
                d.actionManager.Domestication(msg.id, msg1.targetUnitId);
                break;
            }
            case EMsgNetClient.botMoveTarget: {
                MsgClientBotMoveTarget msg1 = JsonConvert.DeserializeObject<MsgClientBotMoveTarget>(msg.json);
                d.inventoryManager.BotMoveTarget(msg.id, msg1.unitId, msg1.pos);
                break;
            }
            case EMsgNetClient.clanFlag: {
                MsgClientClanFlag msg1 = (MsgClientClanFlag)msg;
                d.unitManager.SetClanFlag(msg.id, msg1.flag);
                break;
            }
            case EMsgNetClient.requestClanFlag: {
                MsgClientRequestClanFlag msg1 = JsonConvert.DeserializeObject<MsgClientRequestClanFlag>(msg.json);
                RequestClanFlag(msg.id, msg1.clanId);
                break;
            }
            case EMsgNetClient.craftQuantum: {
                MsgClientCraftQuantum msg1 = JsonConvert.DeserializeObject<MsgClientCraftQuantum>(msg.json);
                d.actionManager.CraftQuantum(msg.id, msg1.pos, msg1.itemType, msg1.itemCount);
                break;
            }
            default:
                throw new System.ArgumentOutOfRangeException();
            }
        }


        void RequestClanFlag(uint userId, uint clanId) {
            byte[] flag = ClanBase.GetFlag(clanId);
            if(flag == null) return;
            if(d.users.ContainsKey(userId)) {
                d.users[userId].
                    SendMsg(new MsgServerClanFlag(userId, clanId, flag));
            }
        }

        void SetUserInfo(uint userId, Vector2w screenSize, string country,
            string videoCard) {
            User user = d.GetUser(userId);
            if(user == null) return;
            user.screenSize = screenSize;
            user.country = country;
            user.videoCard = videoCard;
        }

        void RequestMapName(uint userId, uint mapId) {
            SpaceObject planet = d.star.data.spaceObjects.Find(f => f.id == mapId);
            if(planet != null) {
                if(d.users.ContainsKey(userId)) {
                    d.users[userId].
                        SendMsg(new MsgServerMapName(userId, mapId, planet.name));
                }
            }
        }

        void RequestStarName(uint userId, uint starId) {
            StarSystem star = d.world.GetStar(starId);
            if(star != null && d.users.ContainsKey(userId)) {
                d.users[userId].
                    SendMsg(new MsgServerStarName(userId, starId, star.data.name));
            }
        }

        void RequestUnitBox(uint userId, ulong unitId) {
            if(d.units.ContainsKey(unitId) && d.units[unitId].box != null) {
                d.SendMsg(userId,
                    new MsgServerUnitBox(userId, unitId, d.units[unitId].box));
            }
        }

        void RequestUserName(uint userId, uint user) {
            if(d.users.ContainsKey(user)) d.SendMsg(userId,
                new MsgServerUserName(userId, user, d.users[user].name));
            else Data.t.gameToDataBase.Add(new MsgGameRequestUserName(userId, d.GetMapId(), user));
        }

        void RequestClanName(uint userId, uint clanId) {
            Clan cl = ClanBase.GetClan(clanId);
            if(cl != null) d.SendMsg(userId, new MsgServerClanName(userId, clanId, cl.name));
        }

        void RequestMachine(uint userId, Vector2w pos) {
            if(d.IsSpace) return;
            if(!d.map.IsMap(pos)) return;
            if(d.actionManager.IsActionMap(pos, userId, FriendAccessType.container) == false) {
                d.SendMsg(userId,
                    new MsgServerNotification(userId, "no_accept_enemy_land"));
                return;
            }
            Unit unit = d.GetUnit(userId);
            if(unit == null) return;
            if(d.map.Cells[pos.x, pos.y].machine != null) {
                d.map.Cells[pos.x, pos.y].machine.connectUserId = userId;
                unit.machineConnect = new Vector2w(pos);
                d.SendMsg(userId,
                    new MsgServerMachine(userId, d.map.Cells[pos.x, pos.y].machine, pos));
            }
        }

        void RequestContainerInventory(uint userId, Vector2w pos) {
            if(d.IsSpace) return;
            if(!d.map.IsMap(pos)) return;
            if(d.actionManager.IsActionMap(pos, userId, FriendAccessType.container) == false) {
                d.SendMsg(userId,
                    new MsgServerNotification(userId, "no_accept_enemy_land"));
                return;
            }
            d.SendMsg(userId,
                new MsgServerInventory(userId, d.map.Cells[pos.x, pos.y].containerInventory,
                    InventoryType.container, pos));
        }

        void RequestRobotInventory(uint userId, Vector2w pos) {
            if(d.IsSpace) return;
            if(!d.map.IsMap(pos)) return;
            if(d.actionManager.IsActionMap(pos, userId, FriendAccessType.container) == false) {
                d.SendMsg(userId,
                    new MsgServerNotification(userId, "no_accept_enemy_land"));
                return;
            }
            Unit unit = d.unitManager.GetUnitPos(pos);
            if(unit == null || unit.robot == null || unit.robot.userId != userId) return;
            d.SendMsg(userId,
                new MsgServerInventory(userId, unit.Inventory,
                    InventoryType.robotInventory, pos));
        }

        void RequestRobot(uint userId, ulong robotId) {
            if(d.IsSpace) return;
            if(!d.units.ContainsKey(robotId)) return;
            Unit unit = d.units[robotId];
            if(unit.robot == null) return;
            if(unit.robot.userId != userId) {
                d.SendMsg(userId,
                    new MsgServerSignal(userId, ServerSignalType.closeRobot));
                return;
            }
            d.SendMsg(userId, new MsgServerRobot(userId, robotId, unit.robot));
            d.SendMsg(userId, new MsgServerUnitInfo(userId, robotId, unit));
        }

        void ProcClientSignal(uint userId, ClientSignal signal) {
            User user = d.GetUser(userId);
            if(user == null) return;
            switch(signal) {
            case ClientSignal.requestGroundInvent: {
                Unit unit = d.GetUnit(user);
                if(!d.IsSpace && unit != null && d.map.IsMap(unit.pos) &&
                    d.map.Cells[unit.pos.x, unit.pos.y].groundInventory != null) {
                    user.SendMsg(new MsgServerInventory(userId,
                        d.map.Cells[unit.pos.x, unit.pos.y].groundInventory,
                        InventoryType.ground, unit.pos));
                }
            }
            break;
            case ClientSignal.selectTerritory:
                d.paramManager.SelectTerritory(user);
                break;
            case ClientSignal.deadUnit:
                d.paramManager.ActivateDeadUnit(user);
                break;
            case ClientSignal.resetUser:
                d.paramManager.ResetUser(user);
                break;
            case ClientSignal.stopAction:
                d.actionManager.StopAction(user);
                break;
            case ClientSignal.requestSpaceMap: {
                if(!d.IsSpace) {
                    if(d.spaceObject.landType == LandType.station && d.spaceObject.userId == userId) {
                        d.netUtil.SendRadarSpaceObjects(user, d.spaceObject.starId, d.spaceObject.position);
                        d.netUtil.SendRadarStars(user, d.spaceObject.starId);
                    }
                }
            }
            break;
            case ClientSignal.requestSpaceObject: {
                if(!d.IsSpace) {
                    if(d.spaceObject.landType == LandType.station && d.spaceObject.userId == userId) {
                        user.SendMsg(new MsgServerSpaceObject(userId, d.spaceObject));
                    }
                }
            }
            break;
            case ClientSignal.stopStation:
                d.actionManager.StopStation(user);
                break;
            case ClientSignal.stationBlockLanging:
                d.actionManager.StationBlockLanding(user);
                break;
            case ClientSignal.clanUpgrade:
                d.unitManager.UpgradeClan(userId);
                break;
            case ClientSignal.requestClan:
                if(user.clanId != 0) {
                    Clan clan = ClanBase.GetClan(user.clanId);
                    if(clan != null) user.SendMsg(new MsgServerClan(userId, clan));
                }
                break;
            case ClientSignal.clanExit:
                d.unitManager.ClanExit(userId);
                break;
            case ClientSignal.clanBuyTrading:
                d.unitManager.ClanBuyTrading(userId);
                break;
            case ClientSignal.buyTerminalPlace:
                d.unitManager.BuyTerminalPlace(userId);
                break;
            case ClientSignal.requestTerminalPlace:
                d.unitManager.RequestTerminalPlace(userId);
                break;
            case ClientSignal.requestTerminalStorage:
                TerminalManager.RequestTerminalStorage(user);
                break;
            case ClientSignal.buy10land:
                d.paramManager.LandAdd10DayAll(userId);
                break;
            case ClientSignal.normalizeInventory: {
                d.inventoryManager.NormalizeItems(userId);
            }
            break;
            case ClientSignal.setStationClan:
                d.actionManager.StationSetClan(userId);
                break;
            case ClientSignal.useTechBoosterUser:
                d.inventoryManager.UseTechBoosterUser(user);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(signal), signal, null);
            }
        }


        public void ApplyMsgGame(MsgGame msg) {
            switch(msg.T) {
            case EMsgGame.userStatusConnect: {
                MsgGameUserStatusConnect msg1 = (MsgGameUserStatusConnect)msg;
                UserStatusConnect(msg.Id, msg1.statusConnect, msg1.netUser);
                break;
            }
            case EMsgGame.loadUser: {
                MsgGameLoadUser msg1 = (MsgGameLoadUser)msg;
                LoadUser(msg1.user, msg1.unit);
                break;
            }
            case EMsgGame.transitionUser: {
                MsgGameTransitionUser msg1 = (MsgGameTransitionUser)msg;
                TransitionUser(msg1.user, msg1.unit, msg1.mapPos, msg1.pos, msg1.sourceMapId, msg1.isTeleport);
                break;
            }
            case EMsgGame.loadUnit: {
                if(d.map == null) return;
                MsgGameLoadUnit msg1 = (MsgGameLoadUnit)msg;
                d.map.SetUnitPos(msg1.unit.pos);
                d.AddUnit(msg1.unit);
                if(msg1.unit.userId != 0) {
                    User user = d.GetUser(msg1.unit.userId);
                    if(user != null) user.unitLevel = msg1.unit.GetParam(UnitParamTypeLong.exp).val;
                }
                if(!IsSpace()) d.netUtil.SendAllVisibleUnit(msg1.unit, true);
            }
            break;
            case EMsgGame.requestUserName: {
                MsgGameRequestUserName msg1 = (MsgGameRequestUserName)msg;
                d.SendMsg(msg1.Id, new MsgServerUserName(msg1.Id, msg1.user, msg1.name));
                break;
            }
            case EMsgGame.loadUnits: {
                MsgGameLoadUnits msg1 = (MsgGameLoadUnits)msg;
                for(int i = 0; i < msg1.units.Count; i++) {
                    d.map.SetUnitPos(msg1.units[i].pos);
                    d.AddUnit(msg1.units[i]);
                    if(!IsSpace()) d.netUtil.SendAllVisibleUnit(msg1.units[i], true);
                }
                d.botManager.LoadBotsDone();
                break;
            }
            }
        }

        void TransitionUser(User user, Unit unit, Vector2w mapPos, Vector2d pos, uint mapId, bool isTeleport) {
            d.AddUnit(unit);
            user.SendMsg(new MsgServerTime(user.id, Data.serverTime));
            if(IsSpace()) {
                user.SendMsg(new MsgServerUser(user.id,
                    new UserData(user)));
                user.SendMsg(new MsgServerInventory(user.id, user.Inventory,
                    InventoryType.storage, new Vector2w()));

                d.AddUser(user);
                user.SendMsg(new MsgServerMapInfo(user.id, 0, string.Empty, SpaceObjectType.not,
                    new Vector2w(), LandType.not, 0));
                uint starId = d.world.FindStarSystemId(mapId);
                SpaceUnit unitNew = d.CreateSpaceUnit(unit, pos, starId);
                d.AddUnitSpace(unitNew, false);
                user.spaceUnitId = unitNew.id;
                unitNew.lastPosSpace = new Vector2d(unitNew.pos);
                user.SendMsg(new MsgServerUnit(user.id, d.GetUnit(user)));
                d.netUtil.SendPlayerSpaceUnit(user, unitNew);
                d.netUtil.SendVisibleSpaceObjects(user, unitNew);
                d.netUtil.SendAllUpdateSpaceUnit(unitNew);
                d.netUtil.SendVisibleSpaceUnits(user, unitNew);
                d.netUtil.SendRadarSpaceObjects(user, unitNew.starId, unitNew.pos);
                d.netUtil.SendRadarStars(user, starId);
            }
            else {
                bool no_move = false;
                if(isTeleport) {
                    if(d.map.IsMove(mapPos, GameData.blockInfo, unit.IsMoveLand(), unit.IsMoveWater(), unit.box != null)) {
                        no_move = true;
                    }
                }
                if(!no_move) {
                    if(!(d.spaceObject.landType == LandType.station)) {
                        List<UserTerritory> territories = user.userTerritories.FindAll(f => f.mapId == d.GetMapId());
                        if(territories.Count > 0) {
                            mapPos = d.moveManager.GetRandomLandingPos(territories);
                        }
                    }
                    else {
                        mapPos = d.moveManager.GetRandomLandingPosStation();
                    }
                }
                unit.pos = new Vector2w(mapPos);
                WRect rect = LoadUser(user, mapPos);
                ZGlobalUser.UpdateInfo(user.id, Data.serverTime, d.GetUserLevel(unit), user.userTerritories);
                d.UpdateUserLand(user);
                user.SendMsg(new MsgServerMapInfo(user.id,
                    d.spaceObject.id, d.spaceObject.name, d.spaceObject.type, d.spaceObject.size, d.spaceObject.landType, d.spaceObject.color));
                d.netUtil.UpdateUserMap(user, rect);
                d.netUtil.SendAllVisibleUnit(unit, true, !isTeleport);
                d.netUtil.UpdateVisibleUnitAround(user);
                user.SendMsg(new MsgServerUnit(user.id, d.GetUnit(user)));
                if(!isTeleport) d.netUtil.SendAllUnitFly(unit, false);
                d.paramManager.CheckAndSendSelectTerritory(user);
                d.map.AddPollution(GameConst.pollutionRocket);
                user.SendMsg(new MsgServerUserZones(user.id, d.map.GetUserZone(user.id)));
            }
        }

        void LoadUser(User user, Unit unit) {
            user.SetConnection(true);
            Console.WriteLine("Game load user=" + user.id.ToString() + " game=" + GetMapId());
            d.AddUnit(unit);
            user.unitLevel = unit.GetParam(UnitParamTypeLong.exp).val;
            ZRating.SetLevel(user.id, unit.GetParam(UnitParamTypeLong.exp).val);
            user.SendMsg(new MsgServerTime(user.id, Data.serverTime));
            d.UserUpdateFriend(user);
            FriendList f = FriendBase.GetFriend(user.id);
            user.SendMsg(new MsgServerFriendList(user.id, f));
            if(user.missions.Count > 0) user.SendMsg(new MsgServerMission(user.id, user.missions[0]));
            if(user.clanId != 0) {
                Clan clan = ClanBase.GetClan(user.clanId);
                if(clan == null) {
                    user.clanId = 0;
                    user.clanSlot = null;
                }
                else {
                    ClanUser clanUser = clan.users.Find(f1 => f1.userId == user.id);
                    if(clanUser == null) {
                        user.clanId = 0;
                        user.clanSlot = null;
                    }
                    else {
                        user.clanSlot = clan.GetSlot(user.id);
                    }
                }
            }
            else {
                user.clanSlot = null;
            }
            if(IsSpace()) {
                if(!d.spaceUnits.ContainsKey(user.spaceUnitId)) {
                    d.RespawnUser(user);
                    return;
                }
                SpaceUnit unitNew = d.spaceUnits[user.spaceUnitId];
                if(unitNew.userId != user.id) {
                    d.RespawnUser(user);
                    return;
                }
                user.SendMsg(new MsgServerUser(user.id,
                    new UserData(user)));
                user.SendMsg(new MsgServerInventory(user.id, user.Inventory,
                    InventoryType.storage, new Vector2w()));

                d.AddUser(user);
                user.SendMsg(new MsgServerMapInfo(user.id, 0, string.Empty, SpaceObjectType.not,
                    new Vector2w(), LandType.not, 0));
                user.SendMsg(new MsgServerUnit(user.id, d.GetUnit(user)));
                unitNew.lastPosSpace = new Vector2d(unitNew.pos);
                d.netUtil.SendPlayerSpaceUnit(user, unitNew);
                d.netUtil.SendVisibleSpaceObjects(user, unitNew);
                d.netUtil.SendAllUpdateSpaceUnit(unitNew);
                d.netUtil.SendVisibleSpaceUnits(user, unitNew);
                d.netUtil.SendRadarSpaceObjects(user, unitNew.starId, unitNew.pos);
                d.netUtil.SendRadarStars(user, unitNew.starId);
            }
            else {
                WRect rect = LoadUser(user, new Vector2w(-1, -1));
                ZGlobalUser.UpdateInfo(user.id, Data.serverTime, d.GetUserLevel(unit), user.userTerritories);
                d.UpdateUserLand(user);
                user.SendMsg(new MsgServerMapInfo(user.id,
                    d.spaceObject.id, d.spaceObject.name, d.spaceObject.type, d.spaceObject.size, d.spaceObject.landType, d.spaceObject.color));
                d.netUtil.UpdateUserMap(user, rect);
                d.netUtil.SendAllVisibleUnit(unit, true);
                d.netUtil.UpdateVisibleUnitAround(user);
                user.SendMsg(new MsgServerUnit(user.id, d.GetUnit(user)));
                d.paramManager.CheckAndSendSelectTerritory(user);
                user.SendMsg(new MsgServerUserZones(user.id, d.map.GetUserZone(user.id)));
            }
            if(user.currentMission >= MissionManager.missions.Count) {
                int month = (int)(Data.serverTime / GameConst.month);
                if(user.missionMonth != month) UpdateUserMission(user);
            }
        }

        void UserStatusConnect(uint userId, bool statusConnect, INetUser netUser) {
            User user = d.GetUser(userId);
            if(user == null) {
                Tools.Log("logs/error_game" + GetMapId() + ".txt",
                    "no find user status connect: id=" + userId + " connect=" + statusConnect);
                Data.t.gameToGameManager.Add(
                    new MsgGameUnloadUser(userId, GetMapId(), userId));
                return;
            }
            user.SetConnection(statusConnect);
            if(statusConnect) {
                user.rect = new WRect(0, 0, 0, 0);
                WRect rect = d.GetUserRect(user);
                d.netUtil.UpdateUserMap(user, rect);
                user.SendMsg(new MsgServerTime(userId, Data.serverTime));
            }
        }

        WRect LoadUser(User user, Vector2w pos) {
            Unit unit = d.GetUnit(user);
            if(pos != new Vector2w(-1, -1)) unit.pos = new Vector2w(pos);
            if(unit.pos == new Vector2w(-1, -1)) {
                d.SetRandomUnitPos(unit);
            }
            else {
                if(!d.map.IsMap(unit.pos) ||
                    !d.map.IsMove(unit.pos, GameData.blockInfo,
                        unit.IsMoveLand(), unit.IsMoveWater(), unit.box != null)) {
                    bool waterTest = unit.IsMoveWater();
                    if(unit.box != null) {
                        waterTest = GameData.blockInfo[unit.box.type].isWaterMove;
                    }
                    Vector2w posNew = d.GetAroundPos(unit.pos,
                        unit.IsMoveLand(), waterTest, unit.userId, unit.box != null);
                    unit.pos = posNew;
                }
            }
            d.map.SetUnitPos(unit.pos);
            WRect rect = d.GetUserRect(user);
            user.SendMsg(new MsgServerUser(user.id,
                new UserData(user)));
            user.SendMsg(new MsgServerInventory(user.id, user.Inventory,
                InventoryType.storage, new Vector2w()));

            d.AddUser(user);
            Tools.SaveAnalytics("enter " + user.id);

            return rect;
        }

        void SetUserName(uint userId, string userName) {
            User user = d.GetUser(userId);
            if(user == null) return;
            user.name = userName;
            user.code = GenerateUserCode();
            user.SendMsg(
                new MsgServerUser(user.id, new UserData(user)));
            Data.t.gameToDataBase.Add(
                new MsgGameSaveUser(user.id, d.spaceObject.id, user));
        }

        string GenerateUserCode() {
            string code = string.Empty;
            for(int i = 0; i < 5; i++) {
                code += d.rnd.Next(0, 10);
            }
            return code;
        }

        public void UpdateDisconnect(float dt) {
            d.UpdateDisconnect(dt);
        }

        public void Save() {
            if(!IsSpace()) {
                d.SaveMap();
                d.SavePlayers();
                d.SaveBots();
            }
            else {
                d.SaveSpace();
                d.SavePlayers();
            }
        }

        public void Update(float dt) {
            if(!IsSpace()) {
                Tools.CallFunc(d.resourceManager.UpdateResourceManager, dt, d.GetMapId());
                Tools.CallFunc(d.machineManager.UpdateMachineManager, dt, d.GetMapId());
                Tools.CallFunc(d.actionManager.UpdateUnitManager, dt, d.GetMapId());
                Tools.CallFunc(d.botManager.UpdateBotManager, dt, d.GetMapId());
                Tools.CallFunc(d.mapManager.UpdateMapManager, dt, d.GetMapId());
            }
            else {
                Tools.CallFunc(d.spaceManager.UpdateSpace, dt, GetMapId());
            }
        }

        public bool UpdateResources() {
            return d.resourceManager.StartUpdate();
        }

        public bool UpdateSeeds() {
            d.seedManager.UpdateSeeds();
            return true;
        }

        public void UpdateUnits(float dt) {
            d.unitManager.UpdateUnits(dt);
        }

        public void UpdateUnitParam() {
            d.paramManager.UpdateUnitParam();
        }


        public void UpdateMachines() {
            d.machineManager.StartUpdate();
        }

        public void UpdateColliders() {
            d.machineManager.UpdateColliders();
        }

        public void UpdateUnitSatiety() {
            d.paramManager.UpdateUnitSatiety();
        }

        public void UpdateGrowingUpBots() {
            d.botManager.UpdateGrowingUpBots();
        }

        public void SaveAndResetInfo() {
            Dictionary<string, int> counters = new Dictionary<string, int>();
            counters.Add("All units", d.unitList.Count);
            counters.Add("All species", ZSpeciesManager.GetSpeciesCount());
            int CountMountain = d.map.CalcMountains();
            counters.Add("Area mountains", CountMountain);
            float mountPercent = d.map.GetPercentMountain();
            counters.Add("mountains ", (int)(mountPercent * 100f));
            float plantPercent = d.map.GetPercentPlant();
            counters.Add("plant ", (int)(plantPercent * 100f));
            d.statistics.SaveAndResetInfo(Data.serverTime, counters);
        }

        public void UpdateMapCells() {
            d.mapManager.StartUpdate();
        }

        public void UpdateMapCellsFast() {
            d.mapManager.StartUpdateFast();
        }

        public bool UpdateMountains() {
            if(d.GetMapId() == SpaceGameInfo.data.startMapId || d.GetMapId() == SpaceGameInfo.data.updateMapId) d.resourceManager.UpdateMountains();
            return true;
        }

        public void UpdateUserMap() {
            d.mapManager.UpdateUserMap();
        }

        public void UpdateOil() {
            d.resourceManager.UpdateOil();
        }

        public double GetLastServerTime() {
            return d.map.mapServerTime;
        }

        public void UpdateTransport() {
            d.unitManager.UpdateTransport();
        }

        public bool IsSpace() {
            return d.IsSpace;
        }

        public int GetUserCount() {
            return d.users.Count;
        }

        public uint GetMapId() {
            return d.GetMapId();
        }

        public LandType GetLandType() {
            return d.spaceObject.landType;
        }

        public void UpdateSpaceUnits() {
            d.spaceManager.UpdateSpaceUnits();
        }

        public void UpdateUnitOxygen() {
            d.paramManager.UpdateUnitOxygen();
        }

        public void StartOxygenMap() {
            d.mapManager.StartUpdateOxygen();
        }

        public void UpdateOxygenMap() {
            d.mapManager.UpdOxygen();
        }

        public void UpdateUnitActions(float dt) {
            d.unitManager.UpdateUnitAction(dt);
        }

        public void UpdateUsers() {
            d.paramManager.UpdateUsers();
        }

        public void SaveMapImage() {
            d.TestCreateImage(0);
        }

        public void UpdateBotCount() {
            d.botManager.UpdateBotCount();
        }

        public bool IsOxigenMap() {
            if(IsSpace()) return false;
            return d.IsOxygenMap();
        }

        public void UpdateUnitEnergy() {
            d.paramManager.UpdateUnitEnergy();
        }

        public void UpdateUsersReward() {
            d.paramManager.UpdateUsersReward();
        }

        public void UpdateMeteorites() {
            d.spaceManager.UpdateMeteorites();
        }

        public void UpdateUnitsAround() {
            d.spaceManager.UpdateUnitsAround();
        }

        public int GetSpaceUnitCount() {
            return d.spaceUnitsList.Count;
        }

        public void UpdateSpaceReward() {
            d.spaceManager.UpdateSpaceReward();
        }

        public void UpdateUserUnits(float dt) {
            d.paramManager.UpdateUserUnits(dt);
        }

        public void UpdateFriendUsers() {
            d.UpdateFriendUsers();
        }

        public void UpdateSpaceUnitsStarId() {
            d.spaceManager.UpdateSpaceUnitsStarId();
        }

        public bool IsStation() {
            return d.spaceObject.type == SpaceObjectType.station;
        }

        public void UpdateStations() {
            d.spaceManager.UpdateStations();
        }

        public void UpdateStationsPos() {
            d.spaceManager.UpdateStationsPos();
        }

        public void UpdatePollution() {
            d.mapManager.UpdatePollution();
        }

        public void UpdateMap() {
            d.mapManager.UpdateMap();
        }

        public void TestMoss() {
            d.mapManager.TestMoss();
        }

        public bool IsStabilizer() {
            if(!d.IsSpace && d.mapManager != null)
                return d.mapManager.IsStabilizer();
            return false;
        }

        public void ResetStabilizer() {
            if(!d.IsSpace && d.mapManager != null) d.mapManager.ResetCheckStabilizer();
        }

        public void NewMonth() {
            foreach(KeyValuePair<uint, User> u in d.users) {
                if(u.Value.currentMission >= MissionManager.missions.Count) {
                    UpdateUserMission(u.Value);
                }
            }
        }

        void UpdateUserMission(User user) {
            user.missions.Clear();
            for(int i = 0; i < 5; i++) {
                user.missions.Add(MissionManager.GetRandomMission(d.rnd));
            }
            int month = (int)(Data.serverTime / GameConst.month);
            user.missionMonth = month;
            d.SendMsg(user.id, new MsgServerMission(user.id, user.missions[0]));
        }
    }
}
