/*
 * Derives the machine id that licence documents are bound to, from the registry MachineGuid, the
 * Windows drive creation time and the product salt. The result is cached in two static fields
 * keyed by the salt.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Calvedor.Licensing
{
    /// <summary>Makineye ve urun tuzuna bagli parmak izi.</summary>
    public static class MachineFingerprint
    {
        private static string _onbellek;
        private static string _onbellekTuzu;

        /// <summary>MachineGuid, Windows surucusunun olusturulma zamani ve urun tuzundan
        /// SHA-256 ile turetilen 16 haneli hex parmak izi. Tuz degismedikce onbellekten doner.</summary>
        public static string Get()
        {
            string tuz = LicenseContext.Product.FingerprintSalt;
            // The cache is reused only while the salt is unchanged; a different salt recomputes
            // the id.
            if (_onbellek != null && _onbellekTuzu == tuz) return _onbellek;

            string machineGuid = "";
            try
            {
                // The 64-bit registry view lets a 32-bit process read the same value. Any failure
                // leaves the part empty.
                using (var anahtar = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                           .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    machineGuid = anahtar?.GetValue("MachineGuid") as string ?? "";
            }
            catch { }

            string win = "";
            try
            {
                // Substring(0, 3) takes the drive root, for example "C:\"; its creation time is
                // written as invariant tick digits.
                win = new DriveInfo(Environment.GetFolderPath(Environment.SpecialFolder.Windows).Substring(0, 3))
                      .RootDirectory.CreationTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            }
            catch { }

            using (var sha = SHA256.Create())
            {
                // A missing part still hashes as an empty string between the '|' separators.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(machineGuid + "|" + win + "|" + tuz));
                var sb = new StringBuilder(16);
                // Only the first 8 hash bytes are used, giving 16 uppercase hex characters.
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("X2"));
                _onbellek     = sb.ToString();
                _onbellekTuzu = tuz;
            }
            return _onbellek;
        }

        /// <summary>Bu makineyi sifirla icin onbellegi bosalt (urun-tuzu degisiminde de).</summary>
        internal static void Sifirla() { _onbellek = null; _onbellekTuzu = null; }
    }
}
