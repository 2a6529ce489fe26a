/*
 * Runs unit-versus-unit combat on the server: starting a fight, the per-tick attack loop, damage
 * calculation, and applying damage to units, vehicles and map blocks. A fight exists only as a
 * unit's targetUnitId, and a value of zero means the unit is idle. AttackUnit sets that link, and
 * for an idle target it also sets the reverse link. UpdatePrepareBattle counts down the attack
 * cooldown each tick and drives UpdateUnitAttack. UpdateUnitAttack moves bots, consumes ammo,
 * rolls damage in CalcBulletDmg, and spreads it along a traced ray through ApplyUnitDamage or
 * DamagePos. Kills split experience among all recorded attackers, and EndBattle clears the link.
 */
using System.Collections.Generic;
using ZData;

namespace ZServer.Game.UnitMgr
{
    public class ZBattleManager: BaseGameManager
    {
        public ZBattleManager(ZGameData d): base(d)
        {
        }

        /// <summary>
        /// Entry point for a player. It resolves the player's unit and only proceeds if the target
        /// exists and is a bot (userId 0), so players cannot start fights with other players' units
        /// here.
        /// </summary>
        public void AttackUnit(uint userId, ulong targetUnitId)
        {
            Unit unit = this.d.GetUnit(userId);
            if (unit == null) return;
            if (!this.d.units.ContainsKey(targetUnitId)) return;
            if (this.d.units[targetUnitId].userId != 0u) return;
            // With no damaging weapon in hand, the unit tries to auto-equip one, and the client
            // gets a fresh inventory only when that equip succeeded.
            if (unit.GetEquipWeaponDamage() <= 0 && unit.AutoEquipWeapon()) this.d.SendMsg(userId, new MsgServerInventory(userId, unit.Inventory, InventoryType.unit, unit.pos));
            // The start-of-battle signal is sent only when the unit had no previous target, so
            // switching targets mid-fight does not resend it.
            if (unit.targetUnitId == 0uL) this.d.SendMsg(userId, new MsgServerSignal(userId, ServerSignalType.startBattle)); //СИГНАЛ
            this.AttackUnit(unit, this.d.units[targetUnitId]);
        }

        /// <summary>
        /// Links attacker to target. The target only retaliates if it is idle, so a unit already
        /// fighting someone else keeps its current target.
        /// </summary>
        public void AttackUnit(Unit unit, Unit targetUnit)
        {
            unit.targetUnitId = targetUnit.id;
            if (targetUnit.userId != 0u && targetUnit.targetUnitId == 0uL) this.d.SendMsg(targetUnit.userId, new MsgServerSignal(targetUnit.userId, ServerSignalType.startBattle)); //СИГНАЛ
            if (targetUnit.targetUnitId == 0uL) targetUnit.targetUnitId = unit.id;
            // Only bots that belong to a flock call in their group through the bot manager.
            if (targetUnit.userId == 0u && targetUnit.flockId != 0u)
            {
                this.d.botManager.SummonBattle(targetUnit, unit);
            }
        }

        /// <summary>
        /// Checks that the target still exists and is within a fixed distance of 15. It ignores the
        /// weapon's own range, and UpdateBattle uses it to decide when a fight is abandoned.
        /// </summary>
        private bool IsRangeAttack(Unit unit)
        {
            if (!this.d.units.ContainsKey(unit.targetUnitId))
                return false;
            int rangeAttack = 15;
            int dist = unit.pos.GetR(this.d.units[unit.targetUnitId].pos);
            if (dist > rangeAttack) return false;
            return true;
        }

        /// <summary>
        /// True only when the target is targeting this unit back, meaning the fight is mutual.
        /// </summary>
        private bool IsUnitAttacked(Unit unit)
        {
            if (!this.d.units.ContainsKey(unit.targetUnitId))
                return false;
            if (this.d.units[unit.targetUnitId].targetUnitId == unit.id) return true;
            return false;
        }

        /// <summary>
        /// One attack tick for a unit with a target. The order is: validate the target, handle
        /// vehicle guns, close the distance or retreat, wait for the cooldown, consume ammo, roll
        /// damage, apply it along the ray, and finally wear the weapon.
        /// </summary>
        private void UpdateUnitAttack(Unit unit, float dt)
        {
            // Any current action is stopped on every attack tick before deciding what to do.
            unit.StopAction();
            if (!this.d.units.ContainsKey(unit.targetUnitId))
            {
                this.EndBattle(unit);
                return;
            }

            if (unit.robot != null)
            {
                this.EndBattle(unit);
                return;
            }

            // Domesticated units keep their target but never attack.
            if (unit.isDomestication) return;
            if (this.IsMachineGun(unit))
            {
                this.UpdateMachineAttack(unit, dt);
                return;
            }

            Unit unitTarget = this.d.units[unit.targetUnitId];
            int rangeAttack = unit.GetRangeAttack();
            int dist = unit.pos.GetR(unitTarget.pos);
            bool isMovePossible = this.IsPossibleMove(unit, unitTarget.pos);
            // Out of weapon range, or a bot without line of sight: players simply wait, while bots
            // walk toward the target if a path exists and otherwise take one escape step.
            if (dist > rangeAttack || unit.userId == 0u && !this.IsVisibleAttack(unit.pos, unitTarget.pos))
            {
                if (unit.userId != 0u) return;
                if (isMovePossible) this.MoveTarget(unit, unitTarget.pos); else this.MoveEscape(unit, unitTarget.pos);
                return;
            }

            // A bot in range but unable to reach the target gets up to 5 random escape attempts.
            // If none finds a passable cell, it drops the fight.
            if (!isMovePossible && unit.userId == 0u)
            {
                bool isEscape = false;
                for (int i = 0; i < 5; i++)
                {
                    if (this.MoveEscape(unit, unitTarget.pos))
                    {
                        isEscape = true;
                        break;
                    }
                }

                if (!isEscape)
                {
                    this.EndBattle(unit);
                    return;
                }
            }

            // Gas weapons act over their full range, so dist is raised to rangeAttack and the ray
            // below covers every cell out to that range.
            var isGas = unit.IsGas();
            if (isGas) dist = rangeAttack;
            if (unit.timePrepareAttack > 0f) return;
            var isDurability = false;
            // An uncharged weapon ends the tick; the unit may swap to another weapon, and the
            // inventory is resent only if the swap happened.
            if (!unit.IsChargeWeapon())
            {
                if (unit.AutoEquipWeapon()) this.d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
                return;
            }
            // A melee weapon fires one hit and uses no ammo. For ranged weapons, DecChargeWeapon
            // supplies the bullet count and the inventory is marked for resending.
            var cntBullet = 1;
            var isMeleeWeapon = !unit.IsWeaponNeedShells();
            if (!isMeleeWeapon)
            {
                cntBullet = unit.DecChargeWeapon();
                isDurability = true;
            }

            unit.timePrepareAttack = unit.GetTimeAttack(isMeleeWeapon);
            var speedAttack = unit.GetSpeedAttack();
            // speedAttack is compared with a roll of Range(0, 100), so it acts as a percent chance
            // to halve the next cooldown.
            if (speedAttack > 0 && this.d.Range(0, 100) < speedAttack) // урон в 2 раза чаще
            {
                unit.timePrepareAttack = unit.timePrepareAttack / 2;
            }

            // dist is clamped to at least 1, so the falloff below never drops below 1 and damage
            // is never amplified.
            if (dist < 1) dist = 1;
            var dmg = unit.GetDamage();
            var strength = isMeleeWeapon ? unit.GetMeleeStrength() : unit.GetRangeStrength();
            dmg *= strength;
            var resultDmg = this.CalcBulletDmg(unit, cntBullet, dmg);
            if (unitTarget.targetUnitId == 0ul) unitTarget.targetUnitId = unit.id;
            var attackPos = unitTarget.pos;
            // For ranged shots, every cell returned by the ray trace takes damage. A unit standing
            // in a cell is hit; otherwise the block or terrain in that cell is hit.
            if (dist > 1)
            {
                var blockAttack = this.GetBlockAttack(unit.pos, unitTarget.pos, isGas, dist, unit.userId == 0u);
                for (int i = 0; i < blockAttack.Count; i++)
                {
                    var unitAttacked = this.d.unitManager.GetUnitPos(blockAttack[i]);
                    // Falloff grows with each cell's own distance from the shooter. For example, a
                    // cell 3 away gives (3-1)*0.4+1 = 1.8, so 90 damage becomes 50.
                    var falloff = (unit.pos.GetR(blockAttack[i]) - 1) * 0.4f + 1; // каждый блок понижает урон в 0.4
                    var cellDmg = resultDmg / falloff;
                    if (unitAttacked != null)
                    {
                        // A player's shot skips units owned by any player, including the target if
                        // it is one, so there is no player-versus-player damage.
                        if (unit.userId != 0u && unitAttacked.userId != 0u)
                            continue;
                        this.ApplyUnitDamage(unit, cellDmg, unitAttacked);
                    }
                    else
                    {
                        this.DamagePos(unit, blockAttack[i], cellDmg, unit.userId == 0u);
                    }
                }
            }
            else
            {
                // Here dist is exactly 1, so falloff is 1 and the damage is unchanged.
                var falloff = (dist - 1) * 0.4f + 1; // каждый блок понижает урон в 0.4
                resultDmg /= falloff;
                if (attackPos != unitTarget.pos)
                {
                    this.DamagePos(unit, attackPos, resultDmg, unit.userId == 0u);
                }
                else
                {
                    if (!(unit.userId != 0u && unitTarget.userId != 0u))
                        this.ApplyUnitDamage(unit, resultDmg, unitTarget);
                }
            }

            // Each attack with an equipped damaging weapon has a 50% roll to lose 1 durability,
            // and the weapon is removed from the inventory at 0.
            if (unit.GetEquipWeaponDamage() > 0f)
            {
                if (this.d.Range(0, 100) < 50)
                {
                    var itemWeapon = unit.Inventory.GetEquipItem();
                    itemWeapon.durability--;
                    if (itemWeapon.durability <= 0f) unit.Inventory.Remove(itemWeapon);
                    isDurability = true;
                }
            }

            // One inventory message covers the ammo use, durability loss and removal.
            if (isDurability) this.d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
        }

        private bool IsVisibleAttack(Vector2w pos1, Vector2w pos2)
        {
            return VisiblePoint.IsVisible(pos1, pos2, this.d.map);
        }

        /// <summary>
        /// Attack tick for a unit in a vehicle with a mounted gun and compatible ammo. Range,
        /// damage and bullets per burst come from the gun's item data rather than the unit's
        /// weapon.
        /// </summary>
        private void UpdateMachineAttack(Unit unit, float dt)
        {
            var unitTarget = this.d.units[unit.targetUnitId];
            var itemGun = Util.GetItemEquipment(unit.box.type, unit.box.transport, "car_gun");
            var itemAmmo = Util.GetItemEquipment(unit.box.type, unit.box.transport, "car_ammo");
            var rangeAttack = GameData.itemInfo[itemGun.type].rangeAttack;
            int dist = unit.pos.GetR(unitTarget.pos);
            if (dist > rangeAttack)
            {
            }
            else
            {
                // The cooldown is the gun's speedAttack divided by the unit's speedAttack
                // parameter. For example, 2 divided by 4 gives 0.5.
                if (unit.timePrepareAttack > 0f) return;
                var rateFire = unit.GetParam(UnitParamType.speedAttack).val;
                unit.timePrepareAttack = GameData.itemInfo[itemGun.type].speedAttack / rateFire;
                var speedAttack = unit.GetSpeedAttack();
                if (speedAttack > 0 && this.d.Range(0, 100) < speedAttack) // урон в 2 раза чаще
                {
                    unit.timePrepareAttack = unit.timePrepareAttack / 2;
                }

                // Base damage is the gun's damage plus the ammo's damage, reduced by the same
                // 0.4-per-cell falloff as hand weapons.
                float dmg = GameData.itemInfo[itemGun.type].damage + GameData.itemInfo[itemAmmo.type].damage;
                if (dist < 1) dist = 1;
                var falloff = (dist - 1) * 0.4f + 1; // каждый блок понижает урон в 0.4
                dmg /= falloff;
                var cntBullet = GameData.itemInfo[itemGun.type].countAttack;
                // A burst fires at most the ammo that is left. For example, countAttack 5 with 3
                // rounds left fires 3 and empties the stack.
                if (itemAmmo.count < cntBullet) cntBullet = itemAmmo.count;
                itemAmmo.count -= cntBullet;
                // An empty ammo item is removed from the equipment slot whose index matches the
                // "car_ammo" entry in the vehicle block's equipment list.
                if (itemAmmo.count <= 0)
                {
                    var boxInfo = GameData.blockInfo[unit.box.type];
                    int i = boxInfo.transport.equipment.FindIndex(x => x.type == "car_ammo");
                    unit.box.transport.Equipment[i].Remove(itemAmmo);
                }

                var resultDmg = this.CalcBulletDmg(unit, cntBullet, dmg);
                if (unitTarget.targetUnitId == 0ul) unitTarget.targetUnitId = unit.id;
                var attackPos = unitTarget.pos;
                // Unlike hand weapons, only the first cell on the ray is struck. If that cell is
                // not the target's, the position takes the damage instead of the target.
                if (dist > 1)
                {
                    var blockAttack = this.GetBlockAttack(unit.pos, unitTarget.pos, false, unit.pos.GetR(unitTarget.pos), true);
                    attackPos = blockAttack[0];
                }
                if (attackPos != unitTarget.pos)
                {
                    this.DamagePos(unit, attackPos, resultDmg, false);
                }
                else
                {
                    this.ApplyUnitDamage(unit, resultDmg, unitTarget);
                }
                // Each attack has a 50% roll to cost the gun 1 durability, and the gun is removed
                // from its "car_gun" slot at 0.
                if (this.d.Range(0, 100) < 50) // сломалось
                {
                    itemGun.durability--;
                    if (itemGun.durability <= 0f)
                    {
                        var boxInfo = GameData.blockInfo[unit.box.type];
                        int i = boxInfo.transport.equipment.FindIndex(x => x.type == "car_gun");
                        unit.box.transport.Equipment[i].Remove(itemGun);
                    }
                }

                // The transport equipment is resent after every shot, because the ammo count
                // always changes.
                this.d.SendMsg(unit.userId, new MsgServerTransportEquipment(unit.userId, unit.id, unit.box.transport));
            }
        }

        /// <summary>
        /// Rolls each bullet separately. On an accuracy hit a bullet deals 0.5x to 1.5x the base
        /// damage, and a miss deals 0. For example, base 10 gives 5 to 15 per hit.
        /// </summary>
        private float CalcBulletDmg(Unit unit, int cntBullet, float damage)
        {
            float dmg = 0f;
            var positivePers = this.d.GetClanFactorPositive(unit.userId, ClanSlotType.battle);
            var negativePers = this.d.GetClanFactorNegative(unit.userId, ClanSlotType.battle);
            for (var i = 0; i < cntBullet; i++)
            {
                float subDmg = 0f;
                if (this.d.Range(0f, 100f) < unit.GetAccuracy()) subDmg = this.d.Range(damage * 0.5f, damage * 1.5f);
                int crit = unit.GetCrit();
                if (positivePers) crit += 1;
                if (negativePers) crit -= 1;
                // Crit is a percent chance, shifted by ±1 from clan factors, that multiplies a
                // single bullet's damage by Range(5, 21).
                if (crit > 0 && this.d.Range(0, 100) < crit)
                {
                    subDmg *= this.d.Range(5, 21); // урон в 5-20 раз больше
                }

                dmg += subDmg;
            }

            // The clan battle factors also scale the whole total: positive doubles it and negative
            // halves it.
            if (positivePers) dmg *= 2f;
            if (negativePers) dmg /= 2f;
            return dmg;
        }

        /// <summary>
        /// Applies rolled damage to a unit, records the attacker's share, and on a kill updates
        /// statistics, ends the attacker's battle and splits experience among everyone who damaged
        /// the target.
        /// </summary>
        private void ApplyUnitDamage(Unit unit, float dmg, Unit unitTarget)
        {
            long exp = 0L;
            float sumDmg = 0f;
            float k = 1;
            // An idle bot that gets hit turns on its attacker and, if it is in a flock, summons
            // the flock.
            if (unitTarget.userId == 0u && unitTarget.targetUnitId == 0uL)
            {
                unitTarget.targetUnitId = unit.id;
                if (unitTarget.flockId != 0u)
                {
                    this.d.botManager.SummonBattle(unitTarget, unit);
                }
            }

            // UnitDamage returns true only on death; sumDmg holds the health actually removed, so
            // overkill does not count toward shares.
            if (dmg > 0 && this.UnitDamage(unitTarget, dmg, out sumDmg))
            {
                if (unit.userId == 0u)
                {
                    if (unitTarget.userId == 0u) this.d.statistics.AddInfo("Bot kills bots", 1);
                    else this.d.statistics.AddInfo("Bot kills units", 1);
                }
                else
                {
                    if (unitTarget.userId == 0u)
                    {
                        this.d.statistics.AddInfo("Unit kills bots", 1);
                        this.d.CheckDayMissing(unit.userId, MissionType.killBot, 0);
                    }
                    else this.d.statistics.AddInfo("Unit kills units", 1);
                    // A player kill has about a 1% chance (Range(0, 1000) < 10) to award clan
                    // points.
                    if (this.d.Range(0, 1000) < 10)
                    {
                        int[] clanPoints = new int[]
                        {
                            1,
                            5,
                            25,
                            125,
                            625
                        };
                        // Points rise by species type: types 0 to 4 give 1, 5, 25, 125 and 625.
                        int point = clanPoints[unitTarget.species.type];
                        this.d.actionManager.AddClanPoint(unit.userId, point);
                    }
                }

                this.EndBattle(unit);
                // Kill experience is max health × 10 × k, with k at 1. A target marked by
                // MoveEscape gives none. For example, a domesticated target with max health 50
                // gives 500 / 20 = 25.
                if (!unitTarget.isBlockReward)
                {
                    exp += (long) ((unitTarget.GetParam(UnitParamType.health).valMax * 10 * k));
                    if (unitTarget.isDomestication) exp /= 20L;
                }
            }

            // Damage is accumulated per attacker id in the target's damageInfo, with one entry per
            // attacker.
            if (sumDmg > 0f)
            {
                UnitDamageInfo p = unitTarget.damageInfo.Find(f => f.unitId == unit.id);
                if (p == null)
                {
                    p = new UnitDamageInfo()
                    {
                        unitId = unit.id
                    };
                    unitTarget.damageInfo.Add(p);
                }

                p.damage += sumDmg;
            }

            if (exp > 0L)
            {
                float sumAllDmg = 0f;
                for (int i = 0; i < unitTarget.damageInfo.Count; i++)
                {
                    sumAllDmg += unitTarget.damageInfo[i].damage;
                }

                for (int i = 0; i < unitTarget.damageInfo.Count; i++)
                {
                    // Experience is split by share of the recorded damage. For example, 500 exp
                    // with 30 and 10 damage gives 375 and 125. Attackers no longer in the unit
                    // table get nothing.
                    var expShare = (long) (exp * (unitTarget.damageInfo[i].damage / sumAllDmg));
                    if (expShare > 0 && this.d.units.ContainsKey(unitTarget.damageInfo[i].unitId))
                    {
                        Unit u = this.d.units[unitTarget.damageInfo[i].unitId];
                        this.d.paramManager.UnitAddExp(u, expShare);
                    }
                }
            }

            // An attack broadcast is sent on every call, even when the damage is 0.
            this.d.netUtil.SendAllUnitAttack(unit.id, unit.pos, unitTarget.id, sumDmg);
        }

        /// <summary>
        /// Damages whatever block sits at a map cell. The visual attack is always broadcast, but
        /// only bots may damage cells owned by a user.
        /// </summary>
        private void DamagePos(Unit unit, Vector2w attackPos, float dmg, bool isBot)
        {
            this.d.netUtil.SendAllUnitAttackPos(unit.id, unit.pos, attackPos, dmg);
            if (this.d.map.IsMap(attackPos) && (isBot || this.d.map.GetUser(attackPos) == 0u))
            {
                if (this.d.map.Cells[attackPos.x, attackPos.y].Block != null)
                {
                    this.d.map.Cells[attackPos.x, attackPos.y].Block.health -= dmg;
                    if (this.d.map.Cells[attackPos.x, attackPos.y].Block.health <= 0f)
                    {
                        // The delete broadcast runs before DeleteBlock because both read the
                        // block's type from the cell to get its map level.
                        this.d.netUtil.SendAllDeleteBlock(attackPos,
                            GameData.blockInfo[this.d.map.Cells[attackPos.x, attackPos.y].Block.type]
                                .mapLevel);
                        this.d.map.DeleteBlock(attackPos,
                            GameData.blockInfo[this.d.map.Cells[attackPos.x, attackPos.y].Block.type]
                                .mapLevel);
                    }
                }
            }
        }

        /// <summary>
        /// True only for a unit in a transport that has a gun, has ammo, and has an ammo type
        /// listed in the gun's shellsId.
        /// </summary>
        private bool IsMachineGun(Unit unit)
        {
            if (unit.box != null && unit.box.transport != null)
            {
                var itemGun = Util.GetItemEquipment(unit.box.type, unit.box.transport, "car_gun");
                if (itemGun == null) return false;
                var itemAmmo = Util.GetItemEquipment(unit.box.type, unit.box.transport, "car_ammo");
                if (itemAmmo == null) return false;
                int ammoIndex = GameData.itemInfo[itemGun.type].shellsId.IndexOf(itemAmmo.type);
                if (ammoIndex == -1) return false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks one random step direction derived from the target's direction and moves there if
        /// the cell is on the map and passable by land or water. It returns whether a move was
        /// issued.
        /// </summary>
        private bool MoveEscape(Unit unit, Vector2w pos)
        {
            // Marks the unit so that killing it while it retreats gives no experience; EndBattle
            // clears the mark.
            unit.isBlockReward = true;
            int dir1 = GameUtil.GetDir(unit.pos, pos); //2
            int dir2 = this.d.Range(0, 5) - 2; //-2 -1 0 1 2
            dir1 = GameUtil.GetDir(dir1, 4 + dir2);
            Vector2w targetPos = GameUtil.GetTarget(unit.pos, (byte) dir1);
            if (this.d.map.IsMap(targetPos) &&
                this.d.map.IsMove(targetPos, GameData.blockInfo, unit.IsMoveLand(), unit.IsMoveWater(), false))
            {
                this.d.moveManager.SetUnitMove(unit, new List<Vector2w>() {targetPos});
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs a path search from the unit to pos, limited to the rectangle around the unit
        /// clipped to the map, with 500 passed as the search limit. A target outside the rectangle
        /// is unreachable without searching.
        /// </summary>
        private bool IsPossibleMove(Unit unit, Vector2w pos)
        {
            if (!this.d.map.IsMap(pos)) return false;
            var rectRadius = this.d.GetRectCenterPos(unit.pos);
            rectRadius.Clip(new WRect(0, 0, this.d.map.Size.x, this.d.map.Size.y));
            if (!rectRadius.Contains(pos)) return false;
            var isLand = unit.IsMoveLand();
            var isWater = unit.IsMoveWater();
            // Players on foot (no box) search with ignoreMove set.
            var ignoreMove = unit.userId != 0u && unit.box == null;
            var road = new List<Vector2w>();
            if (this.d.findRoad.Find(unit.pos, pos, rectRadius, this.d.map, GameData.blockInfo, road, isLand, isWater,
                ignoreMove, 500)) return true;
            return false;
        }

        private List<Vector2w> GetBlockAttack(Vector2w startPos, Vector2w endPos, bool isGas, int length,
            bool isIgnoreUnits)
        {
            // если length меньше чем дистанция, то стреляем в блок на растоянии выстрела
            List<Vector2f> points;
            // The ray is cast between cell centres (+0.5), and each traced point is floored back
            // to its cell.
            VisiblePoint.TraceRayShot(new Vector2f(startPos.x + 0.5f, startPos.y + 0.5f),
                new Vector2f(endPos.x + 0.5f, endPos.y + 0.5f), length, out points, false, this.d.map, isGas,
                isIgnoreUnits);
            List<Vector2w> poss = new List<Vector2w>();
            for (int i = 0; i < points.Count; i++)
            {
                poss.Add(new Vector2w((int) points[i].x, (int) points[i].y));
            }

            return poss;
        }

        /// <summary>
        /// Applies damage to a unit's health, or to its vehicle if it has one. It returns true only
        /// when the unit died, and reports the health actually lost through resultDamage.
        /// </summary>
        private bool UnitDamage(Unit unit, float damage, out float resultDamage)
        {
            var isDead = false;
            // While in a vehicle the unit itself is untouched: the box takes damage / 25, and the
            // result is never a death.
            if (unit.box != null && unit.box.transport != null)
            {
                this.DamageTransport(unit, damage);
                resultDamage = damage / 25f;
                return false;
            }

            var itemShield = unit.Inventory.GetEquipItemClothes();
            if (itemShield != null)
            {
                // Worn clothes cut damage by their shield fraction (for example, shield 0.3 keeps
                // 70%) and lose 1 durability per hit.
                damage *= 1 - GameData.itemInfo[itemShield.type].shield;
                itemShield.durability--;
                if (itemShield.durability <= 0) unit.Inventory.Remove(itemShield);
                if (unit.userId != 0u) this.d.SendMsg(unit.userId, new MsgServerInventory(unit.userId, unit.Inventory, InventoryType.unit, unit.pos));
                this.d.inventoryManager.UpdateClothes(unit);
            }

            // Damage is then divided by the shield buff, by 5 for silicon species, and halved or
            // doubled by clan factors. In total, a positive factor both doubles outgoing and
            // halves incoming damage.
            float k = unit.GetShieldBuff();
            damage /= k;
            if (unit.species.isSilicon)
            {
                damage /= 5f;
            }

            if (this.d.GetClanFactorPositive(unit.userId, ClanSlotType.battle)) damage /= 2f;
            if (this.d.GetClanFactorNegative(unit.userId, ClanSlotType.battle)) damage *= 2f;
            var param = unit.GetParam(UnitParamType.health);
            if (damage > param.val) resultDamage = param.val;
            else resultDamage = damage;

            param.val -= damage;
            // At 0 health, survival is a percent chance to stay alive with 1 health; otherwise the
            // unit is queued as dead with cause "kill".
            if (param.val <= 0f) // die
            {
                var survival = unit.GetSurvival();
                if (survival > 0 && this.d.Range(0, 100) < survival)
                {
                    param.val = 1;
                }
                else
                {
                    this.d.unitManager.AddDead(unit.id, "kill");
                    isDead = true;
                }
            }

            // Health is clamped to 0 only after the death check, so the client never sees a
            // negative value.
            if (param.val < 0f) param.val = 0f;
            if (unit.userId != 0u)
            {
                this.d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, param));
            }
            else
            {
                this.d.netUtil.SendAllUnitInfo(unit);
            }

            return isDead;
        }

        /// <summary>
        /// The vehicle box loses damage / 25 health. At 0 the unit is detached, the box is dropped
        /// at its position, and map level 2 at that cell is deleted.
        /// </summary>
        private void DamageTransport(Unit unit, float damage)
        {
            var dmgTransport = damage / 25f;
            Block blockTransport = unit.box;
            blockTransport.health -= dmgTransport;
            if (blockTransport.health <= 0f) // die
            {
                blockTransport.health = 0f;
                // отцепить
                this.d.moveManager.DettachBox(unit);

                this.d.map.DropBox(unit.pos);
                this.d.map.DeleteBlock(unit.pos, 2);
            }

            // The cell update is always broadcast, so clients see the new box health even without
            // destruction.
            this.d.netUtil.SendAllUpdateCell(unit.pos, this.d.map.Cells[unit.pos.x, unit.pos.y]);
        }

        /// <summary>
        /// Issues a move toward pos only when the unit is not already moving, which avoids
        /// restarting the path every tick.
        /// </summary>
        private void MoveTarget(Unit unit, Vector2w pos)
        {
            if (unit.IsMove()) return;
            var rectRadius = this.d.GetRectCenterPos(unit.pos);
            rectRadius.Clip(new WRect(0, 0, this.d.map.Size.x, this.d.map.Size.y));
            this.d.moveManager.UnitMove(pos, unit, rectRadius, true, true, false);
        }

        /// <summary>
        /// Clears the target link and the retreat mark set by MoveEscape.
        /// </summary>
        public void EndBattle(Unit unit)
        {
            unit.targetUnitId = 0uL;
            unit.isBlockReward = false;
        }

        /// <summary>
        /// Decides whether a fight continues. Players stop once the target is beyond the fixed
        /// range of 15 or is gone.
        /// </summary>
        public void UpdateBattle(Unit unit)
        {
            if (unit.targetUnitId != 0uL)
            {
                if (unit.userId != 0u && !this.IsRangeAttack(unit))
                {
                    this.EndBattle(unit);
                }
                else if (unit.userId == 0u)
                {
                    // Bots stop when the fight is not mutual and the target is out of range. The
                    // next check also stops them whenever the target is out of range or the bot is
                    // domesticated.
                    if (!this.IsUnitAttacked(unit) && !this.IsRangeAttack(unit))
                    {
                        this.EndBattle(unit);
                    }

                    if (!this.IsRangeAttack(unit) || unit.isDomestication)
                    {
                        this.EndBattle(unit);
                    }
                }
            }
        }

        /// <summary>
        /// Per-tick driver for a unit in combat. It must run every tick for the cooldown to reach
        /// zero.
        /// </summary>
        public void UpdatePrepareBattle(float dt, Unit unit)
        {
            // Players' cooldown only counts down while they stand still, but bots' cooldown counts
            // down while moving too.
            if (!unit.IsMove() || unit.userId == 0u) unit.timePrepareAttack -= dt;
            if (unit.targetUnitId != 0uL)
            {
                // The attack tick goes through Tools.CallFuncUnitDt along with the map id.
                Tools.CallFuncUnitDt(this.UpdateUnitAttack, unit, dt, d.GetMapId());
            }
        }

        /// <summary>
        /// Applies direct damage with a given cause of death, bypassing shields, vehicles and
        /// survival rolls. The damage is always broadcast, and only a player owner also receives
        /// the health parameter.
        /// </summary>
        public void DamageUnit(Unit unit, float dmg, string causeDeath)
        {
            UnitParam param = unit.GetParam(UnitParamType.health);
            param.val -= dmg;
            if (param.val <= 0.0) // die
            {
                this.d.unitManager.AddDead(unit.id, causeDeath);
            }

            if (param.val < 0.0) param.val = 0f;
            if (unit.userId != 0u)
            {
                this.d.SendMsg(unit.userId, new MsgServerUnitParam(unit.userId, unit.id, param));
            }

            this.d.netUtil.SendAllUnitDamage(unit.id, unit.pos, dmg);
        }
    }
}
