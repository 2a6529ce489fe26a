/*
 * Keeps the per-unit parameters and player progression for one game instance, which is either a
 * planet map or space. The constructor builds a cumulative weight table of meteorite ores, which
 * GetRandomOre reads when silicon creatures drop loot. Periodic update methods (energy, satiety,
 * oxygen, buffs, research, rewards) change unit parameters in place and push the changed values to
 * the owning client. Any death they detect ends in DeadBot for units with userId 0 or DeadUnit for
 * players. Request handlers cover territory, skills, abilities and tech research. All state lives
 * in the shared game data `d`, the static ZData.GameData tables and Data.serverTime.
 */
using System;
using System.Collections.Generic;
using ZData;

namespace ZServer.Game.UnitMgr
{
    /// <summary>
    /// Throughout this class a unit with userId 0 is handled as a bot: most client messages are
    /// skipped for it, and its death goes through DeadBot instead of DeadUnit.
    /// </summary>
    public class ZParamManager : BaseGameManager
    {
        /// <summary>
        /// Meteorite ores in blockInfo order. After the constructor runs, each entry's rndPos holds
        /// the running share of all ore weights up to and including that entry.
        /// </summary>
        private List<MeteoriteOre> meteoriteOres = new List<MeteoriteOre>();
        /// <summary>
        /// Sum of the oreRnd weights of every meteorite ore. It is only read by the constructor, to
        /// turn the weights into shares.
        /// </summary>
        private float allRndOres = 0;

        /// <summary>
        /// Builds the table in two passes. The first collects ores and totals their weights; the
        /// second needs that total to turn each weight into a cumulative share.
        /// </summary>
        public ZParamManager(ZGameData d)
            : base(d)
        {
            // init metorite
            for (int i = 0; i < ZData.GameData.blockInfo.items.Count; i++)
            {
                // Every block definition is scanned; only those with the meteorite land type add
                // an ore.
                ZData.BlockInfoItem item = ZData.GameData.blockInfo.items[i];
                if (item.IsLandType(ZData.LandType.meteorite))
                {
                    // The ore id comes from the first resource of the first level, so a meteorite
                    // block needs at least one level with at least one resource.
                    int oreId = item.levels[0].res[0].id;
                    float rnd = item.oreRnd;

                    meteoriteOres.Add(new MeteoriteOre { itemId = oreId, rnd = rnd });
                    allRndOres += rnd;
                }
            }

            // Running total in double precision. Example: weights 1 and 3 give a total of 4,
            // shares 0.25 and 0.75, so rndPos becomes 0.25 and 1.0.
            double sum = 0;
            for (int i = 0; i < meteoriteOres.Count; i++)
            {
                double r = meteoriteOres[i].rnd / allRndOres;
                sum += r;
                meteoriteOres[i].rndPos = sum;
            }
        }

        /// <summary>
        /// Picks an ore for a value expected in [0, 1), such as Random.NextDouble. It returns the
        /// first ore whose cumulative rndPos is at least val. With rndPos 0.25 and 1.0, a val of
        /// 0.1 picks the first ore and 0.6 picks the second. The result is -1 only when no
        /// meteorite ore was loaded.
        /// </summary>
        public int GetRandomOre(double val)
        {
            // val укладывается в meteoriteOres[i].rndPos
            for (int i = 0; i < meteoriteOres.Count; i++)
            {
                // The last-entry clause returns the final ore even if val is above its rndPos.
                // That can happen when rounding leaves the running sum a little under 1.
                if (val <= meteoriteOres[i].rndPos || i == meteoriteOres.Count - 1)
                {
                    return meteoriteOres[i].itemId;
                }
            }

            return -1;
        }

        /// <summary>
        /// Adds change, which may be negative, to the energy parameter and clamps the result to [0,
        /// valMax]. Example: val 95, valMax 100, change +10 gives 100, and that value is returned.
        /// The client is told only when asked and only for a player unit.
        /// </summary>
        public float ChangeUnitEnergy(Unit unit, float change, bool isSendUpdate)
        {
            ZData.UnitParam ue = unit.GetParam(ZData.UnitParamType.energy);
            ue.val += change;
            if (ue.val < 0)
                ue.val = 0;
            else if (ue.val > ue.valMax)
                ue.val = ue.valMax;

            if (isSendUpdate && unit.userId != 0)
                d.SendMsg(unit.userId, new ZData.MsgServerUnitParam(unit.userId, unit.id, ue));

            return ue.val;
        }

        /// <summary>
        /// Read-only check that the unit has at least the given energy. Nothing is deducted.
        /// </summary>
        public bool IsUnitEnergy(Unit unit, float energy)
        {
            ZData.UnitParam ue = unit.GetParam(ZData.UnitParamType.energy);
            return ue.val >= energy;
        }

        /// <summary>
        /// Grants experience and batches the rating it earns. Premium doubles exp before anything
        /// else, so both the level progress and the rating get the doubled amount. Example: 60 exp
        /// on a premium unit adds 120 to both.
        /// </summary>
        public void UnitAddExp(Unit unit, long exp)
        {
            if (unit.isPremium)
                exp *= 2;

            // AddExp returns true when this gain moves the unit to a new level. That forces an
            // immediate rating flush and the level-up messages below.
            bool isNextLevel = unit.AddExp(exp);
            if (unit.userId != 0)
            {
                ZData.User user = d.GetUser(unit.userId);
                if (user != null)
                {
                    // Rating builds up on the user and goes to the global rating only in the flush
                    // below, not on every exp gain.
                    user.addRating += exp;

                    // Time since the last flush, taken before timeAddRating is reset below.
                    double diffTime = Data.serverTime - user.timeAddRating;
                    // The new exp value is sent on every call, even when the rating stays batched.
                    d.SendMsg(unit.userId, new MsgServerUnitParamLong(unit.userId, unit.id, unit.GetParam(ZData.UnitParamTypeLong.exp)));

                    // Flushes when more than 30 serverTime units have passed since the last flush
                    // (serverTime is counted in seconds, as the 12 * 3600 respawn delay shows), or
                    // at once on a level up.
                    if (diffTime > 30 || isNextLevel)
                    {
                        // The same batched amount goes to the player's total and, for clan
                        // members, to the clan. It is then zeroed so it is never counted twice.
                        Game.Global.ZRating.AddRating(unit.userId, user.addRating);
                        if (user.clanId != 0)
                            Game.Global.ClanBase.AddRating(user.clanId, user.id, user.addRating);

                        user.addRating = 0;
                        user.timeAddRating = Data.serverTime;

                        if (isNextLevel)
                        {
                            ZData.UnitParamLong level = unit.GetParam(ZData.UnitParamTypeLong.level);
                            d.SendMsg(unit.userId, new MsgServerUnitParamLong(unit.userId, unit.id, level));

                            // Here the user is read through the d.users indexer, not through the
                            // null-checked user above.
                            d.statistics.AddUserStats(unit.userId, "done level=" + level.val + "; time=" + Tools.GetTimeString(d.users[unit.userId].timeGame));

                            // A new level may unlock another territory slot, so the
                            // select-territory prompt is checked again.
                            CheckAndSendSelectTerritory(d.users[unit.userId]);

                            ZData.UnitParamLong distributionPoints = unit.GetParam(ZData.UnitParamTypeLong.distributionPoints);
                            // Each level up adds the fixed GameConst.distributionPoints, which
                            // BuySkill spends through unit.AddSkill.
                            distributionPoints.val += ZData.GameConst.distributionPoints;
                            d.SendMsg(unit.userId, new MsgServerUnitParamLong(unit.userId, unit.id, distributionPoints));

                            // The cached level on the user and the global rating record are both
                            // kept in step with the unit's level parameter.
                            d.users[unit.userId].unitLevel = level.val;
                            Game.Global.ZRating.SetLevel(unit.userId, level.val);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes exp. When unit.DelExp returns true, DecreaseLevel is called, and every parameter
        /// type it returns is resent together with its skill level. Then distribution points, exp
        /// and level are resent and the level caches are updated.
        /// </summary>
        private void UnitDelExp(Unit unit, long exp)
        {
            if (unit.DelExp(exp))
            {
                // update all
                List<ZData.UnitParamType> upParams = unit.DecreaseLevel();
                for (int i = 0; i < upParams.Count; i++)
                {
                    d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, unit.GetParam(upParams[i])));
                    d.SendMsg(unit.userId, new MsgServerUnitSkillLevel(unit.userId, unit.id, unit.GetSkill(upParams[i])));
                }

                d.SendMsg(unit.userId, new MsgServerUnitParamLong(unit.userId, unit.id, unit.GetParam(ZData.UnitParamTypeLong.distributionPoints)));
                d.SendMsg(unit.userId, new MsgServerUnitParamLong(unit.userId, unit.id, unit.GetParam(ZData.UnitParamTypeLong.exp)));
                d.SendMsg(unit.userId, new MsgServerUnitParamLong(unit.userId, unit.id, unit.GetParam(ZData.UnitParamTypeLong.level)));
                // The user cache is updated only when the user is present, but the global rating
                // level is set either way.
                if (d.users.ContainsKey(unit.userId))
                    d.users[unit.userId].unitLevel = unit.GetParam(ZData.UnitParamTypeLong.level).val;
                Game.Global.ZRating.SetLevel(unit.userId, unit.GetParam(ZData.UnitParamTypeLong.level).val);
            }
        }

        /// <summary>
        /// Sends the select-territory signal whenever the unit's level allows at least one
        /// territory, that is level 2 or higher. It does not look at how many territories the user
        /// already holds. It does nothing for a user without a unit.
        /// </summary>
        public void CheckAndSendSelectTerritory(ZData.User user)
        {
            Unit unit = d.GetUnit(user.id);
            if (unit == null)
                return;

            ZData.UnitParamLong level = unit.GetParam(ZData.UnitParamTypeLong.level);
            int count = GetCountTerritory(level.val);

            if (count > 0)
            {
                user.SendMsg(new MsgServerSignal(user.id, ServerSignalType.selectTerritory));
            }
        }

        /// <summary>
        /// Maps level to a territory allowance: 1 or below gives 0, 2–4 gives 1, 5–9 gives 2, 10–19
        /// gives 3, 20 and up gives 4. Example: level 7 passes the &gt;1 and &gt;4 tests only, so
        /// it returns 2.
        /// </summary>
        private int GetCountTerritory(long level)
        {
            int count = 0;
            if (level > 1) count = 1;
            if (level > 4) count = 2;
            if (level > 9) count = 3;
            if (level > 19) count = 4;

            return count;
        }

        /// <summary>
        /// Claims the 8×8 cell under the player's unit as a territory. This is refused in space and
        /// on stations or asteroids. The first territory is free once the level allows any; later
        /// ones need at least costLandBuy money.
        /// </summary>
        public void SelectTerritory(ZData.User user)
        {
            if (d.IsSpace) return;

            Unit unit = d.GetUnit(user.id);
            if (unit == null)
                return;

            // Claims are not allowed on these land types.
            if (d.spaceObject.landType == ZData.LandType.station || d.spaceObject.landType == ZData.LandType.asteroid || d.spaceObject.landType == ZData.LandType.asteroid)
                return;

            ZData.UnitParamLong level = unit.GetParam(ZData.UnitParamTypeLong.level);
            int count = GetCountTerritory(level.val);
            // Both counts are needed: the total across all maps decides whether this claim is
            // free, and the count on this map drives the constantlyActive limit.
            uint mapId = d.GetMapId();

            int countUserTerritoryes = user.CalcTerritoryes();
            int countCheckUserTerritoryes = user.CalcTerritoryes(mapId);

            // On a constantly active space object, a user who already holds more than one
            // territory on this map gets a limit_land notification and nothing is claimed.
            if (d.spaceObject.constantlyActive && countCheckUserTerritoryes > 1)
            {
                d.SendMsg(user.id, new MsgServerNotification(user.id, "limit_land"));
                return;
            }

            bool isOk = false;
            // The level allowance is used only here, to make the first territory free. Later
            // claims are checked against money alone.
            if (countUserTerritoryes == 0 && count > 0)
                isOk = true;
            else
            {
                int money = unit.GetMoney();
                if (money >= ZData.GameConst.costLandBuy)
                    isOk = true;
            }

            if (isOk)
            {
                // A territory cell covers 8×8 tiles, so the tile position is divided by 8.
                // Example: tile (20, 35) becomes cell (2, 4).
                ZData.Vector2w cell = new Vector2w(unit.pos.x / 8, unit.pos.y / 8);

                // Ownership is looked up by the unit's tile position. If someone already owns it,
                // the client gets the select signal again so it can retry, and nothing is charged.
                uint userCell = d.map.GetUser(unit.pos);
                if (userCell != 0)
                {
                    user.SendMsg(new MsgServerSignal(user.id, ServerSignalType.selectTerritory));
                    return;
                }

                // Money is taken only after the ownership check passes, and only when this is not
                // the user's first territory.
                if (countUserTerritoryes > 0)
                    unit.DeleteMoney(ZData.GameConst.costLandBuy);

                d.map.SetUser(cell, user.id);
                // A new territory expires one GameConst.month after the claim. LandAddDay and
                // LandAdd10DayAll push this time further out.
                ZData.UserTerritory userTerritory = new UserTerritory { mapId = mapId, pos = cell, time = Data.serverTime + ZData.GameConst.month };
                user.userTerritories.Add(userTerritory);

                // The new owner is broadcast to the clients covered by user.rect, and the prompt
                // is re-evaluated.
                d.netUtil.SendAllUpdateUserTerritory(user.rect, new MapUserInfo { pos = cell, user = user.id });
                CheckAndSendSelectTerritory(user);

                // The inventory is resent because DeleteMoney may have changed it.
                d.SendMsg(user.id, new MsgServerInventory(user.id, unit.Inventory, InventoryType.unit, unit.pos));

                // The cross-server user record gets the new territory list, and the client gets
                // its refreshed user data.
                Game.Global.ZGlobalUser.UpdateInfo(user.id, Data.serverTime, d.GetUserLevel(unit), user.userTerritories);
                user.SendMsg(new MsgServerUser(user.id, new UserData(user)));
                d.CheckMission(user, MissionType.setPrivate);
            }
        }

        /// <summary>
        /// Per-user periodic sync: resends the unit's energy and the server time, and refreshes the
        /// cached clanSlot from the global clan base. clanSlot becomes null when the user has no
        /// clan or the clan can no longer be found.
        /// </summary>
        public void UpdateUnitParam()
        {
            foreach (var user in d.users)
            {
                Unit unit = d.GetUnit(user.Value);
                d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, unit.GetParam(ZData.UnitParamType.energy)));

                // server time
                user.Value.SendMsg(new MsgServerTime(user.Key, Data.serverTime));

                // update clanslot
                if (user.Value.clanId != 0)
                {
                    // The slot is looked up again on every tick, so changes to clan membership
                    // made elsewhere show up here.
                    ZData.Clan clan = Game.Global.ClanBase.GetClan(user.Value.clanId);
                    if (clan == null)
                        user.Value.clanSlot = null;
                    else
                        user.Value.clanSlot = clan.GetSlot(user.Key);
                }
                else
                {
                    user.Value.clanSlot = null;
                }
            }
        }

        /// <summary>
        /// Runs the energy regeneration step once for every unit in d.unitList, bots included.
        /// </summary>
        public void UpdateUnitEnergy()
        {
            for (int i = 0; i < d.unitList.Count; i++)
            {
                UpdateEnergy(d.unitList[i]);
            }
        }

        /// <summary>
        /// Regenerates energy in proportion to the serverTime elapsed since the unit's last update,
        /// at a rate chosen by where it rests. A bed also sets the respawn point. Moving units are
        /// skipped entirely.
        /// </summary>
        private void UpdateEnergy(Unit unit)
        {
            if (unit.IsMove())
                return;

            // Beds are only checked on planet maps; in space the unit is never treated as being in
            // bed.
            bool isBed = (d.IsSpace ? false : d.actionManager.IsBed(unit.pos));

            // A negative timeUpdateEnergy means the unit was never updated. Setting it to now
            // makes the first gain zero instead of counting from time 0.
            if (unit.timeUpdateEnergy < 0)
                unit.timeUpdateEnergy = Data.serverTime;

            // A clock that went backwards counts as no elapsed time, so energy is never taken away
            // here.
            float diffTime = (float)(Data.serverTime - unit.timeUpdateEnergy);
            if (diffTime < 0)
                diffTime = 0;

            unit.timeUpdateEnergy = Data.serverTime;

            // Default rate of 0.03 energy per second. Example: 100 seconds idle away from a bed
            // gives 3 energy.
            float energyRate = 0.03f;

            if (isBed)
            {
                // A bed uses the addEnergy of the block in the cell under the unit. This replaces
                // the default rate.
                energyRate = ZData.GameData.blockInfo[d.map.Cells[unit.pos.x, unit.pos.y].Block.type].addEnergy;
            }
            else if (unit.box != null && ZData.GameData.blockInfo[unit.box.type].addEnergy > 0)
            {
                // Otherwise an attached box with a positive addEnergy sets the rate. A box with
                // zero or negative addEnergy keeps the default.
                energyRate = ZData.GameData.blockInfo[unit.box.type].addEnergy;
            }

            float energyGain = diffTime * energyRate;

            // The clamped change is not sent here; UpdateUnitParam resends energy on its own tick.
            d.paramManager.ChangeUnitEnergy(unit, energyGain, false);

            if (isBed)
            {
                // A new respawn point is set only when none exists, or the current one is on
                // another map or another tile.
                if (unit.respawnPoint == null || (unit.respawnPoint.mapId != d.GetMapId() || unit.respawnPoint.pos != unit.pos))
                {
                    bool isActionMap = d.actionManager.IsActionMap(unit.pos, unit.userId, FriendAccessType.user);
                    // The bed becomes the respawn point only on an oxygen map and where
                    // IsActionMap grants this user access at that position.
                    if (d.IsOxygenMap() && isActionMap)
                    {
                        unit.respawnPoint = new UnitRespawnPoint() { mapId = d.GetMapId(), pos = new Vector2w(unit.pos) };

                        if (unit.userId != 0)
                        {
                            // send unit
                            d.SendMsg(unit.userId, new ZData.MsgServerUnit(unit.userId, unit));

                            // test mission
                            ZData.User user = d.GetUser(unit.userId);
                            if (user != null)
                                d.CheckMission(user, MissionType.setResp);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One satiety tick for every organic, non-robot unit. It drains satiety, applies
        /// starvation damage after a try at auto-eating, regenerates health while fed, applies flat
        /// damage on asteroids, and marks single-gender bots with negative life for division.
        /// Deaths and divisions are collected and handled after the loop, so d.units is not changed
        /// while it is being enumerated.
        /// </summary>
        public void UpdateUnitSatiety()
        {
            List<ulong> deadUnits = new List<ulong>();
            List<Unit> listBotDivision = new List<Unit>();

            foreach (var kvUnit in d.units)
            {
                // Silicon species and robot-controlled units never lose satiety here.
                if (kvUnit.Value.species.isSilicon)
                    continue;

                if (kvUnit.Value.robot != null)
                    continue;

                // auto visible for bot
                if (kvUnit.Value.isDomestication && d.map.GetUser(kvUnit.Value.pos) == 0)
                {
                    // A domesticated unit standing on unowned land becomes visible to everyone
                    // again once timeDomestication has passed.
                    if (kvUnit.Value.timeDomestication < Data.serverTime)
                    {
                        kvUnit.Value.isDomestication = false;
                        d.netUtil.SendAllVisibleUnit(kvUnit.Value, true, false);
                    }
                }

                ZData.UnitParam us = kvUnit.Value.GetParam(ZData.UnitParamType.satiety);

                if (kvUnit.Value.userId != 0)
                {
                    ZData.UnitParamLong level = kvUnit.Value.GetParam(ZData.UnitParamTypeLong.level);

                    // Players below level 5 whose satiety is already under 10 skip the whole tick.
                    // They get no further drain, no starvation damage and no regeneration.
                    if (level.val < 5 && us.val < 10)
                    {
                        continue;
                    }
                }

                // Base drain is the species satietySpeed. Example: 0.2 for a player off-bed
                // becomes 2 per tick after the ×10 below; in bed it is 0.1 × 10 = 1.
                float speedHanger = kvUnit.Value.species.satietySpeed;
                bool isBed = false;
                if (!d.IsSpace)
                    isBed = d.actionManager.IsBed(kvUnit.Value.pos);

                // Resting in bed halves the species drain rate.
                if (isBed)
                    speedHanger = (d.actionManager.IsBed(kvUnit.Value.pos) ? kvUnit.Value.species.satietySpeed / 2 : kvUnit.Value.species.satietySpeed);

                // Bots scale by GameConst.botSatietySpeed, players by a fixed 10.
                if (kvUnit.Value.userId == 0)
                {
                    // bot
                    speedHanger *= ZData.GameConst.botSatietySpeed;
                }
                else
                {
                    speedHanger *= 10;
                }

                us.val -= speedHanger;
                if (us.val < 0)
                    us.val = 0;

                // At 0.1 satiety or less, a player with auto-eat enabled eats one item first. The
                // next check reads the satiety again, so a successful meal can prevent the damage.
                if (us.val <= 0.1f)
                {
                    // auto eat
                    if (kvUnit.Value.userId != 0 && kvUnit.Value.IsAutoEat())
                    {
                        AutoEat(kvUnit.Value);
                    }
                }

                if (us.val <= 0.1f)
                {
                    // Starvation costs valMax/30 health per tick. A unit at full health therefore
                    // survives 30 starving ticks, assuming nothing else heals it.
                    ZData.UnitParam hp = kvUnit.Value.GetParam(ZData.UnitParamType.health);

                    float speedDamage = hp.valMax / 30;

                    hp.val -= speedDamage;
                    if (hp.val <= 0)
                    {
                        // The id is queued, not removed, because d.units is being enumerated. The
                        // same unit can be queued again by the asteroid damage below.
                        deadUnits.Add(kvUnit.Key);

                        d.statistics.AddInfo("Bot dead hunger", 1);
                    }

                    if (hp.val < 0)
                        hp.val = 0;

                    if (kvUnit.Value.userId != 0)
                    {
                        d.SendMsg(kvUnit.Value.userId, new MsgServerUnitParam(kvUnit.Value.userId, kvUnit.Key, hp));
                    }

                    d.netUtil.SendAllUnitDamage(kvUnit.Key, kvUnit.Value.pos, speedDamage);
                }

                // test life
                if (kvUnit.Value.userId == 0)
                {
                    // Only bots age out. A negative life sends a single-gender species to
                    // division; other bots with negative life are left alone here.
                    if (kvUnit.Value.life < 0)
                    {
                        if (kvUnit.Value.species.countGender == 1)
                        {
                            listBotDivision.Add(kvUnit.Value);
                        }
                    }
                }

                // восстановление
                if (us.val > 5)
                {
                    // Regeneration happens only when satiety is above 5. The regeneration level
                    // picks the share of valMax healed per tick: level 0 heals 1/60, 1 heals 1/50,
                    // 2 heals 1/40, 3 heals 1/30. Any other level heals nothing.
                    ZData.UnitParam hp = kvUnit.Value.GetParam(ZData.UnitParamType.health);
                    int level = kvUnit.Value.GetLevelRegeneration();

                    float reg = 0;
                    switch (level)
                    {
                        case 0: reg = hp.valMax / 60; break;
                        case 1: reg = hp.valMax / 50; break;
                        case 2: reg = hp.valMax / 40; break;
                        case 3: reg = hp.valMax / 30; break;
                    }

                    // Bed multiplies the heal by 1.5. Example: valMax 120 at level 2 heals 3 per
                    // tick, or 4.5 in bed.
                    if (isBed)
                        reg *= 1.5f;

                    hp.val += reg;
                    if (hp.val > hp.valMax)
                        hp.val = hp.valMax;

                    if (kvUnit.Value.userId != 0)
                    {
                        d.SendMsg(kvUnit.Value.userId, new MsgServerUnitParam(kvUnit.Value.userId, kvUnit.Key, hp));
                    }
                }

                // pervasive dead
                if (!d.IsSpace)
                {
                    // On asteroid land every organic unit takes a flat 50 health per tick,
                    // whatever its maximum.
                    if (d.spaceObject.landType == ZData.LandType.asteroid || d.spaceObject.landType == ZData.LandType.asteroid)
                    {
                        ZData.UnitParam hp = kvUnit.Value.GetParam(ZData.UnitParamType.health);

                        float oxygenDamage = 50;

                        hp.val -= oxygenDamage;
                        if (hp.val <= 0)
                        {
                            deadUnits.Add(kvUnit.Key);
                        }

                        if (hp.val < 0)
                            hp.val = 0;

                        if (kvUnit.Value.userId != 0)
                        {
                            d.SendMsg(kvUnit.Value.userId, new MsgServerUnitParam(kvUnit.Value.userId, kvUnit.Key, hp));
                        }

                        d.netUtil.SendAllUnitDamage(kvUnit.Key, kvUnit.Value.pos, oxygenDamage);
                    }
                }

                // Satiety is sent last, so the client receives the value after any auto-eat in
                // this tick.
                if (kvUnit.Value.userId != 0)
                {
                    d.SendMsg(kvUnit.Value.userId, new MsgServerUnitParam(kvUnit.Value.userId, kvUnit.Key, us));
                }
            }

            // Each bot marked for division is passed to botManager.Division. Setting isBlockDrop
            // makes DeadBot remove it without dropping loot.
            for (int i = 0; i < listBotDivision.Count; i++)
            {
                d.botManager.Division(listBotDivision[i]);
                listBotDivision[i].isBlockDrop = true;
                deadUnits.Add(listBotDivision[i].id);
            }

            for (int i = 0; i < deadUnits.Count; i++)
            {
                // The ContainsKey guard skips ids already removed earlier in this loop, such as a
                // bot queued twice or queued for both division and starvation.
                if (d.units.ContainsKey(deadUnits[i]))
                {
                    if (d.units[deadUnits[i]].userId == 0)
                        DeadBot(deadUnits[i]);
                    else
                        DeadUnit(deadUnits[i], "satiety");
                }
            }
        }

        /// <summary>
        /// Uses the first inventory item that is edible (positive eat in item info) or carries a
        /// dish extension. At most one item is used per call.
        /// </summary>
        private void AutoEat(Unit unit)
        {
            for (int j = 0; j < unit.Inventory.items.Count; j++)
            {
                ZData.Item item = unit.Inventory.items[j];
                if (ZData.GameData.itemInfo[item.type].eat > 0 || (item.ext != null && item.ext.dish != null))
                {
                    d.inventoryManager.UseItem(unit, j);
                    return;
                }
            }
        }

        /// <summary>
        /// Removes a bot: hides it from all clients, drops loot unless isBlockDrop is set, frees
        /// its map tile and deletes the unit. The id must exist in d.units.
        /// </summary>
        public void DeadBot(ulong unitId)
        {
            Unit unit = d.units[unitId];
            d.netUtil.SendAllVisibleUnit(unit, false, false);

            if (!unit.isBlockDrop)
                DropItems(unit);

            d.map.RemoveUnitPos(unit.pos);
            d.DeleteUnit(unitId);

            d.statistics.AddInfo("Dead bot", 1);
        }

        /// <summary>
        /// Same removal as DeadBot but with no loot and no statistics.
        /// </summary>
        public void HideUnit(ulong unitId)
        {
            Unit unit = d.units[unitId];
            d.netUtil.SendAllVisibleUnit(unit, false, false);

            d.map.RemoveUnitPos(unit.pos);
            d.DeleteUnit(unitId);
        }

        /// <summary>
        /// Player death. In space it goes to DeadUnitSpace. On a planet the unit is not deleted: it
        /// is hidden, may drop loot, loses exp, is reset to full health and respawned. It is placed
        /// at its respawn point, moved to that point's map, or put at a random position.
        /// </summary>
        public void DeadUnit(ulong unitId, string causeDeath)
        {
            if (d.IsSpace)
            {
                DeadUnitSpace(unitId, causeDeath);
            }
            else
            {
                Unit unit = d.units[unitId];
                d.netUtil.SendAllVisibleUnit(unit, false, false);

                // Loot drops only for units above level 1.
                if (unit.GetParam(ZData.UnitParamTypeLong.level).val > 1)
                    DropItems(unit);

                d.map.RemoveUnitPos(unit.pos);

                d.statistics.AddInfo("Dead unit", 1);
                d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "you_died"));
                // Calls the one-argument overload, which removes a tenth of the exp between the
                // current and next level.
                UnitDelExp(unit);

                // Path, target and current action are cleared so the unit does not continue its
                // old movement or fight after respawning.
                unit.road.Clear();
                unit.targetUnitId = 0;
                unit.StopAction();

                d.moveManager.DettachBox(unit);
                ZData.UnitParam hpp = unit.GetParam(ZData.UnitParamType.health);
                hpp.val = hpp.valMax;

                ZData.User user = d.GetUser(unit.userId);
                // The user from d.users is assumed to be present here; both the statistics line
                // and the log read from it.
                d.statistics.AddUserStats(unit.userId, "dead unit; time=" + Tools.GetTimeString(d.users[unit.userId].timeGame));
                Tools.LogSafe("dead_user.txt", "user = " + user.name + "; " + causeDeath);

                // respawn point
                if (unit.respawnPoint != null)
                {
                    if (unit.respawnPoint.mapId == d.GetMapId())
                    {
                        // The map's unit occupancy is set at the respawn tile before the unit's
                        // own position is changed to match.
                        d.map.SetUnitPos(unit.respawnPoint.pos);
                        unit.pos = new Vector2w(unit.respawnPoint.pos);
                    }
                    else
                    {
                        // change map
                        Vector2w pos = new Vector2w(unit.respawnPoint.pos);
                        uint mapId = unit.respawnPoint.mapId;
                        // TransitionUser moves the user to the map holding the respawn point. The
                        // return skips the same-map visibility and view updates below.
                        d.TransitionUser(user, mapId, pos, false);
                        return;
                    }
                }
                else
                    d.SetRandomUnitPos(unit);

                // After being placed on this map, the client's view rectangle is rebuilt around
                // the new position, then the unit is shown again to everyone around it.
                WRect urect = d.GetUserRect(user);
                d.netUtil.UpdateUserMap(user, urect);

                // update time
                user.SendMsg(new MsgServerTime(user.id, Data.serverTime));

                // update unit
                d.netUtil.SendAllVisibleUnit(unit, true, false);
                d.netUtil.UpdateVisibleUnitAround(user);
                user.SendMsg(new ZData.MsgServerUnit(user.id, unit));
            }
        }

        /// <summary>
        /// Death in space. The unit's space group is made ownerless and bot-controlled and keeps
        /// the unit's box. deadTime is set 12 hours ahead. An online user is sent back to the
        /// respawn point, or to map 1 and position (-1, -1) when no point is set.
        /// </summary>
        private void DeadUnitSpace(ulong unitId, string causeDeath)
        {
            System.Console.WriteLine("Dead unit space " + unitId);
            if (!d.units.ContainsKey(unitId))
                return;

            Unit unit = d.units[unitId];
            ZData.User user = d.GetUser(unit.userId);

            // find spaceUnitId by unitId
            uint spaceUnitId = 0;
            // For an offline user the owning space group is found by scanning spaceUnitsList for
            // one with the same userId that lists this unit. If none is found, nothing else
            // happens, not even the exp loss.
            if (user == null)
            {
                for (int i = 0; i < d.spaceUnitsList.Count; i++)
                {
                    if (d.spaceUnitsList[i].userId == unit.userId)
                    {
                        int index = d.spaceUnitsList[i].units.FindIndex(f => f == unitId);
                        if (index != -1)
                        {
                            spaceUnitId = d.spaceUnitsList[i].id;
                            break;
                        }
                    }
                }

                if (spaceUnitId == 0)
                    return;
            }
            else
            {
                spaceUnitId = user.spaceUnitId;
            }

            d.SendMsg(unit.userId, new MsgServerNotification(unit.userId, "you_died"));
            Tools.LogSafe("dead_user.txt", "user id = " + unit.userId + "; space " + causeDeath);

            // Exp loss and full health are applied before the space group is looked up, so they
            // happen even if that group is gone.
            UnitDelExp(unit);
            ZData.UnitParam hpp = unit.GetParam(ZData.UnitParamType.health);
            hpp.val = hpp.valMax;

            if (!d.spaceUnits.ContainsKey(spaceUnitId))
                return;

            SpaceUnit sUnit = d.spaceUnits[spaceUnitId];
            sUnit.units.Remove(unitId);
            sUnit.userId = 0;
            sUnit.action = SpaceAction.not; // bot def action
            // The box moves from the unit to the space group, and the unit's reference is cleared
            // so only the group holds it.
            sUnit.box = unit.box;
            sUnit.deadTime = Data.serverTime + 12 * 3600; // 12 часов оживает юнит

            unit.box = null;

            uint respawnMapId = 1;
            Vector2w respawnPos = new Vector2w(-1, -1);
            if (unit.respawnPoint != null)
            {
                respawnMapId = unit.respawnPoint.mapId;
                respawnPos = unit.respawnPoint.pos;
            }

            if (user != null)
                d.TransitionUser(user, respawnMapId, respawnPos, false);
        }

        /// <summary>
        /// Death penalty in exp. Levels below 2 lose nothing. Otherwise the unit loses a tenth of
        /// the gap between this level's and the next level's threshold, using integer division.
        /// Example: thresholds 1000 and 1500 give a loss of 50.
        /// </summary>
        private void UnitDelExp(Unit unit)
        {
            ZData.UnitParamLong level = unit.GetParam(ZData.UnitParamTypeLong.level);
            if (level.val < 2)
                return;

            long oldExp = ZData.GameConst.GetLevelExp(level.val);
            long nextExp = ZData.GameConst.GetLevelExp(level.val + 1);

            UnitDelExp(unit, (nextExp - oldExp) / 10);
        }

        /// <summary>
        /// Drops loot on the unit's tile. Species drops always apply. Organic bots get random extra
        /// rolls, silicon species drop random meteorite ores, and any species type above 0 has a
        /// rare roll for item 224. The cell is broadcast once if anything dropped. species.type
        /// indexes five-entry arrays, so it must be in 0–4.
        /// </summary>
        private void DropItems(Unit unit)
        {
            bool isDrop = false;
            for (int i = 0; i < unit.species.drops.Count; i++)
            {
                // Domestication doubles the species drop count and an ungrown unit halves it with
                // integer division. Example: count 3 ungrown gives 1, and count 1 ungrown gives 0,
                // which is skipped.
                int count = unit.species.drops[i].count;
                if (unit.isDomestication)
                    count *= 2;
                if (!unit.isGrown)
                    count /= 2;

                if (count > 0)
                {
                    d.map.AddGroundItem(unit.pos, new Item(unit.species.drops[i].itemId, count, Data.serverTime + ZData.GameData.itemInfo[unit.species.drops[i].itemId].Life()) { extData = unit.speciesId });
                    isDrop = true;
                }
            }

            // find spawn
            if (unit.userId == 0 && !unit.species.isSilicon)
            {
                int type = unit.species.type;

                // The habitat factor is 1 below 0.4 and 2 otherwise, doubled for domesticated
                // bots. It scales the random counts below.
                int hb = (unit.species.habitat < 0.4f ? 1 : 2);
                if (unit.isDomestication)
                    hb *= 2;

                int[] dec1 = new int[5] { 2, 10, 50, 250, 1250 };
                // Each roll compares d.Range(0, 100) with a threshold. The count upper bound grows
                // with species type through dec1.
                if (d.Range(0, 100) < 10)
                {
                    int count = d.Range(1, dec1[type]) * hb;
                    d.map.AddGroundItem(unit.pos, new Item(238, count, Data.serverTime + ZData.GameData.itemInfo[238].Life()) { extData = unit.speciesId });
                    isDrop = true;
                }

                if (d.Range(0, 100) < 5)
                {
                    int count = d.Range(1, dec1[type]) * hb;
                    d.map.AddGroundItem(unit.pos, new Item(239, count, Data.serverTime + ZData.GameData.itemInfo[239].Life()) { extData = unit.speciesId });
                    isDrop = true;
                }

                // 269-277 The essence of the species
                int[] dec5 = new int[5] { 2, 10, 50, 250, 1250 };
                int[] essences = new int[9] { 269, 270, 271, 272, 273, 274, 275, 276, 277 };
                for (int i = 0; i < essences.Length; i++)
                {
                    if (d.Range(0, 100) < 10)
                    {
                        int count = d.Range(1, dec5[type] / 2) * hb;
                        d.map.AddGroundItem(unit.pos, new Item(essences[i], count, Data.serverTime + ZData.GameData.itemInfo[essences[i]].Life()) { extData = unit.speciesId });
                        isDrop = true;
                    }
                }

                // 191 Цитоплазма
                int[] decCit = new int[5] { 2, 5, 10, 20, 100 };
                // The count can be zero, in which case nothing drops. Domestication doubles any
                // positive count.
                int cit = d.Range(0, decCit[type]);
                if (unit.isDomestication)
                    cit *= 2;
                if (cit > 0)
                {
                    d.map.AddGroundItem(unit.pos, new Item(191, cit, Data.serverTime + ZData.GameData.itemInfo[191].Life()) { extData = unit.speciesId });
                    isDrop = true;
                }
            }
            else if (unit.species.isSilicon)
            {
                int type = unit.species.type;

                int[] decOres = new int[5] { 2, 4, 8, 16, 32 };
                // Silicon species roll how many ore stacks to drop, with a type-dependent upper
                // bound. Each stack picks its ore through GetRandomOre and gets a count from
                // d.Range(50, 101).
                int cntOres = d.Range(1, decOres[type] + 1);

                for (int i = 0; i < cntOres; i++)
                {
                    int res = GetRandomOre(d.rnd.NextDouble());
                    int cnt = d.Range(50, 101);
                    // Ore items get no extData, unlike the organic drops, which record the species
                    // id.
                    ZData.Item item = new ZData.Item(res, cnt, Data.serverTime + ZData.GameData.itemInfo[res].Life());
                    d.map.AddGroundItem(unit.pos, item);
                    isDrop = true;
                }
            }

            // spawn 224
            int[] traveler = new int[5] { 0, 1, 2, 4, 8 };
            int tr = traveler[unit.species.type];
            // This roll uses a 0–10000 range with threshold 10, much rarer than the others. The
            // drop count comes from the traveler table, not from a roll.
            if (tr > 0 && d.Range(0, 10000) < 10)
            {
                d.map.AddGroundItem(unit.pos, new Item(224, tr, Data.serverTime + ZData.GameData.itemInfo[224].Life()));
                isDrop = true;
            }

            // update dropitems
            if (isDrop)
                d.netUtil.SendAllUpdateCell(unit.pos, d.map.Cells[unit.pos.x, unit.pos.y]);
        }

        /// <summary>
        /// Skill purchase is decided by unit.AddSkill. On success the parameter, its skill level
        /// and the distribution points are resent.
        /// </summary>
        public void BuySkill(uint userId, UnitParamType paramType)
        {
            ZData.Unit unit = d.GetUnit(userId);
            if (unit == null)
                return;

            if (unit.AddSkill(paramType))
            {
                d.SendMsg(userId, new MsgServerUnitParam(userId, unit.id, unit.GetParam(paramType)));
                d.SendMsg(userId, new MsgServerUnitSkillLevel(userId, unit.id, unit.GetSkill(paramType)));
                d.SendMsg(userId, new MsgServerUnitParamLong(userId, unit.id, unit.GetParam(ZData.UnitParamTypeLong.distributionPoints)));
            }
        }

        /// <summary>
        /// Returns 1 when equipment supplies oxygen and 0 otherwise. An oxygen generator in the
        /// attached transport takes priority over an oxygen spacesuit. On each call, a roll below
        /// 50 of d.Range(0, 100) wears the source: 0.02 for the generator, 0.03 for the suit.
        /// Example: durability 1.0 lasts 50 wear rolls for a generator and 34 for a suit.
        /// </summary>
        public float GetOxygen(ZData.Unit unit)
        {
            // 1. Oxygen generator (equipped in box slot)
            if (unit.box != null && unit.box.transport != null)
            {
                ZData.Item oxy = ZData.Util.GetItemEquipment(unit.box.type, unit.box.transport, "oxygen_generator");
                if (oxy != null)
                {
                    if (d.Range(0, 100) < 50)
                    {
                        oxy.durability -= 0.02f;
                        if (oxy.durability <= 0)
                        {
                            ZData.BlockInfoItem blk = ZData.GameData.blockInfo[unit.box.type];
                            // The slot is found through the block definition's equipment list.
                            // This assumes transport.Equipment uses the same order as that list.
                            int index = blk.transport.equipment.FindIndex(x => x.type == "oxygen_generator");

                            unit.box.transport.Equipment[index].Remove(oxy);
                        }
                        // The transport equipment is resent after every wear roll, whether or not
                        // the generator broke.
                        d.SendMsg(unit.userId, new ZData.MsgServerTransportEquipment(unit.userId, unit.id, unit.box.transport));
                    }

                    return 1f;
                }
            }

            // 2. spacesuit
            ZData.Item spc = unit.Inventory.GetEquipItemClothes();
            // Without clothes equipped, and with no generator, there is no oxygen.
            if (spc == null)
                return 0f;

            if (ZData.GameData.itemInfo[spc.type].isOxygen)
            {
                if (d.Range(0, 100) < 50)
                {
                    spc.durability -= 0.03f;

                    if (spc.durability <= 0)
                        unit.Inventory.Remove(spc);

                    if (unit.userId != 0)
                        d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));

                    // UpdateClothes runs after wear, so the equipped state stays correct when a
                    // worn-out suit has been removed.
                    d.inventoryManager.UpdateClothes(unit);
                }

                return 1f;
            }

            return 0f;
        }

        /// <summary>
        /// Oxygen tick. Planets where both the map and the game report oxygen are skipped entirely.
        /// Elsewhere each organic, non-robot unit breathes cell oxygen, which is always 0 in space,
        /// and falls back to equipment when that is below 0.2. A unit still below 0.2 loses a fifth
        /// of its maximum health per tick.
        /// </summary>
        public void UpdateUnitOxygen()
        {
            if (!d.IsSpace)
            {
                if (d.IsOxygenMap() && d.map.IsOxygen())
                    return;
            }

            List<ulong> deadUnits = new List<ulong>();
            foreach (var kvUnit in d.units)
            {
                if (kvUnit.Value.species.isSilicon)
                    continue;

                if (kvUnit.Value.robot != null)
                    continue;

                float cellOxygen = 0;
                if (!d.IsSpace)
                    cellOxygen = d.map.GetOxygen(kvUnit.Value.pos);

                if (cellOxygen < 0.2f)
                    cellOxygen = GetOxygen(kvUnit.Value);

                // ugrade/downgrade oxygen param
                ZData.UnitParam oxygen = kvUnit.Value.GetParam(ZData.UnitParamType.oxygen);
                // The parameter is changed and sent only when it moves by more than 0.05, which
                // keeps small changes in cell oxygen from causing a message every tick.
                if (Math.Abs(oxygen.val - cellOxygen) > 0.05f)
                {
                    oxygen.val = cellOxygen;
                    if (oxygen.val < 0)
                        oxygen.val = 0;

                    if (kvUnit.Value.userId != 0)
                        d.SendMsg(kvUnit.Value.userId, new MsgServerUnitParam(kvUnit.Value.userId, kvUnit.Key, oxygen));
                }

                if (cellOxygen < 0.2f)
                {
                    ZData.UnitParam hp = kvUnit.Value.GetParam(ZData.UnitParamType.health);

                    // valMax/5 damage means a unit at full health dies on the fifth tick without
                    // oxygen.
                    float speedDamage = hp.valMax / 5;

                    hp.val -= speedDamage;
                    if (hp.val <= 0)
                    {
                        deadUnits.Add(kvUnit.Key);
                    }

                    if (hp.val < 0)
                        hp.val = 0;

                    if (kvUnit.Value.userId != 0)
                    {
                        d.SendMsg(kvUnit.Value.userId, new MsgServerUnitParam(kvUnit.Value.userId, kvUnit.Key, hp));
                    }

                    d.netUtil.SendAllUnitDamage(kvUnit.Key, kvUnit.Value.pos, speedDamage);
                }
            }

            // Each unit is queued at most once in this loop, so no ContainsKey guard is used
            // before dispatching the deaths.
            for (int i = 0; i < deadUnits.Count; i++)
            {
                if (d.units[deadUnits[i]].userId == 0)
                    DeadBot(deadUnits[i]);
                else
                    DeadUnit(deadUnits[i], "oxygen");
            }
        }

        /// <summary>
        /// Buys an ability with the genetic parameter as currency. It is refused when the unit has
        /// too little genetic, lacks the parent ability, or already owns it. An ability whose id is
        /// "cargo" plus a number from 1 to 30 sets the inventory size to 20 plus that number; for
        /// example "cargo3" gives 23.
        /// </summary>
        public void GetAbility(uint userId, int abilityId)
        {
            ZData.Unit unit = d.GetUnit(userId);
            if (unit == null)
                return;

            ZData.UnitParam cost = unit.GetParam(ZData.UnitParamType.genetic);
            ZData.AbilityInfoItem item = ZData.GameData.abilityInfo[abilityId];
            if (cost.val < item.cost)
                return;

            if (!string.IsNullOrEmpty(item.parent))
            {
                // The parent is named by its string id and resolved to a numeric uid, because
                // abilityDic is keyed by uid.
                int pid = ZData.GameData.abilityInfo[item.parent].uid;
                if (!unit.abilityDic.ContainsKey(pid))
                    return;
            }

            if (unit.abilityDic.ContainsKey(abilityId))
                return;

            cost.val -= item.cost;

            d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, cost));

            // The list and the dictionary both record the ability and are updated together; the
            // dictionary is the one used for lookups.
            unit.ability.Add(abilityId);
            unit.abilityDic.Add(abilityId, true);
            for (int i = 1; i < 31; i++)
            {
                string s = "cargo" + i;
                if (item.id == s)
                {
                    unit.Inventory.size = (20 + i);
                }
            }

            d.SendMsg(userId, new MsgServerUnit(userId, unit));
        }

        /// <summary>
        /// Runs the full planet or space death path with the cause reset_position, including exp
        /// loss and any loot drop.
        /// </summary>
        public void ActivateDeadUnit(ZData.User user)
        {
            DeadUnit(user.unitId, "reset_position");
        }

        /// <summary>
        /// Starts personal research, overwriting user.researchTech. The tech must exist, be
        /// non-clan and not already known. Its parent must be known, and for leveled techs
        /// IsDoneLevelTech must pass. Duration is the converted cost × 60 seconds, scaled by the
        /// multipliers below.
        /// </summary>
        public void ResearchTech(uint userId, string tech, bool isBrain)
        {
            User user = d.GetUser(userId);
            if (user == null)
                return;

            if (user.IsTech(tech)) // check on exist
                return;

            if (!ZData.GameData.techInfo.dicItemsStr.ContainsKey(tech))
                return;

            ZData.TechInfoItem t = ZData.GameData.techInfo[tech];

            if (t.isClan) // clan tech only
                return;

            if (!string.IsNullOrEmpty(t.parent))
            {
                if (!user.IsTech(t.parent))
                    return;
            }

            if (t.level > 0)
            {
                if (!IsDoneLevelTech(user, t.level))
                    return;
            }

            Unit unit = d.GetUnit(userId);
            if (unit == null)
                return;

            // The random boost chance applies only when no research is currently in progress. On
            // success it multiplies the duration by 0.9.
            float percSpeedTech = 1f;
            if (string.IsNullOrEmpty(user.researchTech))
            {
                int boost = unit.GetBoostTech();
                if (boost > 0)
                {
                    if (d.Range(0, 100) < boost)
                    {
                        percSpeedTech = 0.9f; // 10% boost
                    }
                }
            }

            if (isBrain)
            {
                // When isBrain is set, the research costs converted cost / 60 of item 239, at
                // least 1, and halves the duration. Without enough of that item the request is
                // dropped.
                int countBrains = ConvertTechCost(t.cost) / 60;
                if (countBrains < 1)
                    countBrains = 1;

                if (unit.Inventory.GetItemCount(239) >= countBrains)
                {
                    unit.Inventory.DeleteItem(239, countBrains);
                    percSpeedTech *= 0.5f; // hack speed
                    d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
                }
                else
                    return;
            }

            // The mission check runs before researchTech is set.
            d.CheckMission(user, MissionType.setTech);

            user.researchTech = tech;
            // Example: cost 120 with techSpeed 2 converts to 60, so 3600 s. With the boost that
            // becomes 3240, with isBrain 1620, and for premium users 810.
            double time = (ConvertTechCost(t.cost) * 60) * percSpeedTech;

            if (user.isPremium)
                time /= 2;

            user.timeResearchTech = Data.serverTime + time;
            d.SendMsg(userId, new MsgServerUser(userId, new UserData(user)));
        }

        /// <summary>
        /// Divides the raw cost by gameConfig.techSpeed, truncates, and enforces a minimum of 1.
        /// Example: cost 5 at speed 10 gives 0.5, which truncates to 0 and is raised to 1.
        /// </summary>
        private int ConvertTechCost(int cost)
        {
            int convCost = (int)(cost / Data.gameConfig.techSpeed);
            if (convCost < 1)
                convCost = 1;

            return convCost;
        }

        /// <summary>
        /// Checks that the user knows at least 80% of the non-clan techs whose level is below the
        /// requested one. Example: 8 of 10 such techs gives 0.8, which passes; 7 of 10 fails.
        /// </summary>
        private bool IsDoneLevelTech(User user, int level)
        {
            int maxCount = 0;
            int userCount = 0;
            for (int i = 0; i < ZData.GameData.techInfo.items.Count; i++)
            {
                if (ZData.GameData.techInfo.items[i].isClan)
                    continue;

                ZData.TechInfoItem item = ZData.GameData.techInfo.items[i];
                if (item.level >= level)
                    continue;

                maxCount++;

                if (user.IsTech(item.id))
                    userCount++;
            }

            float perc = (float)userCount / maxCount;
            return (perc >= 0.8f);
        }

        /// <summary>
        /// Completes any personal research whose finish time has been reached. It appends the tech,
        /// clears the slot and resends the user data.
        /// </summary>
        public void UpdateUsers()
        {
            foreach (var user in d.users)
            {
                // reseach tech
                if (!string.IsNullOrEmpty(user.Value.researchTech))
                {
                    if (user.Value.timeResearchTech <= Data.serverTime)
                    {
                        user.Value.techList.Add(user.Value.researchTech);
                        user.Value.researchTech = string.Empty;

                        d.SendMsg(user.Key, new MsgServerUser(user.Key, new UserData(user.Value)));
                    }
                }
            }
        }

        /// <summary>
        /// Releases a territory. Only the first territory (index 0) costs costLandDelete to
        /// release; the others are free. The map is cleared only when the territory is on this map.
        /// The broadcast carries both the cell and its tile origin, the cell times 8; for example
        /// cell (2, 4) gives tile (16, 32).
        /// </summary>
        public void DeleteLand(uint userId, uint mapId, Vector2w pos)
        {
            ZData.User user = d.GetUser(userId);
            if (user == null)
                return;

            Unit unit = d.GetUnit(userId);
            if (unit == null)
                return;

            int index = user.userTerritories.FindIndex(f => f.mapId == mapId && f.pos == pos);
            if (index == -1)
                return;

            if (index == 0)
            {
                if (unit.GetMoney() < ZData.GameConst.costLandDelete)
                    return;

                unit.DeleteMoney(ZData.GameConst.costLandDelete);
                d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));
            }

            if (mapId == d.GetMapId())
                d.map.DeleteUserMap(pos);

            user.userTerritories.RemoveAt(index);

            Game.Global.ZGlobalUser.UpdateInfo(userId, Data.serverTime, d.GetUserLevel(unit), user.userTerritories);

            user.SendMsg(new MsgServerUser(userId, new UserData(user)));

            d.netUtil.SendAllUpdateUserTerritoryDel(pos, new Vector2w(pos.x * 8, pos.y * 8));
        }

        /// <summary>
        /// Extends one territory by a number of days. The first territory (index 0) cannot be
        /// extended here. Days must be at least 1, and the charge is costLandAddDay × days.
        /// </summary>
        public void LandAddDay(uint userId, uint mapId, Vector2w pos, int days)
        {
            ZData.User user = d.GetUser(userId);
            if (user == null)
                return;

            Unit unit = d.GetUnit(userId);
            if (unit == null)
                return;

            int index = user.userTerritories.FindIndex(f => f.mapId == mapId && f.pos == pos);
            if (index == 0)
                return;

            if (index == -1)
                return;

            if (days < 1)
                return;

            if (unit.GetMoney() < ZData.GameConst.costLandAddDay * days)
                return;

            unit.DeleteMoney(ZData.GameConst.costLandAddDay * days);

            d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));

            // The expiry is pushed out from its current value, not from now, so purchases add up.
            user.userTerritories[index].time += ZData.GameConst.day * days;

            Game.Global.ZGlobalUser.UpdateInfo(userId, Data.serverTime, d.GetUserLevel(unit), user.userTerritories);
            user.SendMsg(new MsgServerUser(userId, new UserData(user)));
        }

        /// <summary>
        /// Extends every territory except the first by 10 days. Example: 3 territories means 2 paid
        /// ones, costing costLandAddDay × 20.
        /// </summary>
        public void LandAdd10DayAll(uint userId)
        {
            ZData.User user = d.GetUser(userId);
            if (user == null)
                return;

            Unit unit = d.GetUnit(userId);
            if (unit == null)
                return;

            // At least one territory besides the first is required, or nothing is charged.
            int count = user.userTerritories.Count - 1; // without main land
            if (count < 1)
                return;

            int cost = ZData.GameConst.costLandAddDay * 10 * count;
            if (unit.GetMoney() < cost)
                return;

            unit.DeleteMoney(cost);

            d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));

            // Starting at index 1 leaves the first territory's expiry unchanged.
            for (int i = 1; i < user.userTerritories.Count; i++)
            {
                user.userTerritories[i].time += ZData.GameConst.day * 10;
            }

            Game.Global.ZGlobalUser.UpdateInfo(userId, Data.serverTime, d.GetUserLevel(unit), user.userTerritories);
            user.SendMsg(new MsgServerUser(userId, new UserData(user)));
        }

        /// <summary>
        /// Resets the user's unit and clears both inventories, territories, the known tech list and
        /// any research in progress. The global record and the client are then updated. PostInit
        /// runs after Reset and after the respawn point is cleared, and the inventories are cleared
        /// after that.
        /// </summary>
        public void ResetUser(ZData.User user)
        {
            Unit unit = d.GetUnit(user);
            unit.Reset();
            unit.respawnPoint = null;
            unit.PostInit();
            unit.Inventory.Clear();
            user.Inventory.Clear();

            user.userTerritories.Clear();
            user.techList.Clear();
            user.researchTech = string.Empty;

            Game.Global.ZGlobalUser.UpdateInfo(user.id, Data.serverTime, d.GetUserLevel(unit), user.userTerritories);

            // The unit is fetched again for the message, and the storage inventory is sent with a
            // default position.
            user.SendMsg(new MsgServerUnit(user.id, d.GetUnit(user)));
            user.SendMsg(new MsgServerUser(user.id, new UserData(user)));
            user.SendMsg(new MsgServerInventory(user.id, user.Inventory, InventoryType.storage, new Vector2w()));
        }

        /// <summary>
        /// Per-user reward pass. A positive rating reward adds that many of item 224 to storage. A
        /// file data/work/&lt;userId&gt;.txt, if present, is read as lines of "itemId count". Each
        /// pair is added to storage, then the file is deleted and the storage resent.
        /// </summary>
        public void UpdateUsersReward()
        {
            foreach (var user in d.users)
            {
                int reward = Game.Global.ZRating.GetReward(user.Key);
                if (reward > 0)
                {
                    ItemInfoItem iii = ZData.GameData.itemInfo[224];
                    user.Value.Inventory.AddItem(new ZData.Item(224, reward, iii.Life() + Data.serverTime));
                    user.Value.SendMsg(new MsgServerInventory(user.Key, user.Value.Inventory, InventoryType.storage, new Vector2w()));
                }

                string fn = "data/work/" + user.Key + ".txt";
                if (System.IO.File.Exists(fn))
                {
                    System.IO.StreamReader sr = new System.IO.StreamReader(fn);

                    string line = "";
                    while ((line = sr.ReadLine()) != null)
                    {
                        string[] parts = line.Split(' ');

                        // Lines that do not split into exactly two space-separated parts are
                        // skipped. int.Parse throws on parts that are not numbers.
                        if (parts.Length == 2)
                        {
                            int itemId = int.Parse(parts[0]);
                            int itemCount = int.Parse(parts[1]);

                            ItemInfoItem iii = ZData.GameData.itemInfo[itemId];
                            ZData.Item rewardItem = new ZData.Item(itemId, itemCount, iii.Life() + Data.serverTime);
                            user.Value.Inventory.AddItem(rewardItem);
                        }
                    }

                    sr.Close();
                    System.IO.File.Delete(fn);

                    user.Value.SendMsg(new MsgServerInventory(user.Key, user.Value.Inventory, InventoryType.storage, new Vector2w()));
                }
            }
        }

        /// <summary>
        /// Runs the automatic helpers for player units. Expired buffs are processed, then one item
        /// is used automatically when health is below half, energy is below 10, or oxygen is below
        /// 0.2, each only when the matching auto option is on.
        /// </summary>
        public void UpdateUserUnits(float dt)
        {
            for (int i = 0; i < d.unitList.Count; i++)
            {
                Unit unit = d.unitList[i];
                if (unit.userId == 0)
                    continue;

                bool isUp = false;
                // UpdateBuff is called repeatedly until it returns false. Any true result means
                // the buffs changed, and they are sent once.
                while(unit.UpdateBuff(Data.serverTime))
                {
                    isUp = true;
                }

                if (isUp)
                {
                    if (unit.userId != 0)
                    {
                        d.SendMsg(unit.userId, new ZData.MsgServerBuffs(unit.userId, unit.buffs));
                    }
                }

                if (unit.IsAutoCure())
                {
                    ZData.UnitParam hp = unit.GetParam(ZData.UnitParamType.health);

                    if (hp.val < hp.valMax / 2)
                    {
                        AutoCure(unit);
                    }
                }

                if (unit.IsAutoEnergy())
                {
                    ZData.UnitParam en = unit.GetParam(ZData.UnitParamType.energy);

                    if (en.val < 10)
                    {
                        AutoEnergy(unit);
                    }
                }

                if (unit.IsAutoOxygen())
                {
                    ZData.UnitParam ox = unit.GetParam(ZData.UnitParamType.oxygen);

                    if (ox.val < 0.2)
                    {
                        // On a breathable planet the oxygen parameter is set straight to 1 instead
                        // of equipping an item. UpdateUnitOxygen skips such planets, so this is
                        // where the value recovers.
                        if (!d.IsSpace && d.IsOxygenMap() && d.map.IsOxygen())
                        {
                            ox.val = 1;
                            d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, ox));
                        }
                        else AutoOxygen(unit);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the first item that heals: either positive health in its item info, or an item of
        /// type 279 whose mixture has a positive health buff. At most one item is used per call.
        /// </summary>
        private void AutoCure(ZData.Unit unit)
        {
            for (int j = 0; j < unit.Inventory.items.Count; j++)
            {
                ZData.Item item = unit.Inventory.items[j];
                if (ZData.GameData.itemInfo[item.type].health > 0)
                {
                    d.inventoryManager.UseItem(unit, j);
                    return;
                }

                // 279 Сложный препарат
                if (item.type == 279 && item.ext != null && item.ext.mixture != null)
                {
                    for (int b = 0; b < item.ext.mixture.Buffs.Count; b++)
                    {
                        BuffInfo bi = item.ext.mixture.Buffs[b];
                        if (bi.state == ZData.BuffType.health && bi.val > 0)
                        {
                            d.inventoryManager.UseItem(unit, j);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same search as AutoCure, but looks for positive energyUnit in item info or a positive
        /// energy buff in the mixture.
        /// </summary>
        private void AutoEnergy(ZData.Unit unit)
        {
            for (int j = 0; j < unit.Inventory.items.Count; j++)
            {
                ZData.Item item = unit.Inventory.items[j];
                if (ZData.GameData.itemInfo[item.type].energyUnit > 0)
                {
                    d.inventoryManager.UseItem(unit, j);
                    return;
                }

                // 279 Сложный препарат
                if (item.type == 279 && item.ext != null && item.ext.mixture != null)
                {
                    for (int b = 0; b < item.ext.mixture.Buffs.Count; b++)
                    {
                        BuffInfo bi = item.ext.mixture.Buffs[b];
                        if (bi.state == ZData.BuffType.energy && bi.val > 0)
                        {
                            d.inventoryManager.UseItem(unit, j);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Equips the first item whose info has isOxygen set, through the inventory manager by its
        /// index.
        /// </summary>
        private void AutoOxygen(ZData.Unit unit)
        {
            for (int j = 0; j < unit.Inventory.items.Count; j++)
            {
                ZData.Item item = unit.Inventory.items[j];
                if (ZData.GameData.itemInfo[item.type].isOxygen)
                {
                    d.inventoryManager.Equip(unit.userId, j, true);
                    return;
                }
            }
        }

        /// <summary>
        /// Starts clan research with clan points. The tech must be a clan tech the clan does not
        /// know yet, and the clan must know its parent. The requester must be a clan member whose
        /// role is neither foreigner nor user, and the clan must have at least the tech's cost in
        /// points. ClanBase.ResearchTech is passed the cost, and the clan data is then resent to
        /// the requester.
        /// </summary>
        public void ResearchTechClan(uint userId, string tech)
        {
            ZData.User user = d.GetUser(userId);
            if (user == null)
                return;

            if (user.clanId == 0)
                return;

            ZData.Clan clan = Game.Global.ClanBase.GetClan(user.clanId);
            if (clan == null)
                return;

            if (!ZData.GameData.techInfo.dicItemsStr.ContainsKey(tech))
                return;

            ZData.TechInfoItem t = ZData.GameData.techInfo[tech];

            if (!t.isClan) // personal tech only
                return;

            if (clan.IsTech(tech)) // check on exist
                return;

            if (!string.IsNullOrEmpty(t.parent))
            {
                if (!clan.IsTech(t.parent))
                    return;
            }

            ZData.ClanUser clanUser = clan.users.Find(f => f.userId == userId);
            if (clanUser == null)
                return;

            if (clanUser.role == ZData.ClanRole.foreigner || clanUser.role == ZData.ClanRole.user) // read only
                return;

            if (clan.clanPoint < t.cost)
                return;

            Game.Global.ClanBase.ResearchTech(user.clanId, tech, t.cost);
            d.SendMsg(userId, new MsgServerClan(userId, clan));
        }
    }
}
