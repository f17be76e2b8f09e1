using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace NetSwitch
{
    /// <summary>
    /// Colori chiaro/scuro come l'app mode di Windows. Le chiavi vengono sostituite sul posto,
    /// così chi usa SetResourceReference segue il cambio di tema senza essere ricostruito.
    /// </summary>
    public static class Theme
    {
        public static bool IsDark
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                    {
                        object v = k == null ? null : k.GetValue("AppsUseLightTheme");
                        return v != null && Convert.ToInt32(v) == 0;
                    }
                }
                catch { return false; }
            }
        }

        public static void Apply(Application app)
        {
            bool dark = IsDark;
            string[] keys = { "Bg", "Card", "CardHover", "CardBorder", "Subtle", "MenuBg", "Overlay",
                              "Fg", "Fg2", "Fg3", "Accent", "Success", "Amber", "Warning", "Danger" };
            uint[] light = { 0xFFF3F3F3, 0xFFFFFFFF, 0xFFF6F6F6, 0xFFE0E0E0, 0xFFEAEAEA, 0xFFFBFBFB, 0x66000000,
                             0xFF1B1B1B, 0xFF5C5C5C, 0xFF8A8A8A, 0xFF0067C0, 0xFF2E9E44, 0xFFD89B08, 0xFF9D5D00, 0xFFC42B1C };
            uint[] night = { 0xFF202020, 0xFF2B2B2B, 0xFF323232, 0xFF3A3A3A, 0xFF383838, 0xFF2C2C2C, 0x99000000,
                             0xFFFFFFFF, 0xFFC8C8C8, 0xFF8E8E8E, 0xFF2F86D8, 0xFF2E9E44, 0xFFD89B08, 0xFFFCE100, 0xFFD13438 };
            for (int i = 0; i < keys.Length; i++)
            {
                uint c = (dark ? night : light)[i];
                var b = new SolidColorBrush(Color.FromArgb((byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c));
                b.Freeze();
                app.Resources[keys[i]] = b;
            }

            // Gli stili fanno riferimento ai colori per chiave: bastano una volta.
            if (app.Resources.Contains("Btn")) return;
            app.Resources["Btn"] = ButtonStyle("Subtle", "Fg", "CardHover");
            app.Resources["AccentBtn"] = ButtonStyle("Accent", null, null);
            app.Resources["DangerBtn"] = ButtonStyle("Danger", null, null);
            app.Resources["IconBtn"] = ButtonStyle(null, "Fg2", "CardHover");
            app.Resources["Seg"] = SegStyle();
            app.Resources["Switch"] = SwitchStyle();
        }

        // Controllo piatto: un bordo arrotondato con il contenuto al centro.
        private static Style Flat(Type type, Thickness padding, object background, object foreground)
        {
            var s = new Style(type);
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            s.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(type) { VisualTree = border }));
            s.Setters.Add(new Setter(Control.PaddingProperty, padding));
            s.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
            s.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
            s.Setters.Add(new Setter(Control.BackgroundProperty, background));
            s.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
            return s;
        }

        // Pulsante piatto; senza colore di testo il testo è bianco.
        private static Style ButtonStyle(string bg, string fg, string hover)
        {
            var s = Flat(typeof(Button), new Thickness(12, 5, 12, 6),
                bg == null ? (object)Brushes.Transparent : new DynamicResourceExtension(bg),
                fg == null ? (object)Brushes.White : new DynamicResourceExtension(fg));
            var over = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            if (hover != null) over.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(hover)));
            else over.Setters.Add(new Setter(UIElement.OpacityProperty, 0.88));
            s.Triggers.Add(over);
            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.75));
            s.Triggers.Add(pressed);
            var off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
            s.Triggers.Add(off);
            return s;
        }

        // Segmento di una barra a schede: quello scelto ha lo sfondo della scheda.
        private static Style SegStyle()
        {
            var s = Flat(typeof(RadioButton), new Thickness(8, 5, 8, 6), Brushes.Transparent, new DynamicResourceExtension("Fg2"));
            var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            on.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Card")));
            on.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Fg")));
            on.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            s.Triggers.Add(on);
            return s;
        }

        // Interruttore on/off accanto alla sua etichetta.
        private static Style SwitchStyle()
        {
            var s = new Style(typeof(ToggleButton));
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            row.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            row.AppendChild(content);
            var track = new FrameworkElementFactory(typeof(Border), "track");
            track.SetValue(FrameworkElement.WidthProperty, 34.0);
            track.SetValue(FrameworkElement.HeightProperty, 18.0);
            track.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            track.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            track.SetResourceReference(Border.BackgroundProperty, "Subtle");
            track.SetResourceReference(Border.BorderBrushProperty, "Fg3");
            var knob = new FrameworkElementFactory(typeof(Ellipse), "knob");
            knob.SetValue(FrameworkElement.WidthProperty, 10.0);
            knob.SetValue(FrameworkElement.HeightProperty, 10.0);
            knob.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 3, 0));
            knob.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            knob.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            knob.SetResourceReference(Shape.FillProperty, "Fg2");
            track.AppendChild(knob);
            row.AppendChild(track);
            var template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = row };
            var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            on.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Accent"), "track"));
            on.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Accent"), "track"));
            on.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right, "knob"));
            on.Setters.Add(new Setter(Shape.FillProperty, Brushes.White, "knob"));
            template.Triggers.Add(on);
            s.Setters.Add(new Setter(Control.TemplateProperty, template));
            s.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
            s.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
            return s;
        }
    }
}
