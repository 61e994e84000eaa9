/*
 * Supplies the shared look of Calvedor windows: title text, colours, fonts, a two-step dialog
 * styling helper and a reusable status-and-button row. DialogStyle only works when Prepare runs
 * before a form's controls are added and Apply runs after all of them, because Prepare suspends
 * layout and Apply resumes it. The colour and font fields are single static instances, so every
 * window that assigns them uses the same objects.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Calvedor.Sw.Ui
{
    /// <summary>Pencere basligi: "Urun 1.2.0 — Bolum"; bolum yoksa yalniz urun ve surum.</summary>
    public static class UiText
    {
        public static string WindowTitle(string name, string version, string section)
        {
            // The version is added only when it is not empty: ("Nest", "1.2.0", "License") gives
            // "Nest 1.2.0 — License", and ("Nest", "", "License") gives "Nest — License".
            string baslik = string.IsNullOrEmpty(version) ? name : name + " " + version;
            // An empty or null section drops the dash as well, so ("Nest", "1.2.0", null) gives
            // just "Nest 1.2.0".
            return string.IsNullOrEmpty(section) ? baslik : baslik + " — " + section;
        }
    }

    /// <summary>Calvedor pencerelerinin ortak renkleri.</summary>
    public static class UiColor
    {
        public static readonly Color Text = ColorTranslator.FromHtml("#232833");
        public static readonly Color Muted = ColorTranslator.FromHtml("#5F6368");
        public static readonly Color Error = ColorTranslator.FromHtml("#D93A2B");
        public static readonly Color Ok = ColorTranslator.FromHtml("#3FA34D");
        public static readonly Color Warn = ColorTranslator.FromHtml("#B07A16");
        /// <summary>Degisecek alanin zemini.</summary>
        public static readonly Color WarnFill = ColorTranslator.FromHtml("#FFF1D6");
        public static readonly Color Link = ColorTranslator.FromHtml("#1F5FA8");
    }

    /// <summary>Calvedor pencerelerinin ortak yazi tipleri.</summary>
    public static class UiFont
    {
        private const string Aile = "Segoe UI";
        /// <summary>
        /// Each font is created once per process and shared by every control that uses it, not
        /// copied per window.
        /// </summary>
        public static readonly Font Base = new Font(Aile, 9f);
        public static readonly Font Bold = new Font(Aile, 9f, FontStyle.Bold);
        public static readonly Font Small = new Font(Aile, 8f);
        public static readonly Font Large = new Font(Aile, 12f);
        public static readonly Font Hero = new Font(Aile, 20f, FontStyle.Bold);
    }

    /// <summary>Pencere stili: Prepare denetimler eklenmeden once yazi tipini, konumu ve
    /// olceklemeyi kurar ve yerlesimi askiya alir; Apply eklendikten sonra dugmeleri ve sayi kutularini bicimler
    /// ve yerlesimi bir kez calistirir.</summary>
    public static class DialogStyle
    {
        public static void Prepare(Form form)
        {
            // Layout stays suspended until Apply calls ResumeLayout, so a form that calls Prepare
            // without Apply is never laid out.
            form.SuspendLayout();
            form.AutoScaleMode = AutoScaleMode.Font;
            form.Font = UiFont.Base;
            form.ForeColor = UiColor.Text;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.ShowIcon = false;
        }

        public static void Apply(Form form)
        {
            Dugmeler(form);
            // The true argument runs the pending layout immediately, once, after every control and
            // the button styling are in place.
            form.ResumeLayout(true);
        }

        /// <summary>
        /// Type.GetType returns a type here only under the Mono runtime, so this is false on .NET
        /// Framework.
        /// </summary>
        private static readonly bool MonoMu = Type.GetType("Mono.Runtime") != null;

        private static void Dugmeler(Control kok)
        {
            foreach (Control c in kok.Controls)
            {
                if (c is Button b)
                {
                    b.FlatStyle = FlatStyle.System;
                    // With mnemonics off, an '&' in a translated caption is shown as written
                    // instead of becoming an access-key underline.
                    b.UseMnemonic = false;
                }
                // Mono'nun WinForms'u saga yaslanmis sayi kutusunun metnini hic cizmez.
                else if (c is NumericUpDown n && MonoMu) n.TextAlign = HorizontalAlignment.Left;
                // The recursion covers every nested container, so buttons inside panels get the
                // same styling as buttons placed directly on the form.
                Dugmeler(c);
            }
        }
    }

    /// <summary>Lisans satiri: ustte durum cumlesi, altinda eylem dugmesi (Hakkinda penceresi).</summary>
    public sealed class LicenseStatusRow : FlowLayoutPanel
    {
        private readonly Label _durum = new Label { AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 0, 0, 6) };
        private readonly Button _dugme = new Button { AutoSize = true, Height = 28 };

        public LicenseStatusRow()
        {
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoSize = true;
            Controls.Add(_durum);
            Controls.Add(_dugme);
            // The click is forwarded with the row as the sender, so subscribers never see the
            // inner button.
            _dugme.Click += (s, e) => ActionClicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Dugmeye basilinca.</summary>
        public event EventHandler ActionClicked;

        public string StatusText { get => _durum.Text; set => _durum.Text = value; }
        public Color StatusColor { get => _durum.ForeColor; set => _durum.ForeColor = value; }
        public string ButtonText { get => _dugme.Text; set => _dugme.Text = value; }
        /// <summary>Durum cumlesi bu genislikte satir kaydirir.</summary>
        public int StatusMaxWidth { get => _durum.MaximumSize.Width; set => _durum.MaximumSize = new Size(value, 0); }
    }
}
