/*
 * Parses and formats prices held as long hundredths in a given culture. TryParse is strict: it
 * rejects signs, malformed thousand grouping and more than two decimals, and it reports which rule
 * failed through a localization key. Format is its inverse.
 */
using System;
using System.Globalization;

namespace NestingExpert.Core.Cost
{
    // Fiyat girdisi: "1.234,56" → 123456 (kurus). Yuvarlama yok: ucuncu ondalik bile hata — sessiz
    // kirpma fiyati degistirir.
    public static class PriceText
    {
        public static string Format(long minor, CultureInfo culture)
        {
            // Decimal division keeps the value exact, so 123456 formats to exactly two digits with
            // no binary rounding.
            return ((decimal)minor / 100).ToString("N2", culture);
        }

        // errorKey: Price_Err_Empty | Price_Err_Negative | Price_Err_Format |
        // Price_Err_Decimals | Price_Err_TooLarge
        public const string ErrEmpty     = "Price_Err_Empty";
        public const string ErrNegative  = "Price_Err_Negative";
        public const string ErrFormat    = "Price_Err_Format";
        public const string ErrDecimals  = "Price_Err_Decimals";
        public const string ErrTooLarge  = "Price_Err_TooLarge";

        public static bool TryParse(string text, CultureInfo culture, out long minor, out string errorKey)
        {
            minor = 0;
            errorKey = null;
            string t = (text ?? "").Trim();
            if (t.Length == 0) { errorKey = ErrEmpty; return false; }

            var ninf = culture.NumberFormat;
            string dec = ninf.NumberDecimalSeparator;
            string grp = ninf.NumberGroupSeparator;

            // Grup ayirici bir bosluksa, normal ve bolunmez bosluklar da grup ayirici sayilir.
            if (grp.Length == 1 && char.IsWhiteSpace(grp[0]))
                t = t.Replace(' ', grp[0]).Replace('\u00A0', grp[0]).Replace('\u202F', grp[0]);

            // The sign is checked after trimming, so leading spaces do not hide it.
            if (t.StartsWith("-") || t.StartsWith(ninf.NegativeSign)) { errorKey = ErrNegative; return false; }

            string intPart = t, decPart = "";
            int di = t.IndexOf(dec, StringComparison.Ordinal);
            if (di >= 0)
            {
                intPart = t.Substring(0, di);
                decPart = t.Substring(di + dec.Length);
                // A second decimal separator, nothing after the separator, or any non-digit is a
                // format error, so "12," fails here.
                if (decPart.IndexOf(dec, StringComparison.Ordinal) >= 0 || decPart.Length == 0 || !Rakam(decPart))
                { errorKey = ErrFormat; return false; }
                if (decPart.Length > 2) { errorKey = ErrDecimals; return false; }
            }
            // A bare fraction such as ",5" has no integer part and is rejected.
            if (intPart.Length == 0) { errorKey = ErrFormat; return false; }

            // bindlik: 1-3 basamak + sonra tam 3'luk gruplar; gruplu olmadan duz yazilirsa serbest
            string digits;
            // Grouped input must use exact thousand groups. In tr-TR, "12.5" splits into "12" and
            // "5", and the short last group fails, so it is never read as a decimal.
            if (grp.Length > 0 && intPart.Contains(grp))
            {
                var g = intPart.Split(new[] { grp }, StringSplitOptions.None);
                if (g[0].Length < 1 || g[0].Length > 3 || !Rakam(g[0])) { errorKey = ErrFormat; return false; }
                for (int i = 1; i < g.Length; i++)
                    if (g[i].Length != 3 || !Rakam(g[i])) { errorKey = ErrFormat; return false; }
                digits = string.Concat(g);
            }
            else
            {
                if (!Rakam(intPart)) { errorKey = ErrFormat; return false; }
                digits = intPart;
            }

            // A single decimal digit is padded, so "1234,5" reads as 50 cents and gives 123450.
            long cents = decPart.Length == 0 ? 0 : long.Parse(decPart.PadRight(2, '0'), CultureInfo.InvariantCulture);
            long whole;
            // Too many digits for a long also fail TryParse and report TooLarge. The bound keeps
            // whole × 100 + cents within long.MaxValue.
            if (!long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out whole) || whole > (long.MaxValue - cents) / 100)
            { errorKey = ErrTooLarge; return false; }

            minor = whole * 100 + cents;
            return true;
        }

        /// <summary>
        /// Only ASCII 0–9 count as digits, and an empty string returns false.
        /// </summary>
        static bool Rakam(string s)
        {
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return s.Length > 0;
        }
    }
}
