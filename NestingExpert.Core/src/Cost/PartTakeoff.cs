/*
 * Holds one part's row in a takeoff. UnitCost divides this run's material share by the placed
 * count, so 1000 / 3 gives 333, and it gives 0 when nothing was placed.
 */
using System;
using NestingExpert.Core.Contract;

namespace NestingExpert.Core.Cost
{
    public sealed class PartTakeoff
    {
        public int    PartId;
        public string Name;
        public int    Ordered;          // istenen adet (quantity)
        public int    Placed;           // bu hamlede yerleşen adet
        public double UnitNetKg;
        public long   MaterialCost;     // bu hamledeki payı (kuruş)
        public double CutLengthMm;
        public int    Pierces;
        public bool   Unpriced;

        public long UnitCost => Placed <= 0
            ? 0L : (long)Math.Round((double)MaterialCost / Placed);
    }
}
