namespace Calvedor.Licensing
{
    /// <summary>
    /// Bir urunun lisans cekirdegine verdigi kimlik. Cekirdek sabit URLler ve
    /// anahtar/dosya isimleri tasimaz.
    ///
    /// FingerprintSalt, ServerPublicKeyHex ve ApiBaseUrl urune ozgu olmalidir.
    /// </summary>
    public interface IProductIdentity
    {
        /// <summary>Cihaz parmak izine katilan, urune ozgu tuz.</summary>
        string FingerprintSalt { get; }

        /// <summary>Bu urune ait uretim anahtarinin 64-hane hex public karsiligi.</summary>
        string ServerPublicKeyHex { get; }

        /// <summary>Etkinlestirme sunucusu adresi.</summary>
        string ApiBaseUrl { get; }

        /// <summary>Anahtar dosyasindaki urun adi.</summary>
        string KeyProductName { get; }

        /// <summary>ProgramData altinda lisans verisinin tutuldugu klasor adi.</summary>
        string DataFolderName { get; }

        /// <summary>"Bu makineyi Sifirla" destegi var mi.</summary>
        bool CanResetFingerprint { get; }

        /// <summary>Destek e-posta adresi.</summary>
        string SupportEmail { get; }

        /// <summary>Urunun adi — yerel belgedeki `product` alani ve dogrulamasi buna bakar.</summary>
        string Name { get; }

        /// <summary>MessageBox / pencere basligi icin kisa ad.</summary>
        string DisplayName { get; }
    }

    /// <summary>
    /// Sunucuda donerli anahtar cifti bulunan urunlerin kendini gostermesi icin
    /// OPSIYONEL arayuz. IProductIdentity degistirilmez.
    /// </summary>
    public interface IKeyRotationAware
    {
        /// <summary>
        /// Ikinci ed25519 public karsiligi, 64-hane hex; yoksa null.
        /// Belge once ServerPublicKeyHex ile, tutmazsa bununla denenir.
        /// </summary>
        string ServerPublicKeyHexNext { get; }
    }
}
