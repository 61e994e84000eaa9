/*
 * Plain snapshot of trial usage filled by Trial.Durum; Reason stays empty unless the trial has
 * expired.
 */
namespace NestingExpert.AddIn.Licensing
{
    public sealed class TrialState
    {
        public int OutputsUsed;
        public int OutputsLeft;
        public bool Expired;
        public string Reason = "";
    }
}
