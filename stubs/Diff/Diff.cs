// Stand-in for the missing half of my.utils' diff (its DiffData is in src/my/utils/DiffData.cs): the
// O(ND) difference algorithm of E. W. Myers, finding the middle snake of the shortest edit script from
// both ends and recursing on each side, marking the changed entries in DiffData.modified and reading
// the marks back as Items. DiffData keeps a sentinel on each side: modified[i + 1] belongs to data[i].
namespace my.utils
{
    public class Diff
    {
        /// <summary>One change: deletedA entries of A from StartA are replaced by insertedB entries of B from StartB.</summary>
        public struct Item
        {
            public int StartA;
            public int StartB;
            public int deletedA;
            public int insertedB;
        }

        struct Snake
        {
            public int x;
            public int y;
        }

        /// <summary>The changes that turn a into b, in increasing StartA order.</summary>
        public static Item[] DiffInt(int[] a, int[] b)
        {
            DiffData dataA = new DiffData(a);
            DiffData dataB = new DiffData(b);
            int max = dataA.Length + dataB.Length + 1;
            int[] downVector = new int[2 * max + 2];
            int[] upVector = new int[2 * max + 2];
            LCS(dataA, 0, dataA.Length, dataB, 0, dataB.Length, downVector, upVector);
            return CreateDiffs(dataA, dataB);
        }

        static void Mark(DiffData d, int index)
        {
            d.modified[index + 1] = true;
        }

        static bool Modified(DiffData d, int index)
        {
            return d.modified[index + 1];
        }

        /// <summary>Marks what differs between a[lowerA..upperA) and b[lowerB..upperB).</summary>
        static void LCS(DiffData a, int lowerA, int upperA, DiffData b, int lowerB, int upperB, int[] downVector, int[] upVector)
        {
            while (lowerA < upperA && lowerB < upperB && a.data[lowerA] == b.data[lowerB])
            {
                lowerA++;
                lowerB++;
            }
            while (lowerA < upperA && lowerB < upperB && a.data[upperA - 1] == b.data[upperB - 1])
            {
                upperA--;
                upperB--;
            }

            if (lowerA == upperA)
            {
                for (int i = lowerB; i < upperB; i++)
                {
                    Mark(b, i);
                }
            }
            else if (lowerB == upperB)
            {
                for (int i = lowerA; i < upperA; i++)
                {
                    Mark(a, i);
                }
            }
            else
            {
                Snake s = SMS(a, lowerA, upperA, b, lowerB, upperB, downVector, upVector);
                LCS(a, lowerA, s.x, b, lowerB, s.y, downVector, upVector);
                LCS(a, s.x, upperA, b, s.y, upperB, downVector, upVector);
            }
        }

        /// <summary>
        /// The shortest middle snake: walks the D-paths forward from (lowerA, lowerB) and backward from
        /// (upperA, upperB) on diagonals k = x - y until they overlap, and returns the point where they meet.
        /// </summary>
        static Snake SMS(DiffData a, int lowerA, int upperA, DiffData b, int lowerB, int upperB, int[] downVector, int[] upVector)
        {
            int max = a.Length + b.Length + 1;
            int downK = lowerA - lowerB;
            int upK = upperA - upperB;
            bool oddDelta = ((upK - downK) & 1) != 0;
            int downOffset = max - downK;
            int upOffset = max - upK;
            int maxD = (upperA - lowerA + upperB - lowerB) / 2 + 1;

            downVector[downOffset + downK + 1] = lowerA;
            upVector[upOffset + upK - 1] = upperA;

            for (int d = 0; d <= maxD; d++)
            {
                for (int k = downK - d; k <= downK + d; k += 2)
                {
                    int x;
                    if (k == downK - d)
                    {
                        x = downVector[downOffset + k + 1];
                    }
                    else
                    {
                        x = downVector[downOffset + k - 1] + 1;
                        if (k < downK + d && downVector[downOffset + k + 1] >= x)
                        {
                            x = downVector[downOffset + k + 1];
                        }
                    }
                    int y = x - k;
                    while (x < upperA && y < upperB && a.data[x] == b.data[y])
                    {
                        x++;
                        y++;
                    }
                    downVector[downOffset + k] = x;

                    if (oddDelta && upK - d < k && k < upK + d && upVector[upOffset + k] <= downVector[downOffset + k])
                    {
                        return Meet(downVector[downOffset + k], k);
                    }
                }

                for (int k = upK - d; k <= upK + d; k += 2)
                {
                    int x;
                    if (k == upK + d)
                    {
                        x = upVector[upOffset + k - 1];
                    }
                    else
                    {
                        x = upVector[upOffset + k + 1] - 1;
                        if (k > upK - d && upVector[upOffset + k - 1] < x)
                        {
                            x = upVector[upOffset + k - 1];
                        }
                    }
                    int y = x - k;
                    while (x > lowerA && y > lowerB && a.data[x - 1] == b.data[y - 1])
                    {
                        x--;
                        y--;
                    }
                    upVector[upOffset + k] = x;

                    if (!oddDelta && downK - d <= k && k <= downK + d && upVector[upOffset + k] <= downVector[downOffset + k])
                    {
                        return Meet(downVector[downOffset + k], k);
                    }
                }
            }
            throw new System.Exception("Diff: the forward and backward paths did not meet");
        }

        static Snake Meet(int x, int k)
        {
            Snake s;
            s.x = x;
            s.y = x - k;
            return s;
        }

        /// <summary>Reads the marks back as runs of deleted A entries and inserted B entries.</summary>
        static Item[] CreateDiffs(DiffData a, DiffData b)
        {
            System.Collections.Generic.List<Item> items = new System.Collections.Generic.List<Item>();
            int lineA = 0;
            int lineB = 0;
            while (lineA < a.Length || lineB < b.Length)
            {
                if (lineA < a.Length && !Modified(a, lineA) && lineB < b.Length && !Modified(b, lineB))
                {
                    lineA++;
                    lineB++;
                    continue;
                }
                int startA = lineA;
                int startB = lineB;
                while (lineA < a.Length && (lineB >= b.Length || Modified(a, lineA)))
                {
                    lineA++;
                }
                while (lineB < b.Length && (lineA >= a.Length || Modified(b, lineB)))
                {
                    lineB++;
                }
                if (startA < lineA || startB < lineB)
                {
                    Item item;
                    item.StartA = startA;
                    item.StartB = startB;
                    item.deletedA = lineA - startA;
                    item.insertedB = lineB - startB;
                    items.Add(item);
                }
            }
            return items.ToArray();
        }
    }
}
