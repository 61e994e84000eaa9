/*
 * Supplies the product's fixed identity values to the licensing library through IProductIdentity
 * and IKeyRotationAware: names, the current and next server public keys, API base address,
 * registry path, data folder, version, support address and fingerprint salt. Only the shared
 * Instance is created here, and Kur hands it to LicenseContext, so Kur must run before any license
 * access. The display name, API address and version are forwarded from Product rather than held
 * here.
 */
using Calvedor.Licensing;
using NestingExpert.AddIn.UI;

namespace NestingExpert.AddIn.Licensing
{
    /// <summary>Urun kimligi: sunucu anahtarlari, kayit yollari ve destek adresi.</summary>
    public sealed class NestingIdentity : IProductIdentity, IKeyRotationAware
    {
        public static readonly NestingIdentity Instance = new NestingIdentity();

        /// <summary>Tum lisans erisiminden once bir kez cagrilir.</summary>
        public static void Kur()
        {
            // Calling Kur more than once passes the same object again.
            LicenseContext.Set(Instance);
        }

        public string Name { get { return "Nesting Expert"; } }
        public string DisplayName { get { return Product.Name; } }
        public string KeyProductName { get { return "NestingExpert"; } }
        /// <summary>MachineFingerprint.Sifirla Calvedor.Licensing'e ic; buradan sifirlanamaz.</summary>
        public bool CanResetFingerprint { get { return false; } }

        // Sunucunun public anahtari (64 hex, 32 bayt); imza dogrulamasi buna baglidir.
        public string ServerPublicKeyHex
        {
            get { return "4c813f3967b0cd8625d33f529f4932efe27e5024a6aeb16e2c3cb7a54972e0f5"; }
        }

        /// <summary>
        /// Exposed through IKeyRotationAware next to the current key, and like it, 64 hex
        /// characters.
        /// </summary>
        public string ServerPublicKeyHexNext
        { get { return "e62b59caba222a30ae26f04d2dd825e72e4b8e81ba77170d088b7e3e1f536432"; } }
        public string ApiBaseUrl { get { return Product.ApiBaseUrl; } }
        /// <summary>
        /// NestingLegacyTrial writes its own literals for this registry path and this folder name,
        /// so those reads do not follow a change made here.
        /// </summary>
        public string RegistryPath { get { return "Software\\NestingExpert"; } }
        public string DataFolderName { get { return "NestingExpert"; } }
        public string Version { get { return Product.Version; } }
        public string SupportEmail { get { return "support@cutplan.example"; } }
        public string FingerprintSalt { get { return "NEXP-fp-v1"; } }
    }
}
