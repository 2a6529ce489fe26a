/*
 * Steps between neighbouring map cells in eight directions, and reads and writes map positions for
 * binary streams.
 */
using System;
using System.IO;

namespace ZData
{
    public static class GameUtil
    {
        // the 8 directions clockwise from up-left
        static readonly int[] dirX = { -1, 0, 1, 1, 1, 0, -1, -1 };
        /// <summary>
        /// Index i pairs dirX[i] with dirY[i]; up is +y, so index 1 is (0, 1), straight up.
        /// </summary>
        static readonly int[] dirY = { 1, 1, 1, 0, -1, -1, -1, 0 };

        public static int GetDir(Vector2w from, Vector2w to)
        {
            int dx = Math.Sign(to.x - from.x);
            int dy = Math.Sign(to.y - from.y);
            for (int i = 0; i < 8; i++)
            {
                if (dirX[i] == dx && dirY[i] == dy) return i;
            }
            // Reached only when from equals to, giving direction 0.
            return 0;
        }

        // direction turned by `turn` steps
        public static int GetDir(int dir, int turn)
        {
            // The double modulo keeps negative turns in range: dir 1 turned by -3 gives ((-2) % 8
            // + 8) % 8 = 6.
            return ((dir + turn) % 8 + 8) % 8;
        }

        public static Vector2w GetTarget(Vector2w pos, byte dir)
        {
            return new Vector2w(pos.x + dirX[dir % 8], pos.y + dirY[dir % 8]);
        }

        public static void WriteVector2w(BinaryWriter writer, Vector2w v)
        {
            writer.Write(v.x);
            writer.Write(v.y);
        }

        public static Vector2w ReadVector2w(BinaryReader reader)
        {
            // Reads x then y as Int16, in the order WriteVector2w writes them.
            return new Vector2w(reader.ReadInt16(), reader.ReadInt16());
        }
    }
}
