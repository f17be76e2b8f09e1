using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NetSwitch
{
    /// <summary>Disegna il menù della tray nei colori chiari o scuri del tema.</summary>
    public class TrayMenuRenderer : ToolStripProfessionalRenderer
    {
        private readonly Color text, disabled;

        public TrayMenuRenderer(bool dark) : base(new Palette(dark))
        {
            RoundedEdges = false;
            text = dark ? Color.FromArgb(0xFF, 0xFF, 0xFF) : Color.FromArgb(0x1B, 0x1B, 0x1B);
            disabled = Color.FromArgb(0x8A, 0x8A, 0x8A);
        }

        /// <summary>Stesso margine più ampio per ogni voce, anche dei sottomenù.</summary>
        public static void Pad(ToolStripItemCollection items)
        {
            foreach (ToolStripItem it in items)
            {
                it.Padding = new Padding(4, 3, 4, 3);
                var mi = it as ToolStripMenuItem;
                if (mi != null && mi.DropDownItems.Count > 0) Pad(mi.DropDownItems);
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? text : disabled;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = e.Item.Enabled ? text : disabled;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            Rectangle r = e.ImageRectangle;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(text, 1.6f))
                e.Graphics.DrawLines(pen, new[]
                {
                    new PointF(r.Left + r.Width * 0.2f, r.Top + r.Height * 0.5f),
                    new PointF(r.Left + r.Width * 0.42f, r.Top + r.Height * 0.72f),
                    new PointF(r.Left + r.Width * 0.8f, r.Top + r.Height * 0.28f),
                });
        }

        private class Palette : ProfessionalColorTable
        {
            private readonly Color back, hover, line;

            public Palette(bool dark)
            {
                UseSystemColors = false;
                back = dark ? Color.FromArgb(0x2C, 0x2C, 0x2C) : Color.FromArgb(0xFB, 0xFB, 0xFB);
                hover = dark ? Color.FromArgb(0x3D, 0x3D, 0x3D) : Color.FromArgb(0xE8, 0xE8, 0xE8);
                line = dark ? Color.FromArgb(0x45, 0x45, 0x45) : Color.FromArgb(0xDD, 0xDD, 0xDD);
            }

            public override Color ToolStripDropDownBackground { get { return back; } }
            public override Color ImageMarginGradientBegin { get { return back; } }
            public override Color ImageMarginGradientMiddle { get { return back; } }
            public override Color ImageMarginGradientEnd { get { return back; } }
            public override Color MenuBorder { get { return line; } }
            public override Color MenuItemBorder { get { return hover; } }
            public override Color MenuItemSelected { get { return hover; } }
            public override Color MenuItemSelectedGradientBegin { get { return hover; } }
            public override Color MenuItemSelectedGradientEnd { get { return hover; } }
            public override Color MenuItemPressedGradientBegin { get { return hover; } }
            public override Color MenuItemPressedGradientEnd { get { return hover; } }
            public override Color SeparatorDark { get { return line; } }
            public override Color SeparatorLight { get { return back; } }
            public override Color CheckBackground { get { return hover; } }
            public override Color CheckSelectedBackground { get { return hover; } }
            public override Color CheckPressedBackground { get { return hover; } }
        }
    }
}
