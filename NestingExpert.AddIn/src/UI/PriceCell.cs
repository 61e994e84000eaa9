/*
 * Grid text cell whose value is a long amount in kurus, shown and edited in the current culture's
 * money format through PriceText. GetFormattedValue turns a long into display text and defers to
 * the base cell for any other value. ParseFormattedValue reads edited text back into kurus, or
 * throws FormatException with a localized message, which the grid reports as a data error.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using NestingExpert.Core.Cost;
using NestingExpert.Core.Localization;

namespace NestingExpert.AddIn.UI
{
    /// <summary>Hucre yalniz <c>Value</c> tutar (kurus). Gorunen yaziyi
    /// <see cref="GetFormattedValue"/> uretir; duzenleme <see cref="ParseFormattedValue"/> ile
    /// ayni gosterimden geri okunur.</summary>
    public sealed class PriceCell : DataGridViewTextBoxCell
    {
        protected override object GetFormattedValue(object value, int rowIndex,
            ref DataGridViewCellStyle cellStyle, TypeConverter valueTypeConverter,
            TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
        {
            if (value is long tutar) return PriceText.Format(tutar, CultureInfo.CurrentCulture);
            return base.GetFormattedValue(value, rowIndex, ref cellStyle, valueTypeConverter,
                formattedValueTypeConverter, context);
        }

        public override object ParseFormattedValue(object formattedValue,
            DataGridViewCellStyle cellStyle,
            TypeConverter formattedValueTypeConverter,
            TypeConverter valueTypeConverter)
        {
            var kultur = CultureInfo.CurrentCulture;
            // Input that is not a string reaches TryParse as null through the as cast.
            if (PriceText.TryParse(formattedValue as string, kultur,
                    out long kurus, out string hata))
                return kurus;
            throw new FormatException(Hata(hata, kultur));
        }

        /// <summary>Bicim hatasinda ornek tutar, gecerli kulturun ayiraclariyla yazilir.</summary>
        public static string Hata(string anahtar, CultureInfo kultur)
        {
            // For the format-error key, the message is filled with the sample value 625300 kurus,
            // formatted by PriceText in the given culture. Any other key is used unformatted.
            return anahtar == PriceText.ErrFormat
                ? Loc.F(anahtar, PriceText.Format(625300, kultur)) : Loc.T(anahtar);
        }
    }
}
