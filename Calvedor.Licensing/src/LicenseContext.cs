/*
 * Holds the one product identity that the licensing code reads through Product. Set must run
 * before any other licensing call, because reading Product earlier throws
 * InvalidOperationException.
 */
using System;

namespace Calvedor.Licensing
{
    public static class LicenseContext
    {
        private static IProductIdentity _urun;

        /// <summary>Bir kez, en basta cagrilmali.</summary>
        public static void Set(IProductIdentity urun)
        {
            _urun = urun ?? throw new ArgumentNullException("urun");
        }

        public static IProductIdentity Product => _urun
            ?? throw new InvalidOperationException(
                "LicenseContext.Set(...) cagrilmadi. Add-in acilisinda urun kimligi atanmali; "
                + "aksi halde lisans cekirdegi hangi urunu dogrulayacagini bilmez.");

        /// <summary>Yeniden etkinlestirme / sifirlama akislari icin (testlerde de).</summary>
        internal static void Temizle() => _urun = null;

        /// <summary>
        /// Lets callers check whether Set has run, without triggering that exception.
        /// </summary>
        public static bool Atandi => _urun != null;
    }
}
