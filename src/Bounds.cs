/*
 * Holds an inclusive integer range and tests whether a value or another range falls inside it, or
 * whether any range in a list nests inside another.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rockman2NsfEditor
{
    public class Bounds
    {
        public int From { get; set; }
        public int To { get; set; }

        public Bounds(int f, int t)
        {
            From = f;
            To = t;
        }

        public bool Contains(Bounds b)
        {
            return (From <= b.From) && (b.To <= To);
        }

        public bool Contains(int a)
        {
            return (From <= a) && (a <= To);
        }

        /// <summary>
        /// Compares every unordered pair once; two identical ranges count as nested, and a list of
        /// zero or one range returns false.
        /// </summary>
        public static bool ExistsContain(List<Bounds> bl)
        {
            if (bl.Count < 2) return false;

            for (int i=0;i<bl.Count-1;i++)
                for (int j=i+1;j<bl.Count;j++)
                {
                    Bounds b1 = bl[i];
                    Bounds b2 = bl[j];

                    if (b1.Contains(b2) || b2.Contains(b1))
                        return true;
                }

            return false;
        }
    }
}
