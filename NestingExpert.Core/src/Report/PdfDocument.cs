using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace NestingExpert.Core.Report
{
    /// <summary>
    /// DLL'siz PDF yazıcı. İçerik akışı vektör yol işleçleri + Helvetica Type1
    /// yazıdan oluşur: yeni bir kütüphane bağımlılığı girmiyor, basit tutarlı çıktı.
    /// PDF 1.4, WinAnsi, sayfa başına bir içerik akışı.
    /// Koordinat sistemi PDF'in doğal sistemi (sol-alt orijin, y-yukarı).
    /// </summary>
    public sealed class PdfDocument
    {
        public double WidthPt { get; }
        public double HeightPt { get; }

        // ── Türkçe karakter desteği ────────────────
        // Helvetica'nın standart kodlaması Türkçe İ Ş Ğ ı ş ğ harflerini
        // kapsamıyor. Çözüm: /Differences ile kodlama sözlüğünde
        // dotlessi/Idotaccent/gbreve/scedilla'yı WinAnsi'nin boş noktalarına
        // (127/129/141/143/144/157) eşliyoruz. Latin1'de bulunan glifler
        // (ö ü ç Ö Ü Ç) farklı bir slot gerektirmiyor — doğrudan WinAnsi'den.
        private static readonly (char c, byte slot, string name)[] TurkceGlifler =
        {
            ('ı', 127, "dotlessi"),
            ('İ', 129, "Idotaccent"),
            ('ğ', 141, "gbreve"),
            ('Ğ', 143, "Gbreve"),
            ('ş', 144, "scedilla"),
            ('Ş', 157, "Scedilla"),
        };

        private static string EncodingSozlugu()
        {
            var sb = new StringBuilder("<< /Type /Encoding /BaseEncoding /WinAnsiEncoding /Differences [");
            for (int i = 0; i < TurkceGlifler.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(TurkceGlifler[i].slot).Append(" /").Append(TurkceGlifler[i].name);
            }
            return sb.Append("] >>").ToString();
        }

        /// <summary>Karakter Türkçe glif listesindeyse slotu, değilse -1.</summary>
        private static int TurkceKod(char c)
        {
            foreach (var g in TurkceGlifler) if (g.c == c) return g.slot;
            return -1;
        }

        public static PdfDocument A4Landscape() => new PdfDocument(841.89, 595.28);
        public static PdfDocument A4Portrait() => new PdfDocument(595.28, 841.89);

        public PdfDocument(double widthPt, double heightPt)
        {
            WidthPt = widthPt;
            HeightPt = heightPt;
        }

        private readonly List<byte[]> _objects = new List<byte[]>();
        private readonly List<string> _pages = new List<string>();
        private readonly StringBuilder _cur = new StringBuilder();

        /// <summary>Sonraki çizimler yeni sayfaya gider; o ana kadar biriken
        /// içerik (boş değilse) bir sayfa olarak kapatılır.</summary>
        public void NewPage()
        {
            if (_cur.Length > 0)
            {
                _pages.Add(_cur.ToString());
                _cur.Clear();
            }
        }

        private static string N(double v)
            => v.ToString("0.###", CultureInfo.InvariantCulture);

        public void SetLineWidth(double w) => _cur.Append(N(w)).Append(" w\n");
        public void SetStroke(double r, double g, double b)
            => _cur.Append(N(r) + " " + N(g) + " " + N(b) + " RG\n");
        public void SetFill(double r, double g, double b)
            => _cur.Append(N(r) + " " + N(g) + " " + N(b) + " rg\n");

        public void Line(double x1, double y1, double x2, double y2)
            => _cur.Append(N(x1) + " " + N(y1) + " m " + N(x2) + " " + N(y2) + " l S\n");

        public void Rect(double x, double y, double w, double h, bool fill = false)
            => _cur.Append(N(x) + " " + N(y) + " " + N(w) + " " + N(h) + " re " + (fill ? "f" : "S") + "\n");

        public void Polygon(IReadOnlyList<(double X, double Y)> pts, bool fill = false)
        {
            if (pts.Count < 2) return;
            _cur.Append(N(pts[0].X) + " " + N(pts[0].Y) + " m\n");
            for (int i = 1; i < pts.Count; i++)
                _cur.Append(N(pts[i].X) + " " + N(pts[i].Y) + " l\n");
            _cur.Append(fill ? "f\n" : "s\n");
        }

        /// <summary>size: punto. bold: Helvetica-Bold (etiket vurgusu).</summary>
        public void Text(string s, double x, double y, double size = 9, bool bold = false)
        {
            string e = Escape(s ?? "");
            _cur.Append("BT /" + (bold ? "F2" : "F1") + " " + N(size) + " Tf "
                        + N(x) + " " + N(y) + " Td (" + e + ") Tj ET\n");
        }

        private static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                if (c == '(' || c == ')' || c == '\\') sb.Append('\\');
                sb.Append(c); // Latin1'e uygun karakterler yazdırılır; geri kalan ?-ya düşer.
            }
            return sb.ToString();
        }

        /// <summary>Belgeyi dosyaya yazar.</summary>
        public void Save(string path)
        {
            using (var fs = File.Create(path)) Save(fs);
        }

        // PDF akışı Latin1'e (WinAnsi özkümesi) kodlanır; ç ö ü Latin1'in üst
        // yarısında tam örtüşür. Bazı tipografik işaretler CP1252 kodlarına,
        // Türkçe glifler kendi slotlarına eşlenir; dışarısı '?'.
        private static byte[] Latin1(string s)
        {
            var bytes = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '•': bytes[i] = 0x95; break;
                    case '…': bytes[i] = 0x85; break;
                    case '–': bytes[i] = 0x96; break;
                    case '—': bytes[i] = 0x97; break;
                    case '‘': bytes[i] = 0x91; break;
                    case '’': bytes[i] = 0x92; break;
                    case '“': bytes[i] = 0x93; break;
                    case '”': bytes[i] = 0x94; break;
                    default:
                        // Türkçe noktalı/noktasız harfler ve ğ ş /Differences ile
                        // kendi glif slotlarına eşlenmiş (bkz. TurkceGlifler).
                        int turk = TurkceKod(c);
                        bytes[i] = turk >= 0 ? (byte)turk
                            : c <= 0xFF ? (byte)c : (byte)'?';
                        break;
                }
            }
            return bytes;
        }

        public void Save(Stream stream)
        {
            NewPage(); // açık sayfa içeriklerini topla
            var buf = new MemoryStream();
            var offsets = new List<long>();
            void Put(string s)
            {
                var b = Latin1(s);
                buf.Write(b, 0, b.Length);
            }
            void Obj(int num, string body)
            {
                offsets.Add(buf.Position);
                Put(num + " 0 obj\n" + body + "\nendobj\n");
            }

            Put("%PDF-1.4\n%âãÏÓ\n");
            int pageCount = Math.Max(1, _pages.Count);
            // 1 Catalog, 2 Pages, 3 Helvetica, 4 Helvetica-Bold, 5+2i Page i,
            // 6+2i Akış i.
            Obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
            var kids = new StringBuilder();
            for (int i = 0; i < pageCount; i++) kids.Append((5 + i * 2) + " 0 R ");
            Obj(2, "<< /Type /Pages /Count " + pageCount + " /Kids [" + kids.ToString().Trim() + "] >>");
            // Türkçe glifler /Differences ile eşlenmiş Encoding sözlüğü;
            // her iki font'ta paylaşılır.
            string enc = EncodingSozlugu();
            Obj(3, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding " + enc + " >>");
            Obj(4, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding " + enc + " >>");
            for (int i = 0; i < pageCount; i++)
            {
                int sayfaNesnesi = 5 + i * 2, akisNesnesi = sayfaNesnesi + 1;
                Obj(sayfaNesnesi, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(WidthPt) + " " + N(HeightPt)
                    + "] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + akisNesnesi + " 0 R >>");
                string icerik = i < _pages.Count ? _pages[i] : "";
                var bytes = Latin1(icerik);
                offsets.Add(buf.Position);
                Put(akisNesnesi + " 0 obj\n<< /Length " + bytes.Length + " >>\nstream\n");
                buf.Write(bytes, 0, bytes.Length);
                Put("\nendstream\nendobj\n");
            }
            long xref = buf.Position;
            int toplam = 4 + pageCount * 2;
            Put("xref\n0 " + (toplam + 1) + "\n0000000000 65535 f \n");
            foreach (long o in offsets) Put(o.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            Put("trailer\n<< /Size " + (toplam + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");

            buf.Position = 0;
            buf.CopyTo(stream);
        }
    }
}
