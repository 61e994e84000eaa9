using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using Calvedor.Loc;

namespace NestingExpert.Core.Localization
{
    /// <summary>
    /// Arayüz metinleri yerelleştiricisi. Kaynak dosyaları
    /// NestingExpert.Core.Localization.Strings; desteklenen diller Türkçe ve
    /// İngilizce, bilinmeyen diller İngilizce'ye düşer.
    /// </summary>
    public static class Loc
    {
        /// <summary>Kullanıcının seçimi; Auto verilen dil adına, o da yoksa
        /// Windows arayüz diline uyar.</summary>
        public enum Lang
        {
            Auto,
            English,
            Turkish
        }

        private const string ResourceBaseName = "NestingExpert.Core.Localization.Strings";

        private static readonly LocCore Core =
            new LocCore(ResourceBaseName, typeof(Loc).Assembly);
        private static readonly ResourceManager Rm =
            new ResourceManager(ResourceBaseName, typeof(Loc).Assembly);

        private static Lang _selection = Lang.Auto;
        private static string _swLanguage;

        public static string Code => Core.Culture.TwoLetterISOLanguageName;

        /// <summary>Saklanan dil seçimi.</summary>
        public static Lang Selection { get { return _selection; } }

        /// <summary>Dil seçimini uygular. English/Turkish doğrudan o kültürü
        /// kullanır; Auto önce swLanguage'ı, sonra Windows arayüz dilini eşler,
        /// ikisi de tanınmazsa "en". swLanguage verilmezse son verilen SolidWorks dili kullanılır.</summary>
        public static void Set(Lang selection, string swLanguage = null)
        {
            _selection = selection;
            swLanguage = _swLanguage = swLanguage ?? _swLanguage;
            if (selection == Lang.English) { Core.UseCulture("en"); return; }
            if (selection == Lang.Turkish) { Core.UseCulture("tr"); return; }
            Core.UseCulture(MapName(swLanguage) ?? MapName(CultureInfo.CurrentUICulture.Name) ?? "en");
        }

        /// <summary>Dil adını veya kodunu bilinen kültüre ("tr"/"en") eşler;
        /// tanınmazsa null.</summary>
        public static string MapName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim().ToLowerInvariant();
            if (name.StartsWith("tr", StringComparison.Ordinal) ||
                name.StartsWith("turkish", StringComparison.Ordinal) ||
                name.StartsWith("türk", StringComparison.Ordinal)) return "tr";
            if (name.StartsWith("en", StringComparison.Ordinal) ||
                name.StartsWith("english", StringComparison.Ordinal)) return "en";
            return null;
        }

        /// <summary>Çeviriyi döndürür; anahtar kaynaklarda yoksa "!!key!!"
        /// (geliştirici işareti; boş değil).</summary>
        public static string T(string key)
        {
            string value = Core.T(key);
            return value == key && !Exists(key) ? "!!" + key + "!!" : value;
        }

        /// <summary>Biçim dizgeli T. Hatalı bir biçim dizgesinde hata atmak yerine
        /// ham metni döndürür.</summary>
        public static string F(string key, params object[] args)
        {
            try { return string.Format(Core.Culture, T(key), args); }
            catch (FormatException) { return T(key); }
        }

        private static bool Exists(string key)
        {
            try { return Rm.GetString(key, Core.Culture) != null; }
            catch { return false; }
        }

        /// <summary>Bir kültürün kaynak kümesindeki tüm anahtarlar. Invariant küme
        /// tam kümedir, yani her anahtarın İngilizce değeri var; Türkçe küme
        /// yalnızca Türkçe çevirileri listeler — aradaki fark çeviri açığıdır.</summary>
        public static IEnumerable<string> Keys => KeysFor(CultureInfo.InvariantCulture);
        public static IEnumerable<string> TurkishKeys => KeysFor(CultureInfo.GetCultureInfo("tr"));

        private static IEnumerable<string> KeysFor(CultureInfo culture)
        {
            ResourceSet set;
            try { set = Rm.GetResourceSet(culture, createIfNotExists: true, tryParents: false); }
            catch { yield break; }  // resource file missing
            if (set == null) yield break;
            foreach (System.Collections.DictionaryEntry entry in set)
                if (entry.Key is string key) yield return key;
        }
    }
}
