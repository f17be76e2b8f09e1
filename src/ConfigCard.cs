/*
 * Builds the expandable cards that list saved network configurations, and stores those
 * configurations as XML. Card lays out a clickable header and a collapsed details panel, and
 * ConfigCard fills both from one SavedConfig. ConfigCard's header click and action buttons call
 * the Flyout or Controller passed to it, and the card changes no data itself. SavedConfig holds
 * one configuration's fields plus the derived DnsText and Summary texts, which are excluded from
 * XML. ConfigStore loads and saves the whole list in one file under the user's application-data
 * folder, writing a temporary file first and then swapping it in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;

namespace NetSwitch
{
    /// <summary>
    /// Frame shared by the cards of both lists: a clickable header (avatar, name, subtitle,
    /// chevron) and a details panel below it. Subclasses fill the avatar, the texts and the details
    /// and hook the header's click.
    /// </summary>
    public class Card : Border
    {
        /// <summary>
        /// Protected so subclass constructors, which run after this base constructor has built
        /// them, can fill them in.
        /// </summary>
        protected readonly Grid header;
        protected readonly Border avatar;
        protected readonly TextBlock name, sub;
        protected readonly StackPanel details;
        /// <summary>
        /// Private: only SetExpanded changes its glyph, which keeps it in step with the visibility
        /// of details.
        /// </summary>
        private readonly TextBlock chevron;

        protected Card()
        {
            CornerRadius = new CornerRadius(6);
            BorderThickness = new Thickness(1);
            Margin = new Thickness(0, 0, 0, 6);
            // A resource reference rather than a fixed brush, so the card follows later changes to
            // the "Card" resource.
            SetResourceReference(BackgroundProperty, "Card");
            SetResourceReference(BorderBrushProperty, "CardBorder");

            var stack = new StackPanel();
            Child = stack;

            // A transparent background, not a null one, lets the empty parts of the header receive
            // mouse events too, so the whole row is clickable.
            header = new Grid { Background = Brushes.Transparent, Cursor = Cursors.Hand };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            avatar = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(6),
                Margin = new Thickness(12, 10, 10, 10)
            };
            avatar.SetResourceReference(BackgroundProperty, "Subtle");
            header.Children.Add(avatar);

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 8, 8) };
            name = UI.Text("", 13.5, "Fg", FontWeights.SemiBold);
            info.Children.Add(name);
            sub = UI.Text("", 12, "Fg2");
            sub.Margin = new Thickness(0, 1, 0, 0);
            info.Children.Add(sub);
            Grid.SetColumn(info, 1);
            header.Children.Add(info);

            chevron = UI.Icon("\uE70D", 10, "Fg3");
            chevron.Margin = new Thickness(6, 0, 14, 0);
            Grid.SetColumn(chevron, 2);
            header.Children.Add(chevron);

            // Hover changes the background of the whole card, not just the header, and leaving
            // restores "Card".
            header.MouseEnter += delegate { SetResourceReference(BackgroundProperty, "CardHover"); };
            header.MouseLeave += delegate { SetResourceReference(BackgroundProperty, "Card"); };
            stack.Children.Add(header);

            // Starts collapsed, with the divider as its first child, so content a subclass adds
            // appears below the divider.
            details = new StackPanel { Margin = new Thickness(12, 0, 12, 12), Visibility = Visibility.Collapsed };
            details.Children.Add(UI.Divider(new Thickness(0, 0, 0, 10)));
            stack.Children.Add(details);
        }

        /// <summary>Adds a label/value row to a two-column grid; returns the value, l is the label.</summary>
        protected static TextBlock AddRow(Grid g, string label, string value, out TextBlock l)
        {
            // The new row's index is the row count before adding, so each call appends below the
            // previous one: on an empty grid the first call uses row 0 and the third uses row 2.
            // The value goes in column 1, so the grid needs two columns.
            int row = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            l = UI.Text(label, 12, "Fg3");
            l.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(l, row);
            g.Children.Add(l);
            var v = UI.Text(value, 12, "Fg");
            v.TextWrapping = TextWrapping.Wrap;
            v.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(v, row);
            Grid.SetColumn(v, 1);
            g.Children.Add(v);
            return v;
        }

        public void SetExpanded(bool expanded, bool animate)
        {
            // Read before the change so that the fade-in plays only on a hidden-to-visible
            // transition, and expanding an already open card does not flash.
            bool was = details.Visibility == Visibility.Visible;
            details.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            chevron.Text = expanded ? "\uE70E" : "\uE70D";
            if (animate && expanded && !was)
                details.BeginAnimation(OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
        }
    }

    public class ConfigCard : Card
    {
        public ConfigCard(Flyout fly, Controller app, SavedConfig c, int index, int count, bool expanded)
        {
            avatar.Child = UI.Icon(c.Dhcp ? "\uE72C" : "\uE968", 14, "Accent");
            name.Text = c.Name;
            sub.Text = c.Dhcp ? "DHCP (automatico)" : c.Address;

            // The card does not toggle itself; the flyout decides the state and applies it through
            // SetExpanded.
            header.MouseLeftButtonUp += delegate { fly.ToggleConfigExpanded(c, this); };

            if (!c.Dhcp)
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                TextBlock label;
                // Address can hold several addresses joined by ", ", and each one goes on its own
                // line: "a, b" becomes "a" over "b".
                AddRow(grid, "IP", c.Address.Replace(", ", "\n"), out label);
                AddRow(grid, "Gateway", string.IsNullOrWhiteSpace(c.Gateway) ? "-" : c.Gateway, out label);
                // DnsText is empty only when both DNS fields are blank, and then a dash is shown.
                AddRow(grid, "DNS", c.DnsText.Length == 0 ? "-" : c.DnsText.Replace(", ", "\n"), out label);
                details.Children.Add(grid);
            }
            else
            {
                var note = UI.Text("Indirizzo IP e DNS assegnati automaticamente.", 12, "Fg2");
                note.TextWrapping = TextWrapping.Wrap;
                details.Children.Add(note);
            }

            var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
            // Declared before assignment so the click delegate can capture the variable and pass
            // the button itself to ShowApplyToMenu.
            Button apply = null;
            apply = UI.IconTextButton("AccentBtn", "\uE70D", "Applica a", true, delegate { fly.ShowApplyToMenu(apply, c); });
            apply.Margin = new Thickness(0, 0, 6, 0);
            actions.Children.Add(apply);

            var edit = UI.IconButton("\uE70F", "Modifica", delegate { fly.OpenConfigEditor(c, c); });
            var dup = UI.IconButton("\uE8C8", "Duplica", delegate { app.DuplicateConfig(c); });
            var up = UI.IconButton("\uE70E", "Sposta su", delegate { app.MoveConfig(c, -1); });
            // index and count give the card's place in the list: the first card cannot move up and
            // the last cannot move down, and with count 1 both are disabled.
            up.IsEnabled = index > 0;
            var down = UI.IconButton("\uE70D", "Sposta giù", delegate { app.MoveConfig(c, 1); });
            down.IsEnabled = index < count - 1;
            var del = UI.IconButton("\uE74D", "Elimina", delegate { app.DeleteConfig(c); });
            del.SetResourceReference(Control.ForegroundProperty, "Danger");
            // Right-docked children fill from the right edge in the order they are added, so del
            // sits rightmost. Left to right this reads edit, dup, up, down, del, while apply keeps
            // the default left dock.
            foreach (var b in new[] { del, down, up, dup, edit })
            {
                DockPanel.SetDock(b, Dock.Right);
                actions.Children.Add(b);
            }
            details.Children.Add(actions);
            // Sets the initial state and the matching chevron without animation.
            SetExpanded(expanded, false);
        }
    }

    public class SavedConfig
    {
        /// <summary>
        /// Public fields with empty-string defaults; these are what XmlSerializer writes and reads.
        /// </summary>
        public string Name = "";
        public bool Dhcp;
        public string Address = "";
        public string Gateway = "";
        public string Dns1 = "";
        public string Dns2 = "";

        [XmlIgnore]
        public string DnsText
        {
            get
            {
                // Blank entries are skipped, so Dns1 "x" with a blank Dns2 gives "x", and both set
                // gives "x, y".
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(Dns1)) parts.Add(Dns1);
                if (!string.IsNullOrWhiteSpace(Dns2)) parts.Add(Dns2);
                return parts.Count == 0 ? "" : string.Join(", ", parts);
            }
        }

        [XmlIgnore]
        public string Summary
        {
            get
            {
                if (Dhcp) return "DHCP (automatico)";
                // With Gateway "g" and no DNS, Address "a" gives "a  gw g", with two spaces before
                // each tag.
                string s = Address;
                if (!string.IsNullOrWhiteSpace(Gateway)) s += "  gw " + Gateway;
                if (DnsText.Length > 0) s += "  dns " + DnsText;
                return s;
            }
        }

        public SavedConfig Clone()
        {
            // A shallow copy, which is independent here because every field is a string or a bool.
            return (SavedConfig)this.MemberwiseClone();
        }

        public override string ToString() { return Name; }
    }

    public static class ConfigStore
    {
        public static string Folder
        {
            // The per-user roaming application-data folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NetSwitch"); }
        }

        public static string FilePath
        {
            get { return Path.Combine(Folder, "configurazioni.xml"); }
        }

        public static List<SavedConfig> Load()
        {
            // In fake mode, demo data is returned and the disk is not touched.
            if (Program.Fake) return DemoData.Configs();
            try
            {
                // A missing file is not an error; it means no saved configurations.
                if (!File.Exists(FilePath)) return new List<SavedConfig>();
                var ser = new XmlSerializer(typeof(List<SavedConfig>));
                using (var fs = File.OpenRead(FilePath))
                    return (List<SavedConfig>)ser.Deserialize(fs) ?? new List<SavedConfig>();
            }
            catch
            {
                // On any read or parse failure, the file is copied to ".bak", replacing an older
                // backup, before the empty list that a later Save would write over it. A failure
                // of that copy is ignored.
                try { File.Copy(FilePath, FilePath + ".bak", true); } catch { }
                return new List<SavedConfig>();
            }
        }

        public static void Save(List<SavedConfig> list)
        {
            // In fake mode nothing is written.
            if (Program.Fake) return;
            Directory.CreateDirectory(Folder);
            var ser = new XmlSerializer(typeof(List<SavedConfig>));
            // Serializing into a temporary file first means a failure part-way through leaves the
            // existing file whole.
            string tmp = FilePath + ".tmp";
            using (var fs = File.Create(tmp))
                ser.Serialize(fs, list);
            // File.Replace needs an existing destination, so the first save moves the file
            // instead; the null argument keeps no backup of the replaced file.
            if (File.Exists(FilePath))
                File.Replace(tmp, FilePath, null);
            else
                File.Move(tmp, FilePath);
        }
    }
}
