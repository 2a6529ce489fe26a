using System;
using System.Collections.Generic;
using ZData;

namespace ZServer.Game
{
    // Line of sight and shot rays over the map cells.
    public static class VisiblePoint
    {
        // True when no cell between the two (ends excluded) hides the view.
        public static bool IsVisible(Vector2w pos1, Vector2w pos2, Map map)
        {
            int dx = pos2.x - pos1.x, dy = pos2.y - pos1.y;
            // n is the larger axis distance, so each step moves one cell on that axis. With n of 0
            // or 1 there is no cell between the ends and the result is true.
            int n = Math.Max(Math.Abs(dx), Math.Abs(dy));
            for (int i = 1; i < n; i++)
            {
                // Adding 0.5 before Floor rounds to the nearest cell, with halves going up. From
                // (0,0) to (4,2), i = 1 gives (1, 0.5 + 0.5) and lands on (1,1).
                Vector2w p = new Vector2w((int)Math.Floor(pos1.x + 0.5 + (double)dx * i / n), (int)Math.Floor(pos1.y + 0.5 + (double)dy * i / n));
                if (!map.IsVisibleBlock(p)) return false;
            }
            return true;
        }

        // Steps from start towards end, one cell a step, for length cells. points: the cells hit on the way
        // (a block that can't be passed, a unit unless isIgnoreUnits) and the last cell. A block stops the ray
        // (unless isPassBlocks), a unit stops it unless it is gas.
        public static void TraceRayShot(Vector2f start, Vector2f end, int length, out List<Vector2f> points, bool isPassBlocks,
            Map map, bool isGas, bool isIgnoreUnits)
        {
            points = new List<Vector2f>();
            float dx = end.x - start.x, dy = end.y - start.y;
            float n = Math.Max(Math.Abs(dx), Math.Abs(dy));
            // Ends less than one unit apart on both axes give no direction, so points stays empty.
            if (n < 1) return;
            // Dividing by n makes the longer axis advance exactly 1 per step: dx 3 and dy 1.5
            // become 1 and 0.5.
            dx /= n;
            dy /= n;
            for (int i = 1; i <= length; i++)
            {
                Vector2f p = new Vector2f(start.x + dx * i, start.y + dy * i);
                Vector2w cell = new Vector2w((int)Math.Floor(p.x), (int)Math.Floor(p.y));
                // Leaving the map ends the ray without adding a last point.
                if (!map.IsMap(cell)) return;
                Block block = map.Cells[cell.x, cell.y].Block;
                bool isBlock = block != null && !GameData.blockInfo[block.type].levels[block.level].isMove;
                bool isUnit = !isIgnoreUnits && map.IsUnitPos(cell);
                if (isBlock || isUnit || i == length) points.Add(p);
                if ((isBlock && !isPassBlocks) || (isUnit && !isGas)) return;
            }
        }
    }
}
