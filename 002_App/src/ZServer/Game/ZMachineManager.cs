/*
 * Runs machine-type map cells in time-sliced batches. StartUpdate takes a snapshot of machine,
 * mixer, collector and annihilator positions from the map. Each UpdateMachineManager call, at most
 * once per 0.1 of dt, advances every list by up to 100 entries. A new snapshot is refused while a
 * pass is still running, so StartUpdate only takes effect after UpdateMachines has walked all four
 * lists to their end. Machines, mixers and collider runs wear their blocks through WearBlock,
 * which can destroy them. UpdateColliders is a separate full scan that does not use the batches.
 */
using System.Collections.Generic;
using ZData;

namespace ZServer.Game
{
    public class ZMachineManager : BaseGameManager
	{
        public ZMachineManager(ZGameData d) : base(d) { }

        /// <summary>
        /// Batch size per list per tick. It is also reused as the upper bound of the random rolls
        /// in WearBlock and UpdateCollider.
        /// </summary>
        private const int countUpdate = 100;
        /// <summary>
        /// Countdown to the next batch. It starts at 0 and StartUpdate does not reset it, so the
        /// first call after a snapshot runs a batch at once if the countdown has already run out.
        /// </summary>
        float time = 0f;
        bool isUpdate = false;
        /// <summary>
        /// StartUpdate replaces these position lists wholesale. The index fields below are cursors
        /// into them and only mean something while isUpdate is true.
        /// </summary>
        List<Vector2w> machines = new List<Vector2w>();
        List<Vector2w> mixers = new List<Vector2w>();
        List<Vector2w> collectors = new List<Vector2w>();
        List<Vector2w> annihilators = new List<Vector2w>();

        int indexMachine = 0;
        int indexMixer = 0;
        int indexCollector = 0;
        int indexAnnihilators = 0;

        public void StartUpdate()
        {
            if (isUpdate) {
                // A snapshot that is still being processed is kept, and the log records how many
                // machines were left unvisited.
                Tools.Log("logs/game_error" + d.spaceObject.id.ToString() + ".txt", "update machines not complete: all=" + machines.Count.ToString() + "; balance=" + (machines.Count - indexMachine).ToString());
                //do nothing - not complite
            } else {
                // GetMachineList fills all four lists in one call. The cursors are reset so the
                // new pass starts at the front of each list.
                machines = d.map.GetMachineList(out mixers, out collectors, out annihilators);
                isUpdate = true;
                indexMachine = 0;
                indexMixer = 0;
                indexCollector = 0;
                indexAnnihilators = 0;
            }
        }

        public void UpdateMachineManager(float dt)
        {
            if (isUpdate) {
                time -= dt;
                if (time <= 0f) {
                    time = 0.1f; //10 tik per sec
                    UpdateMachines();
                }
            }
        }

        private void UpdateMachines()
        {
            // Each loop advances its cursor even past the end of its list, so shorter lists idle
            // while longer ones finish. Example: 250 machines and 30 mixers finish after three
            // batches (100, 100, 50), and the mixer cursor reaches 300 without harm.
            for(int i = 0; i < countUpdate; i++) {
                if(indexMachine < machines.Count) UpdateMachine(machines[indexMachine]);
                indexMachine++;
            }
            for (int i = 0; i < countUpdate; i++) {
                if (indexMixer < mixers.Count) UpdateMixer(mixers[indexMixer]);
                indexMixer++;
            }
            for (int i = 0; i < countUpdate; i++) {
                if (indexCollector < collectors.Count) UpdateCollector(collectors[indexCollector]);
                indexCollector++;
            }
            for (int i = 0; i < countUpdate; i++) {
                if (indexAnnihilators < annihilators.Count) UpdateAnnihilator(annihilators[indexAnnihilators]);
                indexAnnihilators++;
            }
            // The pass ends only when every cursor has reached the end of its list. Until then
            // StartUpdate refuses new snapshots.
            if (indexMachine >= machines.Count && indexMixer >= mixers.Count && indexCollector >= collectors.Count && !(indexAnnihilators < annihilators.Count)) {
                isUpdate = false;
            }
        }

        private void UpdateAnnihilator(Vector2w pos)
        {
            // An annihilator empties its whole container inventory on each visit.
            Inventory inventory = d.map.Cells[pos.x, pos.y].containerInventory;
            if (inventory == null) return;
            if (inventory.items.Count > 0) {
                inventory.items.Clear();
            }
        }

        private void UpdateCollector(Vector2w pos)
        {
            Inventory inventory = d.map.Cells[pos.x, pos.y].containerInventory;
            if (inventory == null) return;
            // A full container, whose item count is at or above its size, takes nothing.
            if (inventory.items.Count >= inventory.size) return;
            // Scans the 5x5 square centred on the collector (offsets -2..2) and moves at most one
            // ground item per visit. The first item the container accepts is removed from its
            // ground cell, that ground cell is broadcast, and the method returns.
            for (int i = 0; i < 5; i++) {
                for (int k = 0; k < 5; k++) {
                    Vector2w p = pos + new Vector2w(i - 2, k - 2);
                    if (d.map.IsMap(p)) {
                        MapCell cell = d.map.Cells[p.x, p.y];
                        Inventory invCell = cell.groundInventory;
                        if (invCell == null) continue;
                        for (int o = 0; o < invCell.items.Count; o++) {
                            Item item = invCell.items[o];
                            if (inventory.AddItem(item)) {
                                invCell.Remove(o);
                                d.netUtil.SendAllUpdateCell(new Vector2w(p), cell);
                                return;
                            }
                        }
                    }
                }
            }
        }

        private void UpdateMixer(Vector2w pos)
        {
            Inventory inventory = d.map.Cells[pos.x, pos.y].containerInventory;
            if (inventory == null) return;
            if (inventory.items.Count == 0) return;
            // Recipes are tried in mixerCraft order, and at most one is crafted per visit. A
            // recipe needs room for its result (IsAddItem) and its ingredients removed by
            // DeleteItemsCraft. Then a new item, with its life offset from the current server
            // time, is added and the mixer block wears by 0.05.
            for (int i = 0; i < mixerCraft.Count; i++) {
                CraftInfoItem info = GameData.craftInfo[mixerCraft[i]];
                if (inventory.IsAddItem(info.uid, info.count)) {
                    if (inventory.DeleteItemsCraft(info)) {
                        Item item = new Item(info.uid, info.count, GameData.itemInfo[info.uid].Life() + Data.serverTime);
                        inventory.AddItem(item);
                        WearBlock(pos, 0.05f);
                        return;
                    }
                }
            }
        }

        private List<string> mixerCraft = new List<string>() { "iron_coal_powder", "powder" };

        private void UpdateMachine(Vector2w pos)
        {
            Machine machine = d.map.Cells[pos.x, pos.y].machine;
            if (machine != null) {
                bool isDmg = false;
                // machine.Update sets isDmg through ref. When Update returns true, the connected
                // user gets the machine state, but only if that user still exists and is connected
                // to this position. Otherwise the link is dropped by zeroing connectUserId.
                if (machine.Update(Data.serverTime, ref isDmg)) {
                    if (machine.connectUserId != 0) {
                        if (d.IsUser(machine.connectUserId) && d.UserConnectMachine(machine.connectUserId, pos))
                            d.SendMsg(machine.connectUserId, new MsgServerMachine(machine.connectUserId, machine, pos));
                        else
                            machine.connectUserId = 0;
                    }
                }
                // Wear and pollution follow the isDmg flag, independent of Update's return value.
                if (isDmg) {
                    WearBlock(pos, GameConst.damageRateMachine);
                    d.map.AddPollution(GameConst.pollutionMachine);
                }
            }
        }

        private void WearBlock(Vector2w pos, float damage)
        {
            Block block = d.map.Cells[pos.x, pos.y].Block;
            if (block != null) {
                // Damage is applied only when d.Range(0, countUpdate) yields below 50, so not
                // every call wears the block. At zero health or below, the block is removed at its
                // map level and all clients are told; otherwise the updated block is broadcast.
                if (d.Range(0, countUpdate) < 50) {
                    block.health -= damage;
                    if (block.health <= 0) {
                        d.netUtil.SendAllDeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                        d.map.DeleteBlock(pos, GameData.blockInfo[block.type].mapLevel);
                    } else {
                        d.netUtil.SendAllUpdateBlock(pos, 1, block);
                    }
                }
            }
        }

        /// <summary>
        /// These offsets are index-matched with offsetColliderContainer. Entry i here is a corner
        /// at distance 3, and entry i of the next array is the side midpoint at distance 3.
        /// </summary>
        Vector2w[] offsetColliderBlock = new Vector2w[] { new Vector2w(-3, -3), new Vector2w(-3, 3), new Vector2w(3, 3), new Vector2w(3, -3)};
        Vector2w[] offsetColliderContainer = new Vector2w[] { new Vector2w(0, -3), new Vector2w(-3, 0), new Vector2w(0, 3), new Vector2w(3, 0) };

        public void UpdateColliders()
        {
            // Scans all blocks of type 163 on each call, without batching.
            List<Vector2w> list = d.map.GetBlockList(163);
            for (int i = 0; i < list.Count; i++) {
                UpdateCollider(list[i]);
            }
        }

        private void UpdateCollider(Vector2w pos)
        {
            Block block = d.map.Cells[pos.x, pos.y].Block;
            if (block == null) return;
            // The cell must hold at least 10000 energy, which one run consumes.
            if (d.map.Cells[pos.x, pos.y].energy < 10000f) return;
            //check size
            for (int i = 0; i < 4; i++) {
                Vector2w p = pos + offsetColliderBlock[i];
                // All four corner cells at ±3 must be on the map and hold block type 164,
                // otherwise nothing happens.
                if (!d.map.IsMap(p) || !d.map.IsBlockType(p, 164)) return;
            }
            // One random index picks both the side container to draw from and the corner that
            // receives output. For example, index 1 reads the container at (-3,0) and adds output
            // at corner (-3,3).
            int rnd = d.Range(0, 4);
            Vector2w pc = pos + offsetColliderContainer[rnd];
            if (!d.map.IsMap(pc)) return;
            if (d.map.Cells[pc.x, pc.y].containerInventory == null || d.map.Cells[pc.x, pc.y].containerInventory.items.Count == 0) return;
            Inventory inv = d.map.Cells[pc.x, pc.y].containerInventory;
            // A run needs at least 100 of item 144 in that container. It removes exactly 100 of
            // them along with 10000 energy. Each of the two outputs is then added independently,
            // only when its own roll is below 20.
            if (inv.GetItemCount(144) < 100) return;
            Vector2w posAdd = pos + offsetColliderBlock[rnd];
            inv.DeleteItem(144, 100);
            d.map.Cells[pos.x, pos.y].energy -= 10000f;
            if (d.Range(0, countUpdate) < 20) {
                d.map.AddContainerItem(posAdd, new Item(418, 1, GameData.itemInfo[418].Life() + Data.serverTime));
            }
            if (d.Range(0, countUpdate) < 20) {
                d.map.AddContainerItem(posAdd, new Item(419, 100, GameData.itemInfo[419].Life() + Data.serverTime));
            }
            // Both the centre block and the receiving corner wear, the corner at twice the rate.
            WearBlock(pos, 0.05f);
            WearBlock(posAdd, 0.1f);
            d.netUtil.SendAllUpdateCell(pos, d.map.Cells[pos.x, pos.y]);
        }
    }
}
