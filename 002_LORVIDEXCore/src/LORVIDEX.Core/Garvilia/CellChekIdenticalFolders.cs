/*
 * Holds the outcome of a copy check between CellChek exams: a copy flag, a keeper number and copy
 * numbers, where a null list becomes empty and None is the shared no-copy result.
 */
using System.Collections.Generic;

namespace LORVIDEX.Core.Garvilia
{
    public sealed class CellChekIdenticalVerdict
    {
        public static readonly CellChekIdenticalVerdict None
            = new CellChekIdenticalVerdict(false, 0, new int[0]);

        internal CellChekIdenticalVerdict(bool isCopy, int keeperNumber, IReadOnlyList<int> copyNumbers)
        {
            IsCopy = isCopy;
            KeeperNumber = keeperNumber;
            CopyNumbers = copyNumbers ?? new int[0];
        }

        public bool IsCopy { get; }

        public int KeeperNumber { get; }

        public IReadOnlyList<int> CopyNumbers { get; }

        public int CopiesOfThis { get { return CopyNumbers.Count; } }
    }
}
