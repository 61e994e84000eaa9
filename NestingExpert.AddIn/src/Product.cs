using System;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace NestingExpert.AddIn
{
    /// <summary>
    /// Marka kimliği — ürün adı, sürüm, adresler, renkler ve pencere başlığı.
    /// </summary>
    public static class Product
    {
        public const string Name = "Nesting Expert";

        public const string Tagline = "Nesting & Material Cost for SOLIDWORKS(R)";

        public const string WebsiteUrl = "https://www.product.example";
        public const string SupportEmail = "support@product.example";

        // Sürüm denetimi: kamuya açık sürüm duyurusu.
        public const string VersionCheckUrl = "https://www.product.example/version.json";

        // Registry (kullanıcı başına ayarlar)
        public const string RegistryPath = "Software\\NestingExpert";

        // Varsayılan API adresi; Registry'deki ApiBaseUrl değeri bunu geçersiz kılar.
        public const string DefaultApiBaseUrl = "https://license.vendor.example/api/v1";

        // Sunucu imza ana anahtarı (açık anahtar, hex).
        public const string ServerPublicKeyHex = "4c813f3967b0cd8625d33f529f4932efe27e5024a6aeb16e2c3cb7a54972e0f5";

        // İkincil anahtar — anahtar döndürme için.
        public const string ServerPublicKeyHexNext = "e62b59caba222a30ae26f04d2dd825e72e4b8e81ba77170d088b7e3e1f536432";

        // Kardeş ürün
        public const string SiblingProductName = "GLB Expert";
        public const string SiblingProductUrl = "https://sibling-product.example";

        // Amber palet
        public const string ColorAccent = "#F5A623";
        public const string ColorAccentDark = "#B07A16";
        public const string ColorAccentDeep = "#8A5E14";

        // Nötr / ikincil metin
        public const string ColorNeutral = "#232833";
        public const string ColorGrayMid = "#9AA0A6";
        public const string ColorGrayDark = "#5F6368";
        public const string ColorError = "#D93A2B";
        public const string ColorOk = "#3FA34D";

        // Nesting krokisi: sac zemini koyu grafit, parçalar amber.
        public const string ColorSheet = "#3A3E47";
        /// <summary>
        /// Parts reuse the accent colours so the sketch stays in the amber palette.
        /// </summary>
        public const string ColorPart = ColorAccent;
        public const string ColorPartAlt = ColorAccentDark;

        /// <summary>
        /// API adresi — önce test değeri, sonra Registry'deki ApiBaseUrl,
        /// yoksa varsayılan.
        /// </summary>
        public static string ApiBaseUrl
        {
            get
            {
                // A non-empty test value wins even over the Registry, so tests never depend on the
                // machine's per-user settings.
                if (!string.IsNullOrEmpty(TestApiBaseUrl)) return TestApiBaseUrl;

                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                    {
                        // A missing key gives null through the null-conditional, and a non-string
                        // value fails the cast, so both fall through to the default.
                        var hostOverride = key?.GetValue("ApiBaseUrl") as string;
                        // Whitespace-only values are ignored; accepted values are trimmed so stray
                        // spaces typed into the Registry do not reach request URLs.
                        if (!string.IsNullOrWhiteSpace(hostOverride))
                            return hostOverride.Trim();
                    }
                }
                catch
                {
                    // Registry okunamazsa varsayılana geri dön
                }
                return DefaultApiBaseUrl;
            }
        }

        /// <summary>Testler için — <see cref="ApiBaseUrl"/>'e öncelik verir.</summary>
        internal static string TestApiBaseUrl;

        public static string Version
        {
            get
            {
                // Önce dosya sürümü, yoksa AssemblyVersion'ın ilk üç bölümü.
                try
                {
                    var fv = FileVersionInfo.GetVersionInfo(
                        Assembly.GetExecutingAssembly().Location).FileVersion;
                    if (!string.IsNullOrEmpty(fv))
                        return fv;
                }
                catch
                {
                    // FileVersion okunamazsa AssemblyVersion'a düş
                }

                var asmVersion = Assembly.GetExecutingAssembly().GetName().Version;
                if (asmVersion != null)
                    return $"{asmVersion.Major}.{asmVersion.Minor}.{asmVersion.Build}";

                // Last resort so callers building titles or user agents never receive null.
                return "0.0.0";
            }
        }

        /// <summary>
        /// Pencere başlığı — ürün adı, sürüm ve isteğe bağlı bölüm adı.
        /// </summary>
        public static string WindowTitle(string section) =>
            Calvedor.Sw.Ui.UiText.WindowTitle(Name, Version, section);

        public static string Caption => WindowTitle(null);

        /// <summary>
        /// Derleme kimliği — AssemblyInformationalVersion, yoksa <see cref="Version"/>.
        /// </summary>
        public static string BuildId
        {
            get
            {
                try
                {
                    var info = Assembly.GetExecutingAssembly()
                        .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                    // An empty informational version is treated as absent and falls back to
                    // Version.
                    if (info != null && !string.IsNullOrEmpty(info.InformationalVersion))
                        return info.InformationalVersion;
                }
                catch
                {
                    // Version'a düş
                }
                return Version;
            }
        }
    }
}
