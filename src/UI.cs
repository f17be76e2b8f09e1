/*
 * Builds WPF controls in code and ties their colors and styles to theme resource keys through
 * SetResourceReference, so each control follows whatever brush or style is stored under that key,
 * including after a theme swap. Text, Icon, Divider and Logo set one themed brush each. Glyph
 * leaves Foreground unset so that buttons can color it. Every button goes through StyledButton,
 * which attaches the style by key and the click handler. Menus get their colors only when ShowMenu
 * opens them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace NetSwitch
{
    /// <summary>
    /// Elementi dell'interfaccia costruiti in codice; i colori seguono le chiavi del tema.
    /// </summary>
    public static class UI
    {
        /// <summary>
        /// A comma-separated FontFamily is a fallback list: WPF uses Segoe Fluent Icons where it is
        /// installed and Segoe MDL2 Assets otherwise.
        /// </summary>
        private static readonly FontFamily IconFont = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

        public static TextBlock Text(string text, double size, string colorKey)
        {
            // Shorthand that fixes the weight at Normal.
            return Text(text, size, colorKey, FontWeights.Normal);
        }

        public static TextBlock Text(string text, double size, string colorKey, FontWeight weight)
        {
            // CharacterEllipsis cuts text that does not fit its width and ends it with an ellipsis
            // instead of clipping mid-character.
            var t = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextTrimming = TextTrimming.CharacterEllipsis };
            // A resource reference rather than a fixed brush: replacing the brush under colorKey
            // recolors the text without rebuilding it.
            t.SetResourceReference(TextBlock.ForegroundProperty, colorKey);
            return t;
        }

        public static TextBlock Icon(string glyph, double size, string colorKey)
        {
            // Same glyph as the buttons use, but with its own themed foreground for use outside a
            // button.
            var t = Glyph(glyph, size);
            t.SetResourceReference(TextBlock.ForegroundProperty, colorKey);
            return t;
        }

        // Glifo che prende il colore dal contenitore (pulsanti).
        private static TextBlock Glyph(string glyph, double size)
        {
            // No Foreground here on purpose: the text inherits it from the enclosing control.
            return new TextBlock
            {
                Text = glyph, FontFamily = IconFont, FontSize = size,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
        }

        public static Border Divider(Thickness margin)
        {
            // A 1-pixel line whose width comes from the container's stretch alignment.
            var d = new Border { Height = 1, Margin = margin };
            d.SetResourceReference(Border.BackgroundProperty, "CardBorder");
            return d;
        }

        public static Button Button(string styleKey, string text, RoutedEventHandler click)
        {
            return StyledButton(styleKey, text, click);
        }

        public static Button IconTextButton(string styleKey, string glyph, string text, bool iconAfter, RoutedEventHandler click)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = Glyph(glyph, 11);
            // The 8-unit gap always sits on the side facing the label, and the 1-unit top margin
            // lowers the small glyph to line up with the text.
            icon.Margin = iconAfter ? new Thickness(8, 1, 0, 0) : new Thickness(0, 1, 8, 0);
            var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            // Exactly one of these two adds runs, so the icon is placed either before or after the
            // label, never twice.
            if (!iconAfter) row.Children.Add(icon);
            row.Children.Add(label);
            if (iconAfter) row.Children.Add(icon);
            return StyledButton(styleKey, row, click);
        }

        public static Button IconButton(string glyph, string tooltip, RoutedEventHandler click)
        {
            // Il glifo è il contenuto testuale del pulsante, così FontSize e Foreground del
            // pulsante valgono anche per lui.
            var b = StyledButton("IconBtn", glyph, click);
            // The glyph is the button's string content, so the icon font must be set on the button
            // itself for it to render.
            b.FontFamily = IconFont;
            b.FontSize = 14;
            b.Width = 32;
            b.Height = 32;
            // Zero padding keeps the 14-point glyph centered inside the fixed 32×32 square.
            b.Padding = new Thickness(0);
            b.ToolTip = tooltip;
            return b;
        }

        private static Button StyledButton(string styleKey, object content, RoutedEventHandler click)
        {
            // Content can be a plain string or a composed element such as the icon-and-label row.
            var b = new Button { Content = content };
            b.SetResourceReference(FrameworkElement.StyleProperty, styleKey);
            // A null handler is allowed and simply leaves Click unwired.
            if (click != null) b.Click += click;
            return b;
        }

        /// <summary>Il marchio del programma: un quadrato arrotondato con il glifo della rete.</summary>
        public static FrameworkElement Logo(double size)
        {
            // The glyph takes 55% of the side and the corners a quarter: size 40 gives a 22-point
            // glyph and radius 10.
            var g = Glyph("\uE968", size * 0.55);
            // A fixed white, not a theme key, so the mark stays readable on the Accent background
            // in any theme.
            g.Foreground = Brushes.White;
            var b = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 4), Child = g };
            b.SetResourceReference(Border.BackgroundProperty, "Accent");
            return b;
        }

        public static RadioButton Seg(string text)
        {
            var r = new RadioButton { Content = text };
            r.SetResourceReference(FrameworkElement.StyleProperty, "Seg");
            return r;
        }

        public static Border Segmented(string group, params RadioButton[] items)
        {
            // One row of a UniformGrid gives every segment the same width.
            var row = new UniformGrid { Rows = 1 };
            foreach (var r in items)
            {
                // The passed buttons are changed in place: any earlier GroupName is replaced,
                // making these items mutually exclusive.
                r.GroupName = group;
                row.Children.Add(r);
            }
            var bar = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(3), Child = row };
            bar.SetResourceReference(Border.BackgroundProperty, "Subtle");
            return bar;
        }

        public static ToggleButton Switch(UIElement label)
        {
            var t = new ToggleButton { Content = label };
            t.SetResourceReference(FrameworkElement.StyleProperty, "Switch");
            return t;
        }

        public static ScrollViewer Scroll(UIElement content)
        {
            // With horizontal scrolling disabled, the content is held to the viewer's width and
            // only vertical overflow scrolls.
            return new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
        }

        public static MenuItem MenuItem(string header, RoutedEventHandler click)
        {
            var mi = new MenuItem { Header = header };
            mi.SetResourceReference(Control.ForegroundProperty, "Fg");
            if (click != null) mi.Click += click;
            return mi;
        }

        public static Separator MenuSeparator()
        {
            var s = new Separator();
            s.SetResourceReference(Control.BackgroundProperty, "CardBorder");
            return s;
        }

        public static void ShowMenu(ContextMenu menu, FrameworkElement target)
        {
            // The colors are bound again on every call, just before IsOpen opens the menu below
            // the target.
            menu.SetResourceReference(Control.BackgroundProperty, "MenuBg");
            menu.SetResourceReference(Control.BorderBrushProperty, "CardBorder");
            menu.SetResourceReference(Control.ForegroundProperty, "Fg");
            menu.PlacementTarget = target;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}
