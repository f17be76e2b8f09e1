/*
 * Runs a tray application that lists network adapters and applies IP settings to them, tying
 * together the NotifyIcon, its context menu, the Flyout window, the saved configs and the adapter
 * list. Network-change notifications are posted to the UI dispatcher, debounced, and turned into
 * RefreshAsync calls that reload Adapters on a worker thread and raise AdaptersChanged. Adapter
 * actions from the menu or the flyout go through RunOp, which uses Busy to allow one operation at
 * a time, then refreshes and reports the outcome. Config edits change Configs in place and pass
 * through SaveConfigs, which persists the list and raises ConfigsChanged. The constructor must run
 * on the UI thread, since it captures that thread's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace NetSwitch
{
   public class Controller
   {
      private readonly WinForms.NotifyIcon tray;
      private readonly WinForms.ContextMenuStrip menu;
      private readonly Flyout flyout;
      /// <summary>
      /// Restarted on every network notification, so a burst of changes produces a single refresh
      /// 800 ms after the last one.
      /// </summary>
      private readonly DispatcherTimer debounce;
      /// <summary>
      /// Captured in the constructor so handlers raised on system threads can post work back to the
      /// thread that owns the tray and the flyout.
      /// </summary>
      private readonly Dispatcher dispatcher;
      // Fonts of the tray menu, made once and not at every opening.
      private readonly System.Drawing.Font menuFont = new System.Drawing.Font("Segoe UI", 9.5f);
      private readonly System.Drawing.Font boldFont = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold);
      private bool startupEnabled;
      /// <summary>
      /// refreshing stops RefreshAsync runs from overlapping; pendingRefresh records that another
      /// request arrived meanwhile, so the running loop makes one more pass.
      /// </summary>
      private bool refreshing;
      private bool pendingRefresh;

      /// <summary>
      /// Changed in place by the config methods; the list order is the display order, and
      /// MoveConfig changes it.
      /// </summary>
      public List<SavedConfig> Configs { get; private set; }
      public List<AdapterInfo> Adapters { get; private set; }
      /// <summary>
      /// True while a RunOp operation is running; RunOp refuses a second operation, and the menu
      /// greys out its action items.
      /// </summary>
      public bool Busy { get; private set; }
      public bool StartupEnabled { get { return startupEnabled; } }

      public event EventHandler AdaptersChanged;
      public event EventHandler ConfigsChanged;

      public Controller()
      {
         dispatcher = Dispatcher.CurrentDispatcher;
         Configs = ConfigStore.Load();
         Adapters = new List<AdapterInfo>();
         // If the first adapter read fails, the app starts with an empty list, and the next
         // refresh fills it.
         try { Adapters = NetInfo.GetAdapters(); } catch { }

         flyout = new Flyout(this);

         menu = new WinForms.ContextMenuStrip();
         menu.ShowItemToolTips = true;
         menu.Items.Add("...");                 // placeholder immediato; OnMenuOpening lo sostituisce
         menu.Opening += OnMenuOpening;

         tray = new WinForms.NotifyIcon();
         tray.Icon = AppIcon.App;
         tray.ContextMenuStrip = menu;
         // A left click toggles the flyout; a right click is left to the ContextMenuStrip.
         tray.MouseClick += (s, e) => { if (e.Button == WinForms.MouseButtons.Left) flyout.Toggle(); };
         tray.BalloonTipClicked += (s, e) => flyout.ShowFlyout();
         tray.Visible = true;
         UpdateTrayText();

         // raggruppa le notifiche di cambio rete ravvicinate in un solo aggiornamento
         debounce = new DispatcherTimer();
         debounce.Interval = TimeSpan.FromMilliseconds(800);
         // Stopping in the tick makes the timer fire once; the returned task is not awaited.
         debounce.Tick += (s, e) => { debounce.Stop(); var ignored = RefreshAsync(); };

         // These events can arrive on system threads, which is why both handlers hop to the
         // dispatcher.
         NetworkChange.NetworkAddressChanged += OnNetworkChanged;
         NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
         SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

         try { startupEnabled = Startup.IsEnabled(); } catch { }
      }

      /// <summary>
      /// Must run on the UI thread, because the flags are plain fields and Adapters is replaced
      /// there. A call made while a refresh is running only sets pendingRefresh and returns at
      /// once, so awaiting it does not wait for the reload. Example: three calls during one pass
      /// lead to one extra pass, not three.
      /// </summary>
      public async Task RefreshAsync()
      {
         if (refreshing) { pendingRefresh = true; return; }
         refreshing = true;
         try
         {
            do
            {
               pendingRefresh = false;
               List<AdapterInfo> r = null;
               // A failed read keeps the previous list and raises no event.
               try { r = await Task.Run(() => NetInfo.GetAdapters()); } catch { }
               if (r != null)
               {
                  // The list is replaced rather than edited, so code that still holds the old
                  // reference keeps seeing the old list.
                  Adapters = r;
                  UpdateTrayText();
                  var h = AdaptersChanged; if (h != null) h(this, EventArgs.Empty);
               }
            } while (pendingRefresh);
         }
         finally { refreshing = false; }
      }

      private void OnNetworkChanged(object sender, EventArgs e)
      {
         // Each notification restarts the timer. Changes arriving 300 ms apart therefore give one
         // refresh 800 ms after the last of them.
         dispatcher.BeginInvoke((Action)(() => { debounce.Stop(); debounce.Start(); }));
      }

      private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
      {
         // Theme errors are ignored; the tray menu rereads Theme.IsDark the next time it opens.
         dispatcher.BeginInvoke((Action)(() => { try { Theme.Apply(Application.Current); } catch { } }));
      }

      private void UpdateTrayText()
      {
         string t = "NetSwitch";
         foreach (var a in Adapters.Where(x => x.IsConnected))
         {
            string line = "\n" + a.Name + ": " + (a.Addresses.Count > 0 ? a.Addresses[0] : "-");
            if ((t + line).Length > 63) break;   // limite di lunghezza del testo del tooltip
            t += line;
         }
         tray.Text = t;
      }

      // ------------------------------------------------------------------ azioni

      private void SaveConfigs()
      {
         // A save failure is shown in the flyout, but ConfigsChanged is still raised, because the
         // in-memory list has already changed.
         try { ConfigStore.Save(Configs); }
         catch (Exception ex) { flyout.ShowResult(false, "Impossibile salvare le configurazioni:\n" + ex.Message); }
         var h = ConfigsChanged; if (h != null) h(this, EventArgs.Empty);
      }

      /// <summary>
      /// Finds the current entry with the same Guid, ignoring case, so actions use state from the
      /// latest refresh; if the adapter is gone, it falls back to the object given.
      /// </summary>
      private AdapterInfo Fresh(AdapterInfo a)
      {
         return Adapters.FirstOrDefault(x => string.Equals(x.Guid, a.Guid, StringComparison.OrdinalIgnoreCase)) ?? a;
      }

      public void UseDhcp(AdapterInfo a)
      {
         RunOp("DHCP su " + a.Name, () => NetOps.ApplyDhcp(a.Name));
      }

      public void ApplyConfig(AdapterInfo a, SavedConfig c)
      {
         // The worker gets a clone instead of the list entry itself.
         var copy = c.Clone();
         RunOp("«" + c.Name + "» su " + a.Name, () => NetOps.Apply(a.Name, copy));
      }

      public void SetEnabled(AdapterInfo a, bool enable)
      {
         if (enable)
         {
            RunOp("Attivazione di " + a.Name, () => NetOps.SetEnabled(a, true));
         }
         else
         {
            // Disabling asks for confirmation, while enabling runs at once; the warning text
            // depends on whether the adapter is currently connected.
            flyout.Confirm("Disattivare " + a.Name + "?",
               a.IsConnected
                  ? "L'interfaccia è connessa: la connettività su di essa verrà interrotta."
                  : "Potrai riattivarla in qualsiasi momento da NetSwitch.",
               "Disattiva", true,
               () => RunOp("Disattivazione di " + a.Name, () => NetOps.SetEnabled(a, false)));
         }
      }

      public void SubmitApply(AdapterInfo a, SavedConfig c, bool saveAsConfig)
      {
         // Only a clone of c is stored in Configs; c itself goes to the operation.
         if (saveAsConfig) { Configs.Add(c.Clone()); SaveConfigs(); }
         RunOp("Imposta IP su " + a.Name, () => NetOps.Apply(a.Name, c));
      }

      // Esegue una operazione alla volta; la notifica di fine operazione
      // compare solo se la flyout non è visibile.
      private async void RunOp(string title, Func<OpResult> op)
      {
         // Because the method is async void, callers cannot await it, so exceptions from op are
         // caught and turned into a failed OpResult. Busy is cleared before the first refresh, so
         // a menu rebuilt after that enables its items again. A second refresh 2.5 s later catches
         // adapter state that changes after the operation returns.
         if (Busy)
         {
            flyout.Warn("Un'altra operazione è in corso, attendere.");
            return;
         }
         Busy = true;
         flyout.ShowBusy(title);
         OpResult r;
         try { r = await Task.Run(op); }
         catch (Exception ex) { r = new OpResult(false, ex.Message); }
         Busy = false;
         await RefreshAsync();
         // Example: a success with an empty message shows just the title, while a failure shows
         // the title, " non riuscita.", a blank line and the error.
         string msg = r.Ok ? (string.IsNullOrEmpty(r.Message) ? title : r.Message) : title + " non riuscita.\n\n" + r.Message;
         flyout.ShowResult(r.Ok, msg);
         // A balloon appears only when the flyout is hidden; the result is also sent to the flyout
         // either way.
         if (!flyout.IsVisible)
            tray.ShowBalloonTip(5000, r.Ok ? "NetSwitch" : "NetSwitch - errore",
               Truncate(r.Ok ? msg : title + ": " + r.Message, 250),
               r.Ok ? WinForms.ToolTipIcon.Info : WinForms.ToolTipIcon.Error);
         await Task.Delay(2500);
         await RefreshAsync();
      }

      /// <summary>
      /// Keeps max-1 characters and adds an ellipsis, so the result is exactly max long: a
      /// 300-character string becomes 249 characters plus "…".
      /// </summary>
      private static string Truncate(string s, int max) { return s.Length <= max ? s : s.Substring(0, max - 1) + "…"; }

      public void ToggleStartup()
      {
         // The flag flips only on success, so a failed toggle leaves StartupEnabled and the menu
         // check unchanged.
         var r = startupEnabled ? Startup.Disable() : Startup.Enable();
         if (r.Ok) startupEnabled = !startupEnabled;
         if (flyout.IsVisible) flyout.ShowResult(r.Ok, r.Message);
         else tray.ShowBalloonTip(3000, "NetSwitch", Truncate(r.Message, 250),
            r.Ok ? WinForms.ToolTipIcon.Info : WinForms.ToolTipIcon.Error);
      }

      // ------------------------------------------------------------ configurazioni

      public string ValidateConfigName(string name, SavedConfig editing)
      {
         // Returns null when the name is valid, otherwise the message to show. The name is trimmed
         // and compared, ignoring case in the current culture, against the trimmed name of every
         // other config. Passing the config being edited as editing lets it keep its own name.
         name = (name ?? "").Trim();
         if (name.Length == 0) return "Inserisci un nome per la configurazione.";
         if (Configs.Any(c => c != editing && string.Equals(c.Name.Trim(), name, StringComparison.CurrentCultureIgnoreCase)))
            return "Esiste già una configurazione chiamata «" + name + "».";
         return null;
      }

      public void SubmitConfig(SavedConfig editing, SavedConfig c)
      {
         // When editing is null or no longer in the list, the submitted config is appended instead
         // of replacing an entry.
         int i = editing == null ? -1 : Configs.IndexOf(editing);
         if (i >= 0) Configs[i] = c; else Configs.Add(c);
         SaveConfigs();
         flyout.ShowResult(true, "Configurazione «" + c.Name + "» salvata");
      }

      public void NewConfigFrom(AdapterInfo from)
      {
         // Tries the adapter name, then "name 2", "name 3" and so on until the name is unique. A
         // DHCP adapter keeps only its first address and leaves DNS empty, while a static one gets
         // all its addresses joined with commas and up to two DNS servers. The draft is saved only
         // if the editor submits it.
         from = Fresh(from);
         var c = new SavedConfig();
         string name = from.Name; int n = 2;
         while (ValidateConfigName(name, null) != null) name = from.Name + " " + (n++);
         c.Name = name;
         c.Dhcp = from.Dhcp;
         c.Address = from.Addresses.Count == 0 ? "" : (from.Dhcp ? from.Addresses[0] : string.Join(", ", from.Addresses));
         c.Gateway = from.Gateways.Count > 0 ? from.Gateways[0] : "";
         if (!from.Dhcp)
         {
            c.Dns1 = from.Dns.Count > 0 ? from.Dns[0] : "";
            c.Dns2 = from.Dns.Count > 1 ? from.Dns[1] : "";
         }
         flyout.OpenConfigEditor(null, c);
      }

      public void DuplicateConfig(SavedConfig c)
      {
         // Example: copying "Office" tries "Office (copia)", then "Office (copia) 2". The copy is
         // placed right after the original.
         var d = c.Clone();
         string baseName = c.Name + " (copia)";
         d.Name = baseName;
         int n = 2;
         while (ValidateConfigName(d.Name, null) != null) d.Name = baseName + " " + (n++);
         Configs.Insert(Configs.IndexOf(c) + 1, d);
         SaveConfigs();
      }

      public void DeleteConfig(SavedConfig c)
      {
         // The config is removed only inside the confirm callback, so cancelling leaves the list
         // untouched.
         flyout.Confirm("Eliminare «" + c.Name + "»?", "La configurazione verrà rimossa definitivamente.", "Elimina", true, () => { Configs.Remove(c); SaveConfigs(); });
      }

      public void MoveConfig(SavedConfig c, int delta)
      {
         int i = Configs.IndexOf(c);
         int j = i + delta;
         // A move past either end, or of a config that is not in the list, does nothing. Example:
         // delta -1 at index 0 gives j = -1, and the method returns.
         if (i < 0 || j < 0 || j >= Configs.Count) return;
         Configs.RemoveAt(i); Configs.Insert(j, c);
         SaveConfigs();
      }

      // ----------------------------------------------------------------- tray menu

      public void ShowFlyout() { flyout.ShowFlyout(); }

      private static string Esc(string s) { return (s ?? "").Replace("&", "&&"); }   // "&" è il mnemonico del menù

      private void OnMenuOpening(object sender, CancelEventArgs e)
      {
         // il renderer viene rinnovato a ogni apertura così il menù ha il tema corrente
         WinForms.ToolStripManager.Renderer = new TrayMenuRenderer(Theme.IsDark);
         menu.RenderMode = WinForms.ToolStripRenderMode.ManagerRenderMode;
         menu.Font = menuFont;

         // The menu is rebuilt on every opening, so adapters, profiles and the Busy state are
         // current; the placeholder item exists so the first right-click opens the menu at all.
         // The items of the previous opening are disposed, with their submenus and window handles.
         var old = menu.Items.Cast<WinForms.ToolStripItem>().ToList();
         menu.Items.Clear();
         foreach (var o in old) o.Dispose();
         var open = new WinForms.ToolStripMenuItem("Apri NetSwitch", null, (s, a) => flyout.ShowFlyout());
         open.Font = boldFont;
         menu.Items.Add(open);
         menu.Items.Add(new WinForms.ToolStripSeparator());

         foreach (var ad in Adapters)
         {
            string status = !ad.AdminEnabled ? "disattivata"
               : !ad.IsConnected ? (ad.ConnectionStatus == ConnectionStatus.Disconnected ? "non connessa" : ad.StatusText.ToLowerInvariant())
               : ad.Addresses.Count > 0 ? ad.Addresses[0] + (ad.Dhcp ? "  (DHCP)" : "")
               : "connessa";
            var item = new WinForms.ToolStripMenuItem(Esc(ad.Name) + "    " + Esc(status));
            item.Image = AppIcon.DotFor(ad);

            // While Busy, every action is greyed. Editing actions are also greyed for a disabled
            // adapter, but the toggle stays usable so the adapter can be turned back on.
            bool canEdit = ad.AdminEnabled && !Busy;
            // Fresh runs at click time, so the editor gets the adapter as of the latest refresh,
            // not as of when the menu opened.
            var edit = new WinForms.ToolStripMenuItem("Imposta IP...", null, (s, x) => flyout.OpenApplyEditor(Fresh(ad))); edit.Enabled = canEdit;
            var dhcp = new WinForms.ToolStripMenuItem("Usa DHCP", null, (s, x) => UseDhcp(ad)); dhcp.Enabled = canEdit;
            var apply = new WinForms.ToolStripMenuItem("Applica configurazione");
            apply.Enabled = canEdit && Configs.Count > 0;
            foreach (var cc in Configs)
            {
               // Each C# foreach iteration has its own loop variable, so each lambda captures its
               // own ad and cc pair.
               apply.DropDownItems.Add(new WinForms.ToolStripMenuItem(Esc(cc.Name) + "    " + Esc(cc.Summary), null, (s, x) => ApplyConfig(ad, cc)));
            }
            var toggle = new WinForms.ToolStripMenuItem(ad.AdminEnabled ? "Disattiva" : "Attiva", null, (s, x) => SetEnabled(ad, !ad.AdminEnabled));
            toggle.Enabled = !Busy;

            item.DropDownItems.AddRange(new WinForms.ToolStripItem[] { edit, dhcp, apply, new WinForms.ToolStripSeparator(), toggle });
            menu.Items.Add(item);
         }
         menu.Items.Add(new WinForms.ToolStripSeparator());

         var cfgRoot = new WinForms.ToolStripMenuItem("Configurazioni salvate");
         if (Configs.Count == 0) { var none = new WinForms.ToolStripMenuItem("(nessuna)"); none.Enabled = false; cfgRoot.DropDownItems.Add(none); }
         foreach (var cc in Configs)
         {
            var byName = new WinForms.ToolStripMenuItem(Esc(cc.Name) + "    " + Esc(cc.Summary));
            // Only enabled adapters are offered as targets.
            foreach (var ad in Adapters.Where(x => x.AdminEnabled))
            {
               var applyTo = new WinForms.ToolStripMenuItem("Applica a " + Esc(ad.Name), AppIcon.DotFor(ad), (s, x) => ApplyConfig(ad, cc));
               applyTo.Enabled = !Busy;
               byName.DropDownItems.Add(applyTo);
            }
            cfgRoot.DropDownItems.Add(byName);
         }
         cfgRoot.DropDownItems.Add(new WinForms.ToolStripSeparator());
         cfgRoot.DropDownItems.Add(new WinForms.ToolStripMenuItem("Gestisci...", null, (s, x) => flyout.ShowFlyout(1)));
         menu.Items.Add(cfgRoot);

         menu.Items.Add(new WinForms.ToolStripSeparator());
         var startup = new WinForms.ToolStripMenuItem("Avvia con Windows", null, (s, x) => ToggleStartup());
         startup.Checked = startupEnabled;
         menu.Items.Add(startup);
         menu.Items.Add(new WinForms.ToolStripMenuItem("Esci", null, (s, x) => ExitApp()));
         TrayMenuRenderer.Pad(menu.Items);
         e.Cancel = false;
      }

      // modalità: expand|editor|configs|confirm|error
      public void Demo(string mode)
      {
         // Does nothing without a mode or without adapters; it picks the first adapter with more
         // than one address, or else the first adapter.
         if (string.IsNullOrEmpty(mode) || Adapters.Count == 0) return;
         var a = Adapters.FirstOrDefault(x => x.Addresses.Count > 1) ?? Adapters[0];
         if (mode == "expand") flyout.DemoExpand(a);
         else if (mode == "editor") flyout.OpenApplyEditor(a);
         else if (mode == "configs") flyout.ShowFlyout(1);
         else if (mode == "confirm") SetEnabled(a, false);
         else if (mode == "error") flyout.ShowResult(false, "Imposta IP su Ethernet non riuscita.\n\nL'oggetto esiste già.");
      }

      public void Snap(string path) { flyout.SnapTo(path); }

      public void ExitApp()
      {
         // Static events keep a reference to this controller, so they are detached before
         // shutdown. The icon is hidden before it is disposed so it leaves the notification area.
         NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
         NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
         SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
         tray.Visible = false;
         tray.Dispose();
         flyout.ForceClose();
         Application.Current.Shutdown();
      }
   }
}
