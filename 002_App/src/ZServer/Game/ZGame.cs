/*
 * Runs one map session on top of a single ZGameData instance, which is either a surface object
 * (planet or station) or space, as d.IsSpace reports. Client packets enter through ApplyMsgNet,
 * which parses each JSON body by message type and forwards it to a manager held in d or to a
 * private handler here. Internal messages enter through ApplyMsgGame, which connects, loads and
 * transfers users and loads units. The private LoadUser overloads place a user's unit, send the
 * user's data and register the user in d, and they expect the unit to be added first. The
 * remaining public methods are ticks, saves and queries called from outside, most of them
 * forwarding straight to one manager in d.
 */
#region

using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ZData;
using ZServer.Game.Global;

#endregion

namespace ZServer.Game {
    public class ZGame {
        /// <summary>
        /// Holds the whole map state: users, units, the map or space data and the managers. Only
        /// the constructors assign it, so every handler and tick works on the same state.
        /// </summary>
        ZGameData d = null;

        /// <summary>
        /// Builds the state for a given space object inside a given star system. Handlers that read
        /// d.spaceObject or d.star, such as RequestMapName and the surface branch of
        /// TransitionUser, depend on these values.
        /// </summary>
        public ZGame(SpaceObject spaceObject, StarSystem star, ZWorld world) {
            d = new ZGameData(spaceObject, star, world);
        }

        /// <summary>
        /// Builds the state from the world alone, with no space object or star passed in. Methods
        /// that read d.spaceObject or d.star then see whatever ZGameData sets for them in this
        /// form.
        /// </summary>
        public ZGame(ZWorld world) {
            d = new ZGameData(world);
        }

        /// <summary>
        /// Decodes one client packet. msg.id identifies the sending user, msg.type picks the case,
        /// and msg.json is parsed into the message class for that case before the call goes to a
        /// manager in d or to a private handler below. Most cases pass msg.id through unchanged and
        /// leave any further checks to the method they call.
        /// </summary>
        public void ApplyMsgNet(MsgNetClient msg) {
            User user = d.GetUser(msg.id);
            // A sender that is not found in d is not stopped here. The packet is dropped only for
            // a known user flagged isBlock, and that happens before any JSON is parsed.
            if(user != null && user.isBlock) return;
            switch(msg.type) {
            case EMsgNetClient.setUserName:
                MsgClientSetUserName msgSetUserName = JsonConvert.DeserializeObject<MsgClientSetUserName>(msg.json);
                SetUserName(msg.id, msgSetUserName.name);
                break;
            case EMsgNetClient.unitMove: {
                MsgClientUnitMove msgUnitMove = JsonConvert.DeserializeObject<MsgClientUnitMove>(msg.json);
                // Both the parsed message and moveManager are checked, so a null body or a session
                // without a move manager makes the packet a no-op.
                if(msgUnitMove != null && d.moveManager != null) d.moveManager.UnitMove(msg.id, msgUnitMove.pos);
                break;
            }
            case EMsgNetClient.rButtonClick: {
                MsgClientRButtonClick msgRButtonClick = JsonConvert.DeserializeObject<MsgClientRButtonClick>(msg.json);
                // The call is skipped when the session has no actionManager.
                if(d.actionManager != null) d.actionManager.RButtonClick(msg.id, msgRButtonClick.pos, msgRButtonClick.isShift);
                break;
            }
            case EMsgNetClient.moveItems: {
                MsgClientMoveItems msgMoveItems = JsonConvert.DeserializeObject<MsgClientMoveItems>(msg.json);
                // Moves the listed items from the source inventory type to the target inventory
                // type. isDrop and pos are handed on unchanged for the inventory manager to
                // interpret.
                d.inventoryManager.MoveItems(msg.id, msgMoveItems.items,
                    msgMoveItems.inventoryTypeSource, msgMoveItems.inventoryTypeTarget,
                    msgMoveItems.isDrop, msgMoveItems.pos);
                break;
            }
            case EMsgNetClient.equipItem: {
                MsgClientEquipItem msgEquipItem = JsonConvert.DeserializeObject<MsgClientEquipItem>(msg.json);
                d.inventoryManager.Equip(msg.id, msgEquipItem.itemIndex, msgEquipItem.isEquip);
                break;
            }
            case EMsgNetClient.signal: {
                MsgClientSignal msgReceivedSignal = JsonConvert.DeserializeObject<MsgClientSignal>(msg.json);
                // Signals carry nothing but an enum value and are dispatched by ProcClientSignal.
                ProcClientSignal(msg.id, msgReceivedSignal.signal);
                break;
            }
            case EMsgNetClient.craft: {
                MsgClientCraft msgGetCraft = JsonConvert.DeserializeObject<MsgClientCraft>(msg.json);
                d.actionManager.Craft(msg.id, msgGetCraft.itemId, msgGetCraft.count, msgGetCraft.pos);
                break;
            }
            case EMsgNetClient.requestContainerInventory: {
                MsgClientRequestContainerInventory msgRequestContainerInventory = JsonConvert.DeserializeObject<MsgClientRequestContainerInventory>(msg.json);
                RequestContainerInventory(msg.id, msgRequestContainerInventory.pos);
                break;
            }
            case EMsgNetClient.requestMachine: {
                MsgClientRequestMachine msgRequestMachine = JsonConvert.DeserializeObject<MsgClientRequestMachine>(msg.json);
                RequestMachine(msg.id, msgRequestMachine.pos);
                break;
            }
            case EMsgNetClient.machineItemDrop: {
                MsgClientMachineItemDrop msgMachineItemDrop = JsonConvert.DeserializeObject<MsgClientMachineItemDrop>(msg.json);
                d.inventoryManager.MachineItemDrop(msg.id, msgMachineItemDrop.itemIndex, msgMachineItemDrop.pos, msgMachineItemDrop.machineItemType);
                break;
            }
            case EMsgNetClient.machineItemTake: {
                MsgClientMachineItemTake msgMachineItemTake = JsonConvert.DeserializeObject<MsgClientMachineItemTake>(msg.json);
                d.inventoryManager.MachineItemTake(msg.id, msgMachineItemTake.pos, msgMachineItemTake.machineItemType);
                break;
            }
            case EMsgNetClient.attackUnit: {
                MsgClientAttackUnit msgAttackUnit = JsonConvert.DeserializeObject<MsgClientAttackUnit>(msg.json);
                d.battleManager.AttackUnit(msg.id, msgAttackUnit.targetUnitId);
                break;
            }
            case EMsgNetClient.useItem: {
                MsgClientUseItem msgUseItem = JsonConvert.DeserializeObject<MsgClientUseItem>(msg.json);
                // The unit is resolved here from the sender's id, and UseItem receives the unit
                // rather than the user id. If the sender has no unit, the item use is ignored.
                Unit unit = d.GetUnit(msg.id);
                if(unit != null) d.inventoryManager.UseItem(unit, msgUseItem.itemIndex);
                break;
            }
            case EMsgNetClient.requestUserName: {
                MsgClientRequestUserName msgRequestUserName = JsonConvert.DeserializeObject<MsgClientRequestUserName>(msg.json);
                // The user field is the id whose name is wanted, which can differ from the sender.
                RequestUserName(msg.id, msgRequestUserName.user);
                break;
            }
            case EMsgNetClient.switchBlock: {
                MsgClientSwitchBlock msgSwitchBlock = JsonConvert.DeserializeObject<MsgClientSwitchBlock>(msg.json);
                d.actionManager.SwitchBlock(msg.id, msgSwitchBlock.pos);
                break;
            }
            case EMsgNetClient.splitItem: {
                MsgClientSplitItem msgSplitItem = JsonConvert.DeserializeObject<MsgClientSplitItem>(msg.json);
                d.inventoryManager.SplitItem(msg.id, msgSplitItem.indexItem, msgSplitItem.count);
                break;
            }
            case EMsgNetClient.unionItems: {
                MsgClientUnionItems msgUnionItems = JsonConvert.DeserializeObject<MsgClientUnionItems>(msg.json);
                d.inventoryManager.UnionItems(msg.id, msgUnionItems.items);
                break;
            }
            case EMsgNetClient.buySkill: {
                MsgClientBuySkill msgBuySkill = JsonConvert.DeserializeObject<MsgClientBuySkill>(msg.json);
                d.paramManager.BuySkill(msg.id, msgBuySkill.paramType);
                break;
            }
            case EMsgNetClient.requestUnitBox: {
                MsgClientRequestUnitBox msgRequestUnitBox = JsonConvert.DeserializeObject<MsgClientRequestUnitBox>(msg.json);
                RequestUnitBox(msg.id, msgRequestUnitBox.unitId);
                break;
            }
            case EMsgNetClient.equipmentItemDrop: {
                MsgClientEquipmentItemDrop msgEquipmentItemDrop = JsonConvert.DeserializeObject<MsgClientEquipmentItemDrop>(msg.json);
                d.inventoryManager.EquipmentItemDrop(msg.id, msgEquipmentItemDrop.itemIndex);
                break;
            }
            case EMsgNetClient.equipmentItemTake: {
                MsgClientEquipmentItemTake msgEquipmentItemTake = JsonConvert.DeserializeObject<MsgClientEquipmentItemTake>(msg.json);
                d.inventoryManager.EquipmentItemTake(msg.id, msgEquipmentItemTake.equipIndex);
                break;
            }
            case EMsgNetClient.launch: {
                MsgClientLaunch msgLaunch = JsonConvert.DeserializeObject<MsgClientLaunch>(msg.json);
                // Launching is accepted only on a surface session. The landing, rocket,
                // spaceAction and itemDrop cases below require the opposite, a space session.
                // IsSpace() and d.IsSpace return the same value.
                if(!IsSpace()) d.actionManager.Launch(msg.id, msgLaunch.unitId);
                break;
            }
            case EMsgNetClient.landing: {
                MsgClientLanding msgLanding = JsonConvert.DeserializeObject<MsgClientLanding>(msg.json);
                if(d.IsSpace) d.spaceManager.Landing(msg.id, msgLanding.unitId);
                break;
            }
            case EMsgNetClient.rocketSpeed: {
                MsgClientRocketSpeed msgRocketSpeed = JsonConvert.DeserializeObject<MsgClientRocketSpeed>(msg.json);
                if(d.IsSpace) d.spaceManager.RocketSpeed(msg.id, msgRocketSpeed.unitId, msgRocketSpeed.speed);
                break;
            }
            case EMsgNetClient.rocketRotate: {
                MsgClientRocketRotate msgRocketRotate = JsonConvert.DeserializeObject<MsgClientRocketRotate>(msg.json);
                if(d.IsSpace) d.spaceManager.RocketRotate(msg.id, msgRocketRotate.unitId, msgRocketRotate.rotate);
                break;
            }
            case EMsgNetClient.culinary: {
                MsgClientCulinary msgCulinary = JsonConvert.DeserializeObject<MsgClientCulinary>(msg.json);
                d.actionManager.Culinary(msg.id, msgCulinary.itemId, msgCulinary.count, msgCulinary.pos);
                break;
            }
            case EMsgNetClient.getAbility: {
                MsgClientGetAbility msgGetAbility = JsonConvert.DeserializeObject<MsgClientGetAbility>(msg.json);
                d.paramManager.GetAbility(msg.id, msgGetAbility.abilityId);
                break;
            }
            case EMsgNetClient.researchTech: {
                MsgClientResearchTech msgResearchTech = JsonConvert.DeserializeObject<MsgClientResearchTech>(msg.json);
                d.paramManager.ResearchTech(msg.id, msgResearchTech.tech, msgResearchTech.isBrain);
                break;
            }
            case EMsgNetClient.delLand: {
                MsgClientDelLand msgDelLand = JsonConvert.DeserializeObject<MsgClientDelLand>(msg.json);
                d.paramManager.DeleteLand(msg.id, msgDelLand.mapId, msgDelLand.pos);
                break;
            }
            case EMsgNetClient.landAddDay: {
                MsgClientLandAddDay msgLandAddDay = JsonConvert.DeserializeObject<MsgClientLandAddDay>(msg.json);
                d.paramManager.LandAddDay(msg.id, msgLandAddDay.mapId, msgLandAddDay.pos, msgLandAddDay.days);
                break;
            }
            case EMsgNetClient.requestMapName: {
                // The map id is parsed through the planet-name message class. RequestMapName then
                // resolves it among the space objects of this session's star.
                MsgClientRequestPlanetName msgRequestPlanetName = JsonConvert.DeserializeObject<MsgClientRequestPlanetName>(msg.json);
                RequestMapName(msg.id, msgRequestPlanetName.mapId);
                break;
            }
            case EMsgNetClient.coinConvert: {
                MsgClientCoinConvert msgCoinConvert = JsonConvert.DeserializeObject<MsgClientCoinConvert>(msg.json);
                d.inventoryManager.CoinConvert(msg.id, msgCoinConvert.itemIndex);
                break;
            }
            case EMsgNetClient.shopSetItem: {
                MsgClientShopSetItem msgShopSetItem = JsonConvert.DeserializeObject<MsgClientShopSetItem>(msg.json);
                d.actionManager.ShopSetItem(msg.id, msgShopSetItem.pos, msgShopSetItem.itemIndex, msgShopSetItem.priceType, msgShopSetItem.priceCount);
                break;
            }
            case EMsgNetClient.shopRemoveItem: {
                MsgClientShopRemoveItem msgShopRemoveItem = JsonConvert.DeserializeObject<MsgClientShopRemoveItem>(msg.json);
                d.actionManager.ShopRemoveItem(msg.id, msgShopRemoveItem.pos, msgShopRemoveItem.itemIndex);
                break;
            }
            case EMsgNetClient.shopBuyItem: {
                MsgClientShopBuyItem msgShopBuyItem = JsonConvert.DeserializeObject<MsgClientShopBuyItem>(msg.json);
                d.actionManager.ShopBuyItem(msg.id, msgShopBuyItem.pos, msgShopBuyItem.itemIndex);
                break;
            }
            case EMsgNetClient.requestShop: {
                MsgClientRequestShop msgRequestShop = JsonConvert.DeserializeObject<MsgClientRequestShop>(msg.json);
                d.actionManager.RequestShop(msg.id, msgRequestShop.pos);
                break;
            }
            case EMsgNetClient.itemUp: {
                MsgClientItemUp msgItemUp = JsonConvert.DeserializeObject<MsgClientItemUp>(msg.json);
                d.inventoryManager.ItemUp(msg.id, msgItemUp.pos, msgItemUp.inventoryType, msgItemUp.itemIndex);
                break;
            }
            case EMsgNetClient.userInfo: {
                MsgClientUserInfo msgUserInfo = JsonConvert.DeserializeObject<MsgClientUserInfo>(msg.json);
                // Stores the screen size, country and video card that the client reports. Nothing
                // is sent back.
                SetUserInfo(msg.id, msgUserInfo.screenSize, msgUserInfo.country, msgUserInfo.videoCard);
                break;
            }
            case EMsgNetClient.itemDelete: {
                MsgClientItemDelete msgItemDelete = JsonConvert.DeserializeObject<MsgClientItemDelete>(msg.json);
                d.inventoryManager.ItemDelete(msg.id, msgItemDelete.pos, msgItemDelete.inventoryType, msgItemDelete.itemIndex);
                break;
            }
            case EMsgNetClient.spaceAction: {
                MsgClientSpaceAction msgSpaceAction = JsonConvert.DeserializeObject<MsgClientSpaceAction>(msg.json);
                if(IsSpace()) d.spaceManager.SpaceAction(msg.id, msgSpaceAction.targetId, msgSpaceAction.action);
                break;
            }
            case EMsgNetClient.itemDrop: {
                MsgClientItemDrop msgItemDrop = JsonConvert.DeserializeObject<MsgClientItemDrop>(msg.json);
                if(IsSpace()) d.spaceManager.ItemsDrop(msg.id, msgItemDrop.itemIndex);
                break;
            }
            case EMsgNetClient.mixture: {
                MsgClientMixture msgMixture = JsonConvert.DeserializeObject<MsgClientMixture>(msg.json);
                d.actionManager.Mixture(msg.id, msgMixture.itemId, msgMixture.count, msgMixture.pos);
                break;
            }
            case EMsgNetClient.getUnitInfo: {
                MsgClientGetUnitInfo msgGetUnitInfo = JsonConvert.DeserializeObject<MsgClientGetUnitInfo>(msg.json);
                d.unitManager.GetUnitInfo(msg.id, msgGetUnitInfo.targetUnitId);
                break;
            }
            case EMsgNetClient.repair: {
                MsgClientRepair msgRepair = JsonConvert.DeserializeObject<MsgClientRepair>(msg.json);
                d.actionManager.Repair(msg.id, msgRepair.pos);
                break;
            }
            case EMsgNetClient.friend: {
                MsgClientFriend msgFriend = JsonConvert.DeserializeObject<MsgClientFriend>(msg.json);
                d.unitManager.Friend(msg.id, msgFriend.friendId, msgFriend.isAdd);
                break;
            }
            case EMsgNetClient.friendAccess: {
                MsgClientFriendAccess msgFriendAccess = JsonConvert.DeserializeObject<MsgClientFriendAccess>(msg.json);
                d.unitManager.FriendAccess(msg.id, msgFriendAccess.friendId, msgFriendAccess.accessType, msgFriendAccess.isOn);
                break;
            }
            case EMsgNetClient.loadTransport: {
                MsgClientLoadTransport msgLoadTransport = JsonConvert.DeserializeObject<MsgClientLoadTransport>(msg.json);
                d.inventoryManager.LoadTransport(msg.id, msgLoadTransport.pos);
                break;
            }
            case EMsgNetClient.unloadTransport: {
                MsgClientUnloadTransport msgUnloadTransport = JsonConvert.DeserializeObject<MsgClientUnloadTransport>(msg.json);
                d.inventoryManager.UnloadTransport(msg.id, msgUnloadTransport.indexes);
                break;
            }
            case EMsgNetClient.stationMove: {
                MsgClientStationMove msgStationMove = JsonConvert.DeserializeObject<MsgClientStationMove>(msg.json);
                // Station moves and warps are handled only when this session is not space.
                if(!IsSpace()) d.actionManager.StationMove(msg.id, msgStationMove.pos);
                break;
            }
            case EMsgNetClient.stationWarp: {
                MsgClientStationWarp msgStationWarp = JsonConvert.DeserializeObject<MsgClientStationWarp>(msg.json);
                if(!IsSpace()) d.actionManager.StationWarp(msg.id, msgStationWarp.pos);
                break;
            }
            case EMsgNetClient.stationRename: {
                MsgClientStationRename msgStationRename = JsonConvert.DeserializeObject<MsgClientStationRename>(msg.json);
                d.actionManager.StationRename(msg.id, msgStationRename.name);
                break;
            }
            case EMsgNetClient.requestStarName: {
                MsgClientRequestStarName msgRequestStarName = JsonConvert.DeserializeObject<MsgClientRequestStarName>(msg.json);
                RequestStarName(msg.id, msgRequestStarName.starId);
                break;
            }
            case EMsgNetClient.drawingTable: {
                MsgClientDrawingTable msgDrawingTable = JsonConvert.DeserializeObject<MsgClientDrawingTable>(msg.json);
                d.actionManager.DrawingTable(msg.id, msgDrawingTable.pos, msgDrawingTable.isAction, msgDrawingTable.isGet);
                break;
            }
            case EMsgNetClient.buyClan: {
                MsgClientBuyClan msgBuyClan = JsonConvert.DeserializeObject<MsgClientBuyClan>(msg.json);
                d.unitManager.BuyClan(msg.id, msgBuyClan.name);
                break;
            }
            case EMsgNetClient.clanInvite: {
                MsgClientClanInvite msgClanInvite = JsonConvert.DeserializeObject<MsgClientClanInvite>(msg.json);
                d.unitManager.ClanInvite(msg.id, msgClanInvite.inviteId);
                break;
            }
            case EMsgNetClient.clanInviteConfirm: {
                MsgClientClanInviteConfirm msgClanInviteConfirm = JsonConvert.DeserializeObject<MsgClientClanInviteConfirm>(msg.json);
                d.unitManager.ClanInviteConfirm(msg.id, msgClanInviteConfirm.clanId);
                break;
            }
            case EMsgNetClient.clanDeleteUser: {
                MsgClientClanDeleteUser msgClanDeleteUser = JsonConvert.DeserializeObject<MsgClientClanDeleteUser>(msg.json);
                d.unitManager.ClanDeleteUser(msg.id, msgClanDeleteUser.deleteUserId);
                break;
            }
            case EMsgNetClient.clanSetRole: {
                MsgClientClanSetRole msgClanSetRole = JsonConvert.DeserializeObject<MsgClientClanSetRole>(msg.json);
                d.unitManager.ClanSetRole(msg.id, msgClanSetRole.userRoleId, msgClanSetRole.role);
                break;
            }
            case EMsgNetClient.requestClanName: {
                MsgClientRequestClanName msgRequestClanName = JsonConvert.DeserializeObject<MsgClientRequestClanName>(msg.json);
                RequestClanName(msg.id, msgRequestClanName.clanId);
                break;
            }
            case EMsgNetClient.clanSetSlot: {
                MsgClientClanSetSlot msgClanSetSlot = JsonConvert.DeserializeObject<MsgClientClanSetSlot>(msg.json);
                d.unitManager.ClanSetSlot(msg.id, msgClanSetSlot.userSlotId, msgClanSetSlot.pos);
                break;
            }
            case EMsgNetClient.renameClan: {
                MsgClientRenameClan msgRenameClan = JsonConvert.DeserializeObject<MsgClientRenameClan>(msg.json);
                d.unitManager.RenameClan(msg.id, msgRenameClan.name);
                break;
            }
            case EMsgNetClient.researchTechClan: {
                MsgClientResearchTechClan msgResearchTechClan = JsonConvert.DeserializeObject<MsgClientResearchTechClan>(msg.json);
                d.paramManager.ResearchTechClan(msg.id, msgResearchTechClan.tech);
                break;
            }
            case EMsgNetClient.terminalBuyItem: {
                MsgClientTerminalBuyItem msgTerminalBuyItem = JsonConvert.DeserializeObject<MsgClientTerminalBuyItem>(msg.json);
                // All three terminal cases skip the call when the session has no actionManager.
                if(d.actionManager != null) d.actionManager.TerminalBuyItem(msg.id, msgTerminalBuyItem.userTerminalId, msgTerminalBuyItem.itemId);
                break;
            }
            case EMsgNetClient.terminalSetItem: {
                MsgClientTerminalSetItem msgTerminalSetItem = JsonConvert.DeserializeObject<MsgClientTerminalSetItem>(msg.json);
                if(d.actionManager != null) d.actionManager.TerminalSetItem(msg.id, msgTerminalSetItem.itemIndex, msgTerminalSetItem.costs);
                break;
            }
            case EMsgNetClient.terminalRemoveItem: {
                MsgClientTerminalRemoveItem msgTerminalRemoveItem = JsonConvert.DeserializeObject<MsgClientTerminalRemoveItem>(msg.json);
                if(d.actionManager != null) d.actionManager.TerminalRemoveItem(msg.id, msgTerminalRemoveItem.itemIndex);
                break;
            }
            case EMsgNetClient.setUserZone: {
                MsgClientSetUserZone msgSetUserZone = JsonConvert.DeserializeObject<MsgClientSetUserZone>(msg.json);
                // The rectangle from the message is wrapped in a new WRect before it is passed to
                // SetUserZone.
                d.mapManager.SetUserZone(msg.id, new WRect(msgSetUserZone.rect));
                break;
            }
            case EMsgNetClient.removeUserZone: {
                MsgClientRemoveUserZone msgRemoveUserZone = JsonConvert.DeserializeObject<MsgClientRemoveUserZone>(msg.json);
                d.mapManager.RemoveUserZone(msg.id, msgRemoveUserZone.zoneId);
                break;
            }
            case EMsgNetClient.robotItemTake: {
                MsgClientRobotItemTake msgRobotItemTake = JsonConvert.DeserializeObject<MsgClientRobotItemTake>(msg.json);
                d.inventoryManager.RobotItemTake(msg.id, msgRobotItemTake.robotId, msgRobotItemTake.equipIndex);
                break;
            }
            case EMsgNetClient.robotItemDrop: {
                MsgClientRobotItemDrop msgRobotItemDrop = JsonConvert.DeserializeObject<MsgClientRobotItemDrop>(msg.json);
                d.inventoryManager.RobotItemDrop(msg.id, msgRobotItemDrop.robotId, msgRobotItemDrop.itemIndex);
                break;
            }
            case EMsgNetClient.robotProgram: {
                MsgClientRobotProgram msgRobotProgram = JsonConvert.DeserializeObject<MsgClientRobotProgram>(msg.json);
                d.inventoryManager.RobotProgram(msg.id, msgRobotProgram.robotId, msgRobotProgram.program);
                break;
            }
            case EMsgNetClient.robotActivate: {
                MsgClientRobotActivate msgRobotActivate = JsonConvert.DeserializeObject<MsgClientRobotActivate>(msg.json);
                d.inventoryManager.RobotActivate(msg.id, msgRobotActivate.robotId, msgRobotActivate.isActivate);
                break;
            }
            case EMsgNetClient.requestRobotInventory: {
                MsgClientRequestRobotInventory msgRequestRobotInventory = JsonConvert.DeserializeObject<MsgClientRequestRobotInventory>(msg.json);
                RequestRobotInventory(msg.id, msgRequestRobotInventory.pos);
                break;
            }
            case EMsgNetClient.requestRobot: {
                MsgClientRequestRobot msgRequestRobot = JsonConvert.DeserializeObject<MsgClientRequestRobot>(msg.json);
                RequestRobot(msg.id, msgRequestRobot.robotId);
                break;
            }
            case EMsgNetClient.robotMoveTarget: {
                MsgClientRobotMoveTarget msgRobotMoveTarget = JsonConvert.DeserializeObject<MsgClientRobotMoveTarget>(msg.json);
                d.inventoryManager.RobotMoveTarget(msg.id, msgRobotMoveTarget.robotId, msgRobotMoveTarget.pos);
                break;
            }
            case EMsgNetClient.loadUnit: {
                MsgClientLoadUnit msgLoadUnit = JsonConvert.DeserializeObject<MsgClientLoadUnit>(msg.json);
                d.inventoryManager.LoadUnit(msg.id, msgLoadUnit.pos);
                break;
            }
            case EMsgNetClient.unloadUnit: {
                MsgClientUnloadUnit msgUnloadUnit = JsonConvert.DeserializeObject<MsgClientUnloadUnit>(msg.json);
                d.inventoryManager.UnloadUnits(msg.id, msgUnloadUnit.indexes);
                break;
            }
            case EMsgNetClient.robotParking: {
                MsgClientRobotParking msgRobotParking = JsonConvert.DeserializeObject<MsgClientRobotParking>(msg.json);
                d.inventoryManager.RobotParking(msg.id, msgRobotParking.robotId, msgRobotParking.pos);
                break;
            }
            case EMsgNetClient.robotAddTimer: {
                MsgClientRobotAddTimer msgRobotAddTimer = JsonConvert.DeserializeObject<MsgClientRobotAddTimer>(msg.json);
                d.inventoryManager.RobotAddTimer(msg.id, msgRobotAddTimer.robotId, msgRobotAddTimer.timer);
                break;
            }
            case EMsgNetClient.robotRemoveTimer: {
                MsgClientRobotRemoveTimer msgRobotRemoveTimer = JsonConvert.DeserializeObject<MsgClientRobotRemoveTimer>(msg.json);
                d.inventoryManager.RobotRemoveTimer(msg.id, msgRobotRemoveTimer.robotId, msgRobotRemoveTimer.index);
                break;
            }
            case EMsgNetClient.recyclingItem: {
                MsgClientRecyclingItem msgRecyclingItem = JsonConvert.DeserializeObject<MsgClientRecyclingItem>(msg.json);
                d.actionManager.RecyclingItem(msg.id, msgRecyclingItem.pos, msgRecyclingItem.itemIndex);
                break;
            }
            case EMsgNetClient.unitDomestication: {
                MsgClientUnitDomestication msgUnitDomestication = JsonConvert.DeserializeObject<MsgClientUnitDomestication>(msg.json);
                d.actionManager.Domestication(msg.id, msgUnitDomestication.targetUnitId);
                break;
            }
            case EMsgNetClient.botMoveTarget: {
                MsgClientBotMoveTarget msgBotMoveTarget = JsonConvert.DeserializeObject<MsgClientBotMoveTarget>(msg.json);
                d.inventoryManager.BotMoveTarget(msg.id, msgBotMoveTarget.unitId, msgBotMoveTarget.pos);
                break;
            }
            case EMsgNetClient.clanFlag: {
                // Unlike every other case, this one does not parse msg.json. msg itself is cast to
                // MsgClientClanFlag, so the flag comes from that object. The packet must already
                // have been created as that type, or the cast throws InvalidCastException.
                MsgClientClanFlag msgClanFlag = (MsgClientClanFlag)msg;
                d.unitManager.SetClanFlag(msg.id, msgClanFlag.flag);
                break;
            }
            case EMsgNetClient.requestClanFlag: {
                MsgClientRequestClanFlag msgRequestClanFlag = JsonConvert.DeserializeObject<MsgClientRequestClanFlag>(msg.json);
                RequestClanFlag(msg.id, msgRequestClanFlag.clanId);
                break;
            }
            case EMsgNetClient.craftQuantum: {
                MsgClientCraftQuantum msgCraftQuantum = JsonConvert.DeserializeObject<MsgClientCraftQuantum>(msg.json);
                d.actionManager.CraftQuantum(msg.id, msgCraftQuantum.pos, msgCraftQuantum.itemType, msgCraftQuantum.itemCount);
                break;
            }
            default:
                // Any packet type without a case throws, so an unrecognized packet ends in an
                // exception for the caller instead of being ignored.
                throw new ArgumentOutOfRangeException();
            }
        }


        /// <summary>
        /// Sends the stored flag bytes of a clan to the requester. Nothing is sent when ClanBase
        /// has no flag for the id or when the requester is not in d.users.
        /// </summary>
        void RequestClanFlag(uint userId, uint clanId) {
            byte[] flag = ClanBase.GetFlag(clanId);
            if(flag == null) return;
            if(d.users.ContainsKey(userId)) {
                d.users[userId].
                    SendMsg(new MsgServerClanFlag(userId, clanId, flag));
            }
        }

        /// <summary>
        /// Unknown user ids are ignored. The values simply overwrite the previous ones on the user.
        /// </summary>
        void SetUserInfo(uint userId, Vector2w screenSize, string country,
            string videoCard) {
            User user = d.GetUser(userId);
            if(user == null) return;
            user.screenSize = screenSize;
            user.country = country;
            user.videoCard = videoCard;
        }

        /// <summary>
        /// Looks the id up only among the space objects of d.star. A map in another star system or
        /// an unknown id gets no reply, and neither does a requester missing from d.users.
        /// </summary>
        void RequestMapName(uint userId, uint mapId) {
            SpaceObject planet = d.star.data.spaceObjects.Find(f => f.id == mapId);
            if(planet != null) {
                if(d.users.ContainsKey(userId)) {
                    d.users[userId].
                        SendMsg(new MsgServerMapName(userId, mapId, planet.name));
                }
            }
        }

        /// <summary>
        /// Unlike RequestMapName, this searches the whole world by star id. It replies with the
        /// star's data name when both the star and the requester exist.
        /// </summary>
        void RequestStarName(uint userId, uint starId) {
            StarSystem star = d.world.GetStar(starId);
            if(star != null && d.users.ContainsKey(userId)) {
                d.users[userId].
                    SendMsg(new MsgServerStarName(userId, starId, star.data.name));
            }
        }

        /// <summary>
        /// Replies only for a unit that is present in d.units and carries a box. The reply goes out
        /// through d.SendMsg by user id, without a user lookup here.
        /// </summary>
        void RequestUnitBox(uint userId, ulong unitId) {
            if(d.units.ContainsKey(unitId) && d.units[unitId].box != null) {
                d.SendMsg(userId,
                    new MsgServerUnitBox(userId, unitId, d.units[unitId].box));
            }
        }

        /// <summary>
        /// Answers from d.users when the named user is in this session. Otherwise the query goes to
        /// the database thread together with this map's id. The requestUserName case of
        /// ApplyMsgGame turns a MsgGameRequestUserName carrying a name into the reply to the
        /// requester.
        /// </summary>
        void RequestUserName(uint userId, uint user) {
            if(d.users.ContainsKey(user)) d.SendMsg(userId,
                new MsgServerUserName(userId, user, d.users[user].name));
            else Data.threads.gameToDataBase.Add(new MsgGameRequestUserName(userId, d.GetMapId(), user));
        }

        /// <summary>
        /// Clan names come from the global ClanBase, so any clan id resolves no matter which map
        /// the requester is on. Unknown ids get no reply.
        /// </summary>
        void RequestClanName(uint userId, uint clanId) {
            Clan cl = ClanBase.GetClan(clanId);
            if(cl != null) d.SendMsg(userId, new MsgServerClanName(userId, clanId, cl.name));
        }

        /// <summary>
        /// Opens a machine for the user, running the checks in this order. Space sessions and
        /// off-map positions are dropped silently. A position the user may not use with container
        /// access gets the no_accept_enemy_land notification. A sender without a unit is dropped. A
        /// cell without a machine gets no reply.
        /// </summary>
        void RequestMachine(uint userId, Vector2w pos) {
            if(d.IsSpace) return;
            // pos is checked with IsMap before it indexes Cells with pos.x and pos.y. The same
            // kind of guard comes before each Cells access in this class.
            if(!d.map.IsMap(pos)) return;
            if(!d.actionManager.IsActionMap(pos, userId, FriendAccessType.container)) {
                d.SendMsg(userId,
                    new MsgServerNotification(userId, "no_accept_enemy_land"));
                return;
            }
            Unit unit = d.GetUnit(userId);
            if(unit == null) return;
            if(d.map.Cells[pos.x, pos.y].machine != null) {
                // The link is recorded on both sides: the machine stores the connected user's id,
                // and the unit keeps a new Vector2w built from the machine's position in
                // machineConnect.
                d.map.Cells[pos.x, pos.y].machine.connectUserId = userId;
                unit.machineConnect = new Vector2w(pos);
                d.SendMsg(userId,
                    new MsgServerMachine(userId, d.map.Cells[pos.x, pos.y].machine, pos));
            }
        }

        /// <summary>
        /// Uses the same guards as RequestMachine but needs no unit. The cell's container inventory
        /// is sent as InventoryType.container together with its position.
        /// </summary>
        void RequestContainerInventory(uint userId, Vector2w pos) {
            if(d.IsSpace) return;
            if(!d.map.IsMap(pos)) return;
            if(!d.actionManager.IsActionMap(pos, userId, FriendAccessType.container)) {
                d.SendMsg(userId,
                    new MsgServerNotification(userId, "no_accept_enemy_land"));
                return;
            }
            d.SendMsg(userId,
                new MsgServerInventory(userId, d.map.Cells[pos.x, pos.y].containerInventory,
                    InventoryType.container, pos));
        }

        /// <summary>
        /// After the shared guards, the unit standing at pos must be a robot owned by the sender.
        /// In any other case nothing is sent, not even a notification.
        /// </summary>
        void RequestRobotInventory(uint userId, Vector2w pos) {
            if(d.IsSpace) return;
            if(!d.map.IsMap(pos)) return;
            if(!d.actionManager.IsActionMap(pos, userId, FriendAccessType.container)) {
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

        /// <summary>
        /// Looks the robot up by unit id rather than by position. A unit that is not a robot is
        /// ignored, and a robot owned by someone else only earns a closeRobot signal. The owner
        /// receives the robot data first and then the unit info.
        /// </summary>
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

        /// <summary>
        /// Handles client signals that carry no payload. The sender must be a known user. Most
        /// cases forward the User or its id to a manager, and an unknown enum value throws
        /// ArgumentOutOfRangeException with the value attached.
        /// </summary>
        void ProcClientSignal(uint userId, ClientSignal signal) {
            User user = d.GetUser(userId);
            if(user == null) return;
            switch(signal) {
            case ClientSignal.requestGroundInvent: {
                Unit unit = d.GetUnit(user);
                // The ground inventory under the sender's unit is sent only when all of these
                // hold: the session is a surface, the unit exists, it stands inside the map, and
                // the cell holds a ground inventory. Otherwise the signal is ignored.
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
                    // Radar data is sent only when this surface session's object has the station
                    // land type and the sender owns it. The station's star id and position select
                    // what is sent.
                    if(d.spaceObject.landType == LandType.station && d.spaceObject.userId == userId) {
                        d.netUtil.SendRadarSpaceObjects(user, d.spaceObject.starId, d.spaceObject.position);
                        d.netUtil.SendRadarStars(user, d.spaceObject.starId);
                    }
                }
            }
            break;
            case ClientSignal.requestSpaceObject: {
                if(!d.IsSpace) {
                    // Uses the same owner check as requestSpaceMap, and the station's own space
                    // object is sent back.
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
                // A clanId of 0 means the user has no clan, so no lookup is made. A clan missing
                // from ClanBase also gets no reply.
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
                // Terminal storage goes through the static TerminalManager rather than a manager
                // held by d.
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


        /// <summary>
        /// Applies internal messages coming from other threads. There is no default case, so any
        /// other message type is ignored here, unlike ApplyMsgNet, which throws.
        /// </summary>
        public void ApplyMsgGame(MsgGame msg) {
            switch(msg.Type) {
            case EMsgGame.userStatusConnect: {
                MsgGameUserStatusConnect msgUserStatusConnect = (MsgGameUserStatusConnect)msg;
                UserStatusConnect(msg.Id, msgUserStatusConnect.statusConnect, msgUserStatusConnect.netUser);
                break;
            }
            case EMsgGame.loadUser: {
                MsgGameLoadUser msgLoadUser = (MsgGameLoadUser)msg;
                LoadUser(msgLoadUser.user, msgLoadUser.unit);
                break;
            }
            case EMsgGame.transitionUser: {
                MsgGameTransitionUser msgTransitionUser = (MsgGameTransitionUser)msg;
                TransitionUser(msgTransitionUser.user, msgTransitionUser.unit, msgTransitionUser.mapPos, msgTransitionUser.pos, msgTransitionUser.sourceMapId, msgTransitionUser.isTeleport);
                break;
            }
            case EMsgGame.loadUnit: {
                // Without a map this message is dropped. return leaves the method, which here has
                // the same effect as break.
                if(d.map == null) return;
                MsgGameLoadUnit msgLoadUnit = (MsgGameLoadUnit)msg;
                // The map is given the unit's position before the unit is added to d.
                d.map.SetUnitPos(msgLoadUnit.unit.pos);
                d.AddUnit(msgLoadUnit.unit);
                // userId 0 marks a unit without an owning user. For an owned unit whose user is in
                // this session, the user's cached unitLevel is refreshed from the unit's exp
                // value.
                if(msgLoadUnit.unit.userId != 0) {
                    User user = d.GetUser(msgLoadUnit.unit.userId);
                    if(user != null) user.unitLevel = msgLoadUnit.unit.GetParam(UnitParamTypeLong.exp).val;
                }
                // Visibility is broadcast only on a surface session.
                if(!IsSpace()) d.netUtil.SendAllVisibleUnit(msgLoadUnit.unit, true);
            }
            break;
            case EMsgGame.requestUserName: {
                MsgGameRequestUserName msgRequestUserName = (MsgGameRequestUserName)msg;
                // Sends the name carried by the message to the user msg.Id as a MsgServerUserName
                // for the requested user id.
                d.SendMsg(msgRequestUserName.Id, new MsgServerUserName(msgRequestUserName.Id, msgRequestUserName.user, msgRequestUserName.name));
                break;
            }
            // Bulk load: each unit is placed and added as in loadUnit. LoadBotsDone then runs once
            // after the loop, even when the list is empty.
            case EMsgGame.loadUnits: {
                MsgGameLoadUnits msgLoadUnits = (MsgGameLoadUnits)msg;
                for(int i = 0; i < msgLoadUnits.units.Count; i++) {
                    d.map.SetUnitPos(msgLoadUnits.units[i].pos);
                    d.AddUnit(msgLoadUnits.units[i]);
                    if(!IsSpace()) d.netUtil.SendAllVisibleUnit(msgLoadUnits.units[i], true);
                }
                d.botManager.LoadBotsDone();
                break;
            }
            }
        }

        /// <summary>
        /// Receives a user and unit moved in from another map; mapId here is the source map. The
        /// unit is added to d first because both branches later look it up with d.GetUnit(user).
        /// Space sessions create a SpaceUnit from it at pos. Surface sessions place it on the grid
        /// at mapPos or at a chosen landing spot.
        /// </summary>
        void TransitionUser(User user, Unit unit, Vector2w mapPos, Vector2d pos, uint mapId, bool isTeleport) {
            d.AddUnit(unit);
            // Server time is sent before any other data, in both branches.
            user.SendMsg(new MsgServerTime(user.id, Data.serverTime));
            if(IsSpace()) {
                user.SendMsg(new MsgServerUser(user.id,
                    new UserData(user)));
                user.SendMsg(new MsgServerInventory(user.id, user.Inventory,
                    InventoryType.storage, new Vector2w()));

                d.AddUser(user);
                // Space sessions send map info with id 0, an empty name and the not values in
                // place of a space object's details. LoadUser sends the same message for space.
                user.SendMsg(new MsgServerMapInfo(user.id, 0, string.Empty, SpaceObjectType.not,
                    new Vector2w(), LandType.not, 0));
                // The star system is found from the source map id, so the new space unit starts in
                // the system of the map the user left.
                uint starId = d.world.FindStarSystemId(mapId);
                SpaceUnit unitNew = d.CreateSpaceUnit(unit, pos, starId);
                d.AddUnitSpace(unitNew, false);
                // spaceUnitId links the user to the new space unit. LoadUser later checks this
                // link and respawns the user if the unit is gone or belongs to someone else.
                user.spaceUnitId = unitNew.id;
                // lastPosSpace starts as a copy of the unit's current position.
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
                // no_move ends up true only for a teleport whose target cell is passable for this
                // unit, given its land or water movement and whether it carries a box. In that
                // case mapPos is kept, and in every other case a landing position replaces it.
                bool no_move = false;
                if(isTeleport) {
                    if(d.map.IsMove(mapPos, GameData.blockInfo, unit.IsMoveLand(), unit.IsMoveWater(), unit.box != null)) {
                        no_move = true;
                    }
                }
                if(!no_move) {
                    // On a surface that is not a station, the landing spot is picked among the
                    // user's territories on this map. If the user has no territory here, mapPos
                    // stays as passed in. On a station, a random station landing position is used
                    // instead.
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
                // The LoadUser overload then treats mapPos as the requested position and moves the
                // unit to a nearby passable cell if that one cannot be used. A mapPos of (-1,-1)
                // makes it pick a random position instead.
                unit.pos = new Vector2w(mapPos);
                WRect rect = LoadUser(user, mapPos);
                // Global user info is updated with the level from d.GetUserLevel and the user's
                // territories, before the user's land data is refreshed in d.
                ZGlobalUser.UpdateInfo(user.id, Data.serverTime, d.GetUserLevel(unit), user.userTerritories);
                d.UpdateUserLand(user);
                user.SendMsg(new MsgServerMapInfo(user.id,
                    d.spaceObject.id, d.spaceObject.name, d.spaceObject.type, d.spaceObject.size, d.spaceObject.landType, d.spaceObject.color));
                d.netUtil.UpdateUserMap(user, rect);
                // The third argument is !isTeleport, and only arrivals that are not teleports also
                // get SendAllUnitFly below, so the broadcasts differ between teleports and
                // flights.
                d.netUtil.SendAllVisibleUnit(unit, true, !isTeleport);
                d.netUtil.UpdateVisibleUnitAround(user);
                user.SendMsg(new MsgServerUnit(user.id, d.GetUnit(user)));
                if(!isTeleport) d.netUtil.SendAllUnitFly(unit, false);
                d.paramManager.CheckAndSendSelectTerritory(user);
                // Pollution grows by GameConst.pollutionRocket on every surface arrival, teleports
                // included.
                d.map.AddPollution(GameConst.pollutionRocket);
                user.SendMsg(new MsgServerUserZones(user.id, d.map.GetUserZone(user.id)));
            }
        }

        /// <summary>
        /// Brings the user and unit of a loadUser message into this session. The connection flag is
        /// set first, and the unit is added before anything looks it up. Level and rating come from
        /// the unit's exp value. Time, the friend list and the first mission, if there is one, are
        /// sent before the branch that depends on the session kind.
        /// </summary>
        void LoadUser(User user, Unit unit) {
            user.SetConnection(true);
            Console.WriteLine("Game load user=" + user.id.ToString() + " game=" + GetMapId());
            d.AddUnit(unit);
            user.unitLevel = unit.GetParam(UnitParamTypeLong.exp).val;
            ZRating.SetLevel(user.id, unit.GetParam(UnitParamTypeLong.exp).val);
            user.SendMsg(new MsgServerTime(user.id, Data.serverTime));
            d.UserUpdateFriend(user);
            user.SendMsg(new MsgServerFriendList(user.id, FriendBase.GetFriend(user.id)));
            if(user.missions.Count > 0) user.SendMsg(new MsgServerMission(user.id, user.missions[0]));
            // A stored clan membership is kept only if the clan still exists in ClanBase and lists
            // this user. Otherwise clanId is reset to 0 and the slot is cleared, so later clan
            // code sees a user without a clan.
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
            // A space user must return to the space unit recorded in spaceUnitId. If that unit is
            // missing or belongs to another user, RespawnUser takes over and the method returns
            // early. This skips the rest of the branch and the mission check at the end.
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
                // Passing (-1,-1) tells the LoadUser overload to keep the unit's saved position.
                // Only a saved position of (-1,-1) leads to random placement.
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
            // Missions are renewed at login only when all of them are done and the month has
            // changed. The month index is serverTime divided by GameConst.month, truncated. With a
            // month length of 30 and a server time of 95, the index is 3, so a user whose
            // missionMonth is 2 gets new missions.
            if(user.currentMission >= MissionManager.missions.Count) {
                int month = (int)(Data.serverTime / GameConst.month);
                if(user.missionMonth != month) UpdateUserMission(user);
            }
        }

        /// <summary>
        /// Applies a connect or disconnect of a user's network link. If the user is not in this
        /// session, the event is written to a per-map error log and the game manager is asked to
        /// unload that user; nothing else happens.
        /// </summary>
        void UserStatusConnect(uint userId, bool statusConnect, INetUser netUser) {
            User user = d.GetUser(userId);
            if(user == null) {
                Tools.Log("logs/error_game" + GetMapId() + ".txt",
                    "no find user status connect: id=" + userId + " connect=" + statusConnect);
                Data.threads.gameToGameManager.Add(
                    new MsgGameUnloadUser(userId, GetMapId(), userId));
                return;
            }
            user.SetConnection(statusConnect);
            // On connect, the stored view rect is reset to an empty one before UpdateUserMap is
            // given the current rect, and the server time is sent. A disconnect only changes the
            // connection flag.
            if(statusConnect) {
                user.rect = new WRect(0, 0, 0, 0);
                d.netUtil.UpdateUserMap(user, d.GetUserRect(user));
                user.SendMsg(new MsgServerTime(userId, Data.serverTime));
            }
        }

        /// <summary>
        /// Places the user's unit and registers the user. The unit must already be in d, because
        /// d.GetUnit(user) is used without a null check. A pos of (-1,-1) keeps the unit's own
        /// position, and a unit position of (-1,-1) triggers random placement. Returns the user's
        /// view rect, computed after placement, which callers pass to UpdateUserMap.
        /// </summary>
        WRect LoadUser(User user, Vector2w pos) {
            Unit unit = d.GetUnit(user);
            if(pos != new Vector2w(-1, -1)) unit.pos = new Vector2w(pos);
            if(unit.pos == new Vector2w(-1, -1)) {
                d.SetRandomUnitPos(unit);
            }
            else {
                // A position that lies outside the map, or is not passable for this unit, is
                // replaced by a nearby position from GetAroundPos.
                if(!d.map.IsMap(unit.pos) ||
                    !d.map.IsMove(unit.pos, GameData.blockInfo,
                        unit.IsMoveLand(), unit.IsMoveWater(), unit.box != null)) {
                    // When the unit carries a box, whether water counts as passable comes from the
                    // box block's isWaterMove, not from the unit itself.
                    bool waterTest = unit.IsMoveWater();
                    if(unit.box != null) {
                        waterTest = GameData.blockInfo[unit.box.type].isWaterMove;
                    }
                    unit.pos = d.GetAroundPos(unit.pos,
                        unit.IsMoveLand(), waterTest, unit.userId, unit.box != null);
                }
            }
            // SetUnitPos runs on the final position, so the map and the unit agree before the rect
            // is computed and the user is added.
            d.map.SetUnitPos(unit.pos);
            WRect rect = d.GetUserRect(user);
            user.SendMsg(new MsgServerUser(user.id,
                new UserData(user)));
            user.SendMsg(new MsgServerInventory(user.id, user.Inventory,
                InventoryType.storage, new Vector2w()));

            // AddUser runs only after the user data and storage inventory messages have been sent.
            d.AddUser(user);
            Tools.SaveAnalytics("enter " + user.id);

            return rect;
        }

        /// <summary>
        /// Renames a user, issues a fresh code, sends the updated user data and queues a save on
        /// the database thread under this session's space object id. Unknown users are ignored.
        /// </summary>
        void SetUserName(uint userId, string userName) {
            User user = d.GetUser(userId);
            if(user == null) return;
            user.name = userName;
            user.code = GenerateUserCode();
            user.SendMsg(
                new MsgServerUser(user.id, new UserData(user)));
            Data.threads.gameToDataBase.Add(
                new MsgGameSaveUser(user.id, d.spaceObject.id, user));
        }

        /// <summary>
        /// Builds a five-character string of decimal digits drawn from d.rnd. Next(0, 10) excludes
        /// 10, so each digit is 0 to 9, and leading zeros are kept. For example, draws of 0, 4, 7,
        /// 1 and 9 give 04719.
        /// </summary>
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

        /// <summary>
        /// Surface sessions save the map, players and bots. Space sessions save the space state and
        /// players. Players are saved in both cases.
        /// </summary>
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

        /// <summary>
        /// Runs one tick. Surface sessions step the resource, machine, unit action, bot and map
        /// managers in this fixed order, each through Tools.CallFunc with the tick length and the
        /// map id. Space sessions step only the space manager.
        /// </summary>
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

        /// <summary>
        /// Returns whatever StartUpdate reports.
        /// </summary>
        public bool UpdateResources() {
            return d.resourceManager.StartUpdate();
        }

        /// <summary>
        /// Always reports true once the seed update has run.
        /// </summary>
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

        /// <summary>
        /// Collects statistics counters and hands them to d.statistics together with the server
        /// time. Percent values are multiplied by 100 and truncated to int, so 0.237 becomes 23.
        /// The keys are literal strings, including the trailing spaces in two of them.
        /// </summary>
        public void SaveAndResetInfo() {
            Dictionary<string, int> counters = new Dictionary<string, int>();
            counters.Add("All units", d.unitList.Count);
            counters.Add("All species", ZSpeciesManager.GetSpeciesCount());
            counters.Add("Area mountains", d.map.CalcMountains());
            counters.Add("mountains ", (int)(d.map.GetPercentMountain() * 100f));
            counters.Add("plant ", (int)(d.map.GetPercentPlant() * 100f));
            d.statistics.SaveAndResetInfo(Data.serverTime, counters);
        }

        public void UpdateMapCells() {
            d.mapManager.StartUpdate();
        }

        public void UpdateMapCellsFast() {
            d.mapManager.StartUpdateFast();
        }

        /// <summary>
        /// Mountains are updated only on the configured start map and update map, yet every map
        /// returns true.
        /// </summary>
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

        /// <summary>
        /// The time is read from the map rather than from Data.serverTime.
        /// </summary>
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

        /// <summary>
        /// Reads landType of d.spaceObject. IsStation below checks the object type instead, while
        /// TransitionUser and ProcClientSignal test landType against station.
        /// </summary>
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

        /// <summary>
        /// Writes an image through TestCreateImage with the argument 0.
        /// </summary>
        public void SaveMapImage() {
            d.TestCreateImage(0);
        }

        public void UpdateBotCount() {
            d.botManager.UpdateBotCount();
        }

        /// <summary>
        /// Space sessions report false without asking d.
        /// </summary>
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

        /// <summary>
        /// Compares the space object type, not its landType.
        /// </summary>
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

        /// <summary>
        /// Returns false in space or without a map manager; otherwise the map manager decides.
        /// </summary>
        public bool IsStabilizer() {
            if(!d.IsSpace && d.mapManager != null)
                return d.mapManager.IsStabilizer();
            return false;
        }

        public void ResetStabilizer() {
            // Uses the same guard as IsStabilizer, so the reset does nothing in space or without a
            // map manager.
            if(!d.IsSpace && d.mapManager != null) d.mapManager.ResetCheckStabilizer();
        }

        /// <summary>
        /// Renews missions for every user in this session who has finished all missions. Unlike
        /// LoadUser, it does not compare the month first.
        /// </summary>
        public void NewMonth() {
            foreach(KeyValuePair<uint, User> u in d.users) {
                if(u.Value.currentMission >= MissionManager.missions.Count) {
                    UpdateUserMission(u.Value);
                }
            }
        }

        /// <summary>
        /// Replaces the mission list with five picks from MissionManager.GetRandomMission using
        /// d.rnd. It then stamps the current month index (serverTime divided by GameConst.month,
        /// truncated) and sends the first mission to the user.
        /// </summary>
        void UpdateUserMission(User user) {
            user.missions.Clear();
            for(int i = 0; i < 5; i++) {
                user.missions.Add(MissionManager.GetRandomMission(d.rnd));
            }
            user.missionMonth = (int)(Data.serverTime / GameConst.month);
            d.SendMsg(user.id, new MsgServerMission(user.id, user.missions[0]));
        }
    }
}
