/*
 * Builds a complete CuttingSettings for a cutting method. For picks a per-method tool diameter,
 * X/Y gaps and one margin applied to all four sides, and Make fills in the rest the same way for
 * every method. Describe and IsMeasured are independent lookups on the same enum.
 */
using NestingExpert.Core.Contract;
using NestingExpert.Core.Dxf;
using NestingExpert.Core.Localization;

namespace NestingExpert.Core.Settings
{
    /// <summary>
    /// Kesim yöntemine göre makul başlangıç değerleri. Sağlam varsayılanlar — her biri
    /// Ayarlar'dan elle değiştirilebilir; bunlar yalnızca yöntem değiştirildiğinde
    /// boş kalmasın diye konur.
    /// </summary>
    public static class MachinePresets
    {
        /// <summary>
        /// Any method not listed, including Router, takes the default branch, which is the only one
        /// with bridges enabled.
        /// </summary>
        public static CuttingSettings For(CuttingMethod m)
        {
            switch (m)
            {
                case CuttingMethod.Laser:     return Make(m, 0.2, 5, 5, 10, commonLine: false, bridges: false);
                case CuttingMethod.Plasma:    return Make(m, 2, 8, 8, 15, commonLine: false, bridges: false);
                case CuttingMethod.Waterjet:  return Make(m, 1, 6, 6, 15, commonLine: false, bridges: false);
                case CuttingMethod.Knife:     return Make(m, 0.5, 3, 3, 10, commonLine: false, bridges: false);
                // Freze: sabitleme köprüleri kesim sırasında parçayı yerinde tutan bağlardır.
                default:                      return Make(m, 8, 25, 20, 15, commonLine: false, bridges: true);
            }
        }

        /// <summary>
        /// The localization key is "Mach_" followed by the enum member's name.
        /// </summary>
        public static string Describe(CuttingMethod m) => Loc.T("Mach_" + m);

        /// <summary>
        /// True only for Router.
        /// </summary>
        public static bool IsMeasured(CuttingMethod m) => m == CuttingMethod.Router;

        /// <summary>
        /// Every preset gets all four right-angle rotations, no common-line cutting and two bridges
        /// per part. Bridge width is tool + 5 mm, so an 8 mm tool gives 13 mm.
        /// </summary>
        private static CuttingSettings Make(CuttingMethod m, double tool, double gx, double gy,
            double margin, bool commonLine, bool bridges) => new CuttingSettings
            {
                Method = m,
                ToolDiameterMm = tool,
                PartGapXMm = gx,
                PartGapYMm = gy,
                MarginLeftMm = margin,
                MarginRightMm = margin,
                MarginBottomMm = margin,
                MarginTopMm = margin,
                AllowCommonLine = commonLine,
                AllowedRotations = new System.Collections.Generic.List<double> { 0, 90, 180, 270 },
                Bridges = new BridgeSettings
                {
                    Enabled = bridges,
                    WidthMm = tool + 5,
                    CountPerPart = 2,
                },
            };
    }
}
