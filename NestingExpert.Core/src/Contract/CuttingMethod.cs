/*
 * Lists five cutting processes; each member's value is its declaration position, starting at zero.
 */
namespace NestingExpert.Core.Contract
{
    public enum CuttingMethod
    {
        Laser,
        Plasma,
        Waterjet,
        Router,
        Knife
    }
}
