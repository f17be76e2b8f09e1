using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NetSwitch
{
    /// <summary>
    /// Scheda di un'interfaccia nella lista "Interfacce". Viene riusata a ogni aggiornamento
    /// (Update cambia testi e stati sul posto), così stato espanso e focus sopravvivono.
    /// </summary>
    public class AdapterCard : Border
    {
        private readonly StackPanel details;
        private readonly TextBlock chevron, glyph, name, sub;
        private readonly TextBlock status, mode, ip, gateway, dns, mac, speed, speedLabel, description;
        private readonly Button edit, dhcp, applyCfg, save, toggle;
        private readonly Controller app;
        private AdapterInfo adapter;

        public AdapterCard(Flyout fly, Controller app)
        {
            this.app = app;
            CornerRadius = new CornerRadius(6);
            BorderThickness = new Thickness(1);
            Margin = new Thickness(0, 0, 0, 6);
            SetResourceReference(BackgroundProperty, "Card");
            SetResourceReference(BorderBrushProperty, "CardBorder");

            var stack = new StackPanel();
            Child = stack;

            var header = new Grid { Background = Brushes.Transparent, Cursor = Cursors.Hand };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var avatar = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(6),
                Margin = new Thickness(12, 10, 10, 10)
            };
            avatar.SetResourceReference(BackgroundProperty, "Subtle");
            glyph = UI.Icon("\uE839", 14, "Fg3");
            avatar.Child = glyph;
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

            header.MouseEnter += delegate { SetResourceReference(BackgroundProperty, "CardHover"); };
            header.MouseLeave += delegate { SetResourceReference(BackgroundProperty, "Card"); };
            header.MouseLeftButtonUp += delegate { fly.ToggleAdapterExpanded(adapter, this); };
            stack.Children.Add(header);

            details = new StackPanel { Margin = new Thickness(12, 0, 12, 12), Visibility = Visibility.Collapsed };
            details.Children.Add(UI.Divider(new Thickness(0, 0, 0, 10)));

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock label;
            status = AddRow(fly, grid, "Stato", out label);
            mode = AddRow(fly, grid, "Modalità", out label);
            ip = AddRow(fly, grid, "IP", out label);
            gateway = AddRow(fly, grid, "Gateway", out label);
            dns = AddRow(fly, grid, "DNS", out label);
            mac = AddRow(fly, grid, "MAC", out label);
            speed = AddRow(fly, grid, "Velocità", out speedLabel);
            description = AddRow(fly, grid, "Descrizione", out label);
            details.Children.Add(grid);

            // I gestori leggono sempre l'adapter dell'ultimo Update, non quello del primo.
            var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            edit = UI.Button("AccentBtn", "Imposta IP", delegate { fly.OpenApplyEditor(adapter); });
            dhcp = UI.Button("Btn", "DHCP", delegate { app.UseDhcp(adapter); });
            applyCfg = UI.IconTextButton("Btn", "\uE70D", "Applica configurazione", true,
                delegate { fly.ShowApplyConfigMenu(applyCfg, adapter); });
            save = UI.Button("Btn", "Salva", delegate { app.NewConfigFrom(adapter); });
            save.ToolTip = "Salva come nuova configurazione";
            toggle = UI.Button("Btn", "Disattiva", delegate { app.SetEnabled(adapter, !adapter.AdminEnabled); });
            foreach (var b in new[] { edit, dhcp, applyCfg, save, toggle })
            {
                b.Margin = new Thickness(0, 0, 6, 6);
                actions.Children.Add(b);
            }
            details.Children.Add(actions);
            stack.Children.Add(details);
        }

        private static TextBlock AddRow(Flyout fly, Grid g, string label, out TextBlock l)
        {
            int row = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            l = UI.Text(label, 12, "Fg3");
            l.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(l, row);
            g.Children.Add(l);
            var v = UI.Text("", 12, "Fg");
            v.TextWrapping = TextWrapping.Wrap;
            v.Margin = new Thickness(0, 2, 0, 2);
            v.Cursor = Cursors.Hand;
            v.ToolTip = "Clic per copiare";
            v.MouseLeftButtonUp += delegate { fly.CopyToClipboard(v.Text); };
            Grid.SetRow(v, row);
            Grid.SetColumn(v, 1);
            g.Children.Add(v);
            return v;
        }

        public void Update(AdapterInfo a, bool expanded)
        {
            adapter = a;
            glyph.SetResourceReference(TextBlock.ForegroundProperty,
                a.IsConnected ? "Success" : (a.AdminEnabled ? "Amber" : "Fg3"));
            name.Text = a.Name;
            sub.Text = a.IsConnected
                ? (a.Addresses.Count > 0 ? a.Addresses[0] : "-") + "  ·  " + a.ModeText
                : a.StatusText;

            status.Text = a.StatusText;
            mode.Text = a.ModeText;
            ip.Text = a.AddressText.Replace(", ", "\n");
            gateway.Text = a.GatewayText;
            dns.Text = a.DnsText.Replace(", ", "\n");
            mac.Text = a.Mac.Length == 0 ? "-" : a.Mac;
            speed.Text = a.SpeedText;
            speed.Visibility = speedLabel.Visibility = a.SpeedText.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            description.Text = a.Description;

            // Come nel menù della tray: gli indirizzi si cambiano solo su schede attive e senza
            // operazioni in corso.
            bool canEdit = a.AdminEnabled && !app.Busy;
            edit.IsEnabled = dhcp.IsEnabled = applyCfg.IsEnabled = canEdit;
            toggle.Content = a.AdminEnabled ? "Disattiva" : "Attiva";
            toggle.IsEnabled = !app.Busy;
            SetExpanded(expanded, false);
        }

        public void SetExpanded(bool expanded, bool animate)
        {
            bool was = details.Visibility == Visibility.Visible;
            details.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            chevron.Text = expanded ? "\uE70E" : "\uE70D";
            if (animate && expanded && !was)
                details.BeginAnimation(OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
        }
    }
}
