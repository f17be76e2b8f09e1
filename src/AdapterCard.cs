using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NetSwitch
{
    /// <summary>
    /// Scheda di un'interfaccia nella lista "Interfacce". Viene riusata a ogni aggiornamento
    /// (Update cambia testi e stati sul posto), così stato espanso e focus sopravvivono.
    /// </summary>
    public class AdapterCard : Card
    {
        private readonly TextBlock glyph;
        private readonly TextBlock status, mode, ip, gateway, dns, mac, speed, speedLabel, description;
        private readonly Button edit, dhcp, applyCfg, save, toggle;
        private readonly Controller app;
        private AdapterInfo adapter;

        public AdapterCard(Flyout fly, Controller app)
        {
            this.app = app;
            glyph = UI.Icon("\uE839", 14, "Fg3");
            avatar.Child = glyph;
            header.MouseLeftButtonUp += delegate { fly.ToggleAdapterExpanded(adapter, this); };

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
        }

        /// <summary>Una riga di dettaglio il cui valore si copia con un clic.</summary>
        private static TextBlock AddRow(Flyout fly, Grid g, string label, out TextBlock l)
        {
            var v = AddRow(g, label, "", out l);
            v.Cursor = Cursors.Hand;
            v.ToolTip = "Clic per copiare";
            v.MouseLeftButtonUp += delegate { fly.CopyToClipboard(v.Text); };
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
    }
}
