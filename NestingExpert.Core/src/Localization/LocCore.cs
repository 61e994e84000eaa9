using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Calvedor.Loc
{
    /// <summary>
    /// Kaynak (resx) tabanli metin arayici: secili kulturun kaynak kumesine, o yoksa
    /// invariant kumeye bakar. Metni olmayan anahtar oldugu gibi geri doner.
    /// </summary>
    public sealed class LocCore
    {
        private readonly ResourceManager _rm;

        public LocCore(string baseName, Assembly assembly)
        {
            _rm = new ResourceManager(baseName, assembly);
        }

        /// <summary>Kullanilan kultur; UseCulture cagrilana kadar "en".</summary>
        public CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en");

        /// <summary>Kodu verilen kulture gecer ("tr", "en"); tanınmayan kod "en" olur.</summary>
        public void UseCulture(string code)
        {
            try { Culture = CultureInfo.GetCultureInfo(string.IsNullOrWhiteSpace(code) ? "en" : code.Trim()); }
            catch (CultureNotFoundException) { Culture = CultureInfo.GetCultureInfo("en"); }
        }

        /// <summary>Anahtarin secili kulturdeki metni; metin yoksa anahtarin kendisi.</summary>
        public string T(string key)
        {
            if (string.IsNullOrEmpty(key)) return key ?? "";
            try { return _rm.GetString(key, Culture) ?? key; }
            catch (MissingManifestResourceException) { return key; }
        }
    }
}
