using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace NetSwitch
{
    /// <summary>Icona della tray e pallini di stato del menù, disegnati in codice.</summary>
    public static class AppIcon
    {
        private static readonly Dictionary<Color, Image> Dots = new Dictionary<Color, Image>();

        /// <summary>Quadrato blu con tre nodi collegati, come il logo del pannello.</summary>
        public static Icon App
        {
            get
            {
                using (var bmp = new Bitmap(32, 32))
                {
                    using (var g = Graphics.FromImage(bmp))
                    using (var pen = new Pen(Color.White, 3))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        using (var bg = new SolidBrush(Color.FromArgb(0x00, 0x67, 0xC0)))
                            g.FillRectangle(bg, 1, 1, 30, 30);
                        g.DrawLine(pen, 16, 9, 16, 17);
                        g.DrawLine(pen, 8, 23, 8, 17);
                        g.DrawLine(pen, 24, 23, 24, 17);
                        g.DrawLine(pen, 8, 17, 24, 17);
                        g.FillRectangle(Brushes.White, 11, 4, 10, 7);
                        g.FillRectangle(Brushes.White, 4, 21, 8, 7);
                        g.FillRectangle(Brushes.White, 20, 21, 8, 7);
                    }
                    return Icon.FromHandle(bmp.GetHicon());
                }
            }
        }

        /// <summary>Pallino colorato come nel pannello: verde connessa, ambra attiva, grigio disattivata.</summary>
        public static Image DotFor(AdapterInfo a)
        {
            Color c = a.IsConnected ? Color.FromArgb(0x2E, 0x9E, 0x44)
                : a.AdminEnabled ? Color.FromArgb(0xD8, 0x9B, 0x08)
                : Color.FromArgb(0x8A, 0x8A, 0x8A);
            // Uno per colore: il menù li riusa a ogni apertura invece di crearne di nuovi.
            Image dot;
            if (Dots.TryGetValue(c, out dot)) return dot;
            var bmp = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(bmp))
            using (var b = new SolidBrush(c))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillEllipse(b, 4, 4, 8, 8);
            }
            return Dots[c] = bmp;
        }
    }
}
