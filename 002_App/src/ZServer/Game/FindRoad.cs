/*
 * Finds a shortest eight-direction road with A*. Cells are keyed as y*width+x, from records each
 * cell's predecessor, and cost holds its best known distance. rect limits the search on top of the
 * map bounds, and maxCount stops it after that many expanded cells.
 */
using System;
using System.Collections.Generic;
using ZData;

namespace ZServer.Game
{
    // A* path finding over the map cells (8 directions, no cutting of blocked corners).
    // The road holds the cells after start up to and including end; end itself may be occupied (a unit, a block to work on).
    public class FindRoad
    {
        public bool Find(Vector2w start, Vector2w end, WRect rect, Map map, BlockInfo blockInfo, List<Vector2w> road,
            bool isMoveLand, bool isMoveWater, bool isMoveBox, int? maxCount = null)
        {
            road.Clear();
            // An end outside the map or rect fails at once. A start equal to end succeeds with an
            // empty road.
            if (!map.IsMap(end) || !rect.Contains(end)) return false;
            int w = map.Size.x;
            int startKey = start.y * w + start.x, endKey = end.y * w + end.x;
            if (startKey == endKey) return true;

            bool IsFree(int x, int y)
            {
                Vector2w p = new Vector2w(x, y);
                if (!map.IsMap(p) || !rect.Contains(p)) return false;
                // The end key bypasses IsMove, which is how the road can lead onto an occupied
                // cell.
                return y * w + x == endKey || map.IsMove(p, blockInfo, isMoveLand, isMoveWater, isMoveBox);
            }

            Dictionary<int, int> from = new Dictionary<int, int>();
            Dictionary<int, float> cost = new Dictionary<int, float> { [startKey] = 0 };
            PriorityQueue<int, float> open = new PriorityQueue<int, float>();
            open.Enqueue(startKey, 0);
            int count = 0;
            while (open.TryDequeue(out int key, out _))
            {
                if (key == endKey)
                {
                    // Walks predecessors back from end and inserts each at the front, so the road
                    // runs from the first step to end and leaves out start.
                    for (int k = endKey; k != startKey; k = from[k])
                        road.Insert(0, new Vector2w(k % w, k / w));
                    return true;
                }
                if (maxCount != null && ++count > maxCount) return false;
                int x = key % w, y = key / w;
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if ((dx == 0 && dy == 0) || !IsFree(x + dx, y + dy)) continue;
                        bool isDiagonal = dx != 0 && dy != 0;
                        // A diagonal step needs both side cells free; moving from (2,2) to (3,3)
                        // needs (3,2) and (2,3).
                        if (isDiagonal && (!IsFree(x + dx, y) || !IsFree(x, y + dy))) continue;
                        float c = cost[key] + (isDiagonal ? 1.414f : 1f);
                        int next = (y + dy) * w + x + dx;
                        // There is no closed set, so a cell reached more cheaply is queued again,
                        // and its stale entry is expanded again later.
                        if (cost.TryGetValue(next, out float old) && old <= c) continue;
                        cost[next] = c;
                        from[next] = key;
                        int ax = Math.Abs(end.x - x - dx), ay = Math.Abs(end.y - y - dy);
                        // The octile estimate for a cell 3 and 1 away is 3 + 0.414 = 3.414, the
                        // cost of one diagonal and two straight steps.
                        open.Enqueue(next, c + Math.Max(ax, ay) + 0.414f * Math.Min(ax, ay));
                    }
                }
            }
            return false;
        }

        // Over the whole map, for far targets.
        public bool FindLong(Vector2w start, Vector2w end, Map map, List<Vector2w> road, bool isMoveLand, bool isMoveWater, bool isMoveBox)
        {
            // Searches the whole map with a limit of 20000 expanded cells; reaching the limit
            // returns false.
            return Find(start, end, new WRect(0, 0, map.Size.x, map.Size.y), map, GameData.blockInfo, road,
                isMoveLand, isMoveWater, isMoveBox, 20000);
        }
    }
}
