/*
 * Panel that draws a nesting layout to scale. The sheet is a dark rectangle, each placed part's
 * outer contour is a filled polygon, and a footer gives sheet size, placement count and
 * utilization. Goster stores job, layout and sheet and repaints. Temizle drops only the layout,
 * which brings back the empty message. Part outlines go through DxfWriter.Transform, so this
 * control only scales millimetres to pixels, and every resize repaints to refit the drawing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Dxf;
using NestingExpert.Core.Localization;

namespace NestingExpert.AddIn.UI
{
    /// <summary>Koslardaki parcalarin sac uzerindeki fiziksel gosterimi. Cizim cekirdegin
    /// DxfWriter.Transform'u ile yapilir: ekrandaki duzen .dxf'tekiyle ayni hesaptan gelir.</summary>
    public sealed class PreviewControl : Panel
    {
        private NestJob _job;
        private NestLayout _lay;
        private NestSheet _sheet;

        public PreviewControl()
        {
            // Double buffering avoids flicker, since each resize and data change repaints the
            // whole surface.
            DoubleBuffered = true;
            BackColor = Color.FromArgb(246, 246, 244);
        }

        public void Goster(NestJob job, NestLayout lay, NestSheet sheet)
        {
            _job = job;
            _lay = lay;
            _sheet = sheet;
            Invalidate();
        }

        public void Temizle()
        {
            _lay = null;
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (_lay == null || _sheet == null)
            {
                TextRenderer.DrawText(g, Loc.T("Lbl_NoLayout"), Font, ClientRectangle, Calvedor.Sw.Ui.UiColor.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            double w = _sheet.WidthMm, h = _sheet.HeightMm;
            // A zero or negative sheet size would give an unusable scale, so nothing beyond the
            // background is drawn.
            if (w <= 0 || h <= 0) return;
            // Each side keeps a 16 px margin. Example: a 532×332 client with a 2000×1000 mm sheet
            // gives min(500/2000, 300/1000) = 0.25 px/mm. The sheet becomes 500×250 px, with ox =
            // 16 and oy = 16 + (300 − 250)/2 = 41.
            double olcek = Math.Min((Width - 32) / w, (Height - 32) / h);
            float ox = (float)(16 + ((Width - 32) - w * olcek) / 2.0);
            float oy = (float)(16 + ((Height - 32) - h * olcek) / 2.0);
            // Mm -> ekran. Y ekranda asagi artar; Contract'taki Y yukari — ters cevrilir.
            Func<double, float> dx = xmm => (float)(ox + xmm * olcek);
            // Y = h maps to oy at the top and y = 0 to the bottom edge. That is why the sheet
            // rectangle starts at dy(h).
            Func<double, float> dy = ymm => (float)(oy + (h - ymm) * olcek);

            // Sac
            using (var brush = new SolidBrush(Color.FromArgb(58, 62, 71)))
                g.FillRectangle(brush, dx(0), dy(h), (float)(w * olcek), (float)(h * olcek));

            // Parca konturu: cekirdegin kendi donusumu
            var partlar = _job.Parts.ToDictionary(p => p.Id);
            using (var fill = new SolidBrush(Color.FromArgb(245, 166, 35)))
            using (var pen = new Pen(Calvedor.Sw.Ui.UiColor.Link, 1f))
                foreach (Placement p in _lay.Placements)
                {
                    // Placements whose part is not in the job are skipped, as are contours with
                    // fewer than three points, which cannot form a polygon.
                    if (!partlar.TryGetValue(p.PartId, out NestPart part) ||
                        part.OuterContour.Count < 3) continue;
                    var kon = DxfWriter.Transform(part.OuterContour, p)
                        .Select(v => new PointF(dx(v.X), dy(v.Y))).ToArray();
                    g.FillPolygon(fill, kon);
                    g.DrawPolygon(pen, kon);
                }

            // Utilization is multiplied by 100, so it is held as a fraction: 0.73 is passed as 73.
            // The footer sits 20 px above the bottom edge.
            TextRenderer.DrawText(g, Loc.F("Prev_Footer", w, h, _lay.Placements.Count,
                _lay.Utilization * 100.0), Font, new Point(16, Height - 20), Calvedor.Sw.Ui.UiColor.Muted);
        }
    }
}
