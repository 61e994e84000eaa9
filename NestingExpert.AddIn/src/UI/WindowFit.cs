/*
 * Shrinks a form and its minimum size to fit a working area less a 40-pixel margin. Neither is
 * ever enlarged, and the limits never drop below 400 by 320. The one-argument overload takes the
 * working area of the screen under the mouse cursor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NestingExpert.AddIn.UI
{
    /// <summary>Pencereyi ve en kucuk boyutunu calisma alanina sigdirir.</summary>
    public static class WindowFit
    {
        public static void Resizable(Form form)
        {
            Resizable(form, Screen.FromPoint(Cursor.Position).WorkingArea);
        }

        /// <param name="workingArea">Test icin acik alan — gercek cagri Screen'den alir.</param>
        public static void Resizable(Form form, Rectangle workingArea)
        {
            if (form == null) throw new ArgumentNullException("form");
            int genislik = Math.Max(400, workingArea.Width - 40);
            int yukseklik = Math.Max(320, workingArea.Height - 40);
            form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, genislik),
                                        Math.Min(form.MinimumSize.Height, yukseklik));
            // Example: a 700×800 form on a 1920×760 area gets limits of 1880×720 and becomes
            // 700×720. The minimum is lowered first, since WinForms would raise a size below the
            // minimum back up to it.
            form.Size = new Size(Math.Min(form.Width, genislik), Math.Min(form.Height, yukseklik));
        }
    }
}
