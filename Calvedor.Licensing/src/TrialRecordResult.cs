/*
 * Immutable outcome of one trial record attempt, which only code inside the assembly can create.
 */
using System;

namespace Calvedor.Licensing
{
    public sealed class TrialRecordResult
    {
        internal TrialRecordResult(bool advanced, int used, int storesWritten, int storeCount)
        {
            Advanced = advanced;
            Used = used;
            StoresWritten = storesWritten;
            StoreCount = storeCount;
        }

        public bool Advanced { get; }
        public int Used { get; }
        /// <summary>
        /// Computed as 5 minus Used, with a floor of zero; for example, Used 3 gives 2 and Used 7
        /// gives 0.
        /// </summary>
        public int Remaining => Math.Max(0, 5 - Used);
        public int StoresWritten { get; }
        public int StoreCount { get; }
    }
}
