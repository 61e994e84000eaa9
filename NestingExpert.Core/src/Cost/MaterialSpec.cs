/*
 * Holds a named material's density in grams per cubic centimetre and its whole-number price per
 * kilogram.
 */
namespace NestingExpert.Core.Cost;

public sealed class MaterialSpec {
    public MaterialSpec(string name, double density, long pricePerKg) {
        Name = name;
        DensityGPerCm3 = density;
        PricePerKg = pricePerKg;
    }

    public string Name;
    public double DensityGPerCm3;
    public long PricePerKg;
}
