/*
 * Declares shared enumerations for bot and robot goals, buffs, clans, message kinds, inventories,
 * land, machines, missions, space objects, tools and unit parameters, and the interfaces for an
 * event channel with publishers and subscribers and for a network user. Every enum here uses
 * implicit values counted from zero in declaration order. The interfaces only declare contracts
 * and hold no behaviour.
 */
namespace ZData {
/// <summary>
/// Members are numbered from 0 by position, so not is 0 and is also the default of an unset
/// BotTarget; inserting or reordering members shifts the number of every member after the change.
/// </summary>
public enum BotTarget
{
	not,
	wait,
	randomMove,
	findEat,
	moveEat,
	eat,
	findFemale,
	moveFemale,
	createChilds,
	moveTarget
}
public enum BuffSlotState
{
	positive,
	negative,
	neutral
}
public enum BuffStateOperation
{
	plus,
	minus,
	multiply,
	division
}
public enum BuffType
{
	health,
	energy,
	accuracy,
	speedMove,
	speedAction,
	strengthMelee,
	strengthRangeAttack,
	shield,
	speedMelee,
	speedRangeAttack,
	frostBite,
	poison,
	snotty
}
public enum ClanRole
{
	leader,
	officer,
	user,
	corporal,
	general,
	foreigner
}
public enum ClanSlotType
{
	battle,
	production,
	science,
	farm,
	pilot
}
public enum ClientSignal
{
	requestGroundInvent,
	selectTerritory,
	deadUnit,
	resetUser,
	stopAction,
	requestSpaceMap,
	stopStation,
	stationBlockLanging,
	clanUpgrade,
	requestClan,
	clanExit,
	clanBuyTrading,
	buyTerminalPlace,
	requestTerminalPlace,
	requestTerminalStorage,
	buy10land,
	normalizeInventory,
	requestSpaceObject,
	setStationClan,
	useTechBoosterUser
}
public enum EBattleMode
{
	survival
}
public enum EMsgGame
{
	userStatusConnect,
	loadUser,
	userData,
	saveUser,
	loginUserCode,
	loadUnit,
	saveUnit,
	deleteBot,
	requestUserName,
	unloadUser,
	loadAllBots,
	getUnit,
	getUser,
	transitionUser,
	saveUnitList,
	loadUnits,
	pass
}
public enum EMsgNetClient
{
	loginCode,
	setUserName,
	unitMove,
	rButtonClick,
	moveItems,
	equipItem,
	signal,
	craft,
	requestContainerInventory,
	requestMachine,
	machineItemDrop,
	machineItemTake,
	attackUnit,
	useItem,
	requestUserName,
	switchBlock,
	splitItem,
	unionItems,
	buySkill,
	chat,
	chatBan,
	chatUnBan,
	setRole,
	blockUser,
	requestUnitBox,
	equipmentItemTake,
	equipmentItemDrop,
	launch,
	landing,
	rocketSpeed,
	rocketRotate,
	culinary,
	getAbility,
	researchTech,
	pass,
	delLand,
	landAddDay,
	requestMapName,
	coinConvert,
	shopSetItem,
	shopRemoveItem,
	shopBuyItem,
	requestShop,
	itemUp,
	userInfo,
	itemDelete,
	spaceAction,
	itemDrop,
	mixture,
	getUnitInfo,
	repair,
	friend,
	friendAccess,
	loadTransport,
	unloadTransport,
	stationMove,
	stationWarp,
	stationRename,
	requestStarName,
	drawingTable,
	buyClan,
	clanInvite,
	clanInviteConfirm,
	clanDeleteUser,
	clanSetRole,
	requestClanName,
	clanSetSlot,
	renameClan,
	researchTechClan,
	requestTerminalList,
	requestTerminal,
	terminalBuyItem,
	terminalSetItem,
	terminalRemoveItem,
	setUserZone,
	removeUserZone,
	robotItemTake,
	robotItemDrop,
	robotProgram,
	robotActivate,
	requestRobotInventory,
	requestRobot,
	robotMoveTarget,
	loadUnit,
	unloadUnit,
	robotParking,
	robotAddTimer,
	robotRemoveTimer,
	recyclingItem,
	unitDomestication,
	botMoveTarget,
	clanFlag,
	requestClanFlag,
	craftQuantum
}
/// <summary>
/// This enum and EMsgNetClient share some member names, such as chat, signal, clanFlag and pass, at
/// different positions, so the same name has different numbers in each; for example, chat is 25
/// here and 19 in EMsgNetClient.
/// </summary>
public enum EMsgNetServer
{
	connect,
	user,
	notification,
	map,
	time,
	moveUnit,
	visibleUnit,
	mapCell,
	deleteBlock,
	unitAction,
	signal,
	inventory,
	unit,
	inventoryAddItem,
	unitParam,
	machine,
	stopMove,
	unitDamage,
	unitAttack,
	unitAttackPos,
	unitParamLong,
	userName,
	userTerritory,
	userTerritoryDel,
	unitSkillLevel,
	chat,
	userList,
	changeUserList,
	unitBox,
	mapInfo,
	spaceUnit,
	spaceModel,
	spaceObjectModel,
	spaceObjects,
	unitInfo,
	unitFly,
	spaceModelHide,
	stop,
	rating,
	pass,
	mapName,
	shopList,
	shop,
	blockUpdate,
	spaceActionTime,
	spaceShot,
	culinaryResult,
	buffs,
	buffResult,
	species,
	friendList,
	stars,
	starInfo,
	spaceObject,
	transportInfo,
	transportEquipment,
	starName,
	drawingTableState,
	mapInfoData,
	clan,
	clanInvite,
	clanName,
	terminalList,
	terminal,
	terminalPlace,
	gameData,
	userZones,
	robot,
	robotInfoData,
	clanFlag,
	clusters,
	userAccess,
	mission
}
public enum FriendAccessType
{
	farm,
	mining,
	build,
	craft,
	container,
	trade,
	doors,
	user
}
public enum InventoryType
{
	unit,
	ground,
	container,
	cargo,
	underground,
	storage,
	shop,
	terminal,
	robotInventory
}
/// <summary>
/// Here not is 7 rather than 0, so default(LandType) is moderate, and a zero or unset value cannot
/// stand for not.
/// </summary>
public enum LandType
{
	moderate,
	jungle,
	desert,
	asteroid,
	station,
	fire,
	acid,
	not,
	meteorite,
	experimental,
	tundra,
	river,
	ocean,
	mountains,
	sky,
	solarSystem
}
public enum MachineItemType
{
	material,
	fuel,
	product
}
public enum MachineType
{
	not,
	furnace,
	crusher,
	extractor,
	distiller,
	press
}
public enum MissionType
{
	setTech,
	getTree,
	setPrivate,
	setBed,
	setResp,
	setFurnace,
	buildBoat,
	createCulinary,
	createMixture,
	createCar,
	mining,
	craft,
	build,
	killBot
}
public enum RatingType
{
	general,
	level,
	order,
	clan
}
public enum RobotTarget
{
	wait,
	findTarget,
	moveTargetSource,
	findUnloading,
	moveTargetUnloading,
	movePosition,
	moveParking
}
public enum ServerSignalType
{
	breakAction,
	startBattle,
	selectTerritory,
	closeRobot,
	missionComplete
}
public enum SpaceAction
{
	not,
	shot,
	loot,
	booster
}
/// <summary>
/// Here not sits at 5, so an unset SpaceObjectType reads as planet rather than not.
/// </summary>
public enum SpaceObjectType
{
	planet,
	satellite,
	asteroid,
	meteorite,
	station,
	not,
	galaxy,
	enemy,
	energy
}
public enum Tool
{
	hand,
	axe,
	pick,
	pump,
	shovel,
	hoe,
	hammer
}
public enum UnitActionType
{
	not,
	build,
	mining,
	craft,
	breakBlock,
	arable,
	plant,
	culinary,
	terraforming,
	mixture,
	research,
	recyclingItem,
	breakRobot,
	teleport
}
/// <summary>
/// UnitParamTypeLong restarts its numbering at 0, so energy here and exp there share the number 0,
/// and a bare number cannot tell the two enums apart.
/// </summary>
public enum UnitParamType
{
	energy,
	satiety,
	health,
	accuracy,
	speedMove,
	speedAction,
	speedAttack,
	genA,
	genB,
	genC,
	genD,
	oxygen,
	genetic
}
public enum UnitParamTypeLong
{
	exp,
	level,
	distributionPoints
}
public enum UserRole
{
	user,
	moderator,
	master,
	admin
}
/// <summary>
/// Publish carries a string type together with its PublisherData; Subscribe and UnSubscribe pair
/// one subscriber with one type string per call.
/// </summary>
public interface IEventChannel
{
	void Publish(string type, PublisherData data);

	void Subscribe(ISubscriber subscriber, string type);

	void UnSubscribe(ISubscriber subscriber, string type);
}
/// <summary>
/// SendMsg has two overloads, one taking only the message and the other also taking a Lidgren
/// NetConnection; GameMsg takes a MsgGame, which is a different type from the MsgNetServer that
/// SendMsg takes.
/// </summary>
public interface INetUser
{
	void SendMsg(MsgNetServer msg);

	void SendMsg(MsgNetServer msg, Lidgren.Network.NetConnection address);

	void UnloadUser(uint userId);

	int GetPort();

	void GameMsg(MsgGame msg);
}
public interface IPublisher
{
	void Publish();
}
/// <summary>
/// Notify receives the same PublisherData type that IEventChannel.Publish takes, and Remove takes
/// no argument.
/// </summary>
public interface ISubscriber
{
	void Notify(PublisherData data);

	void Remove();
}
}
