/*
 * Builds and runs the tray pop-up panel: a borderless, topmost, transparent window placed next to
 * the taskbar, with a main page that has two tabs (adapters and saved configurations), slide-in
 * editor pages, a bottom notification bar and a modal confirmation overlay. The constructor builds
 * the whole visual tree once, then subscribes to the controller's AdaptersChanged and
 * ConfigsChanged events. Those events redraw the adapter list, reusing its cards, and rebuild the
 * configuration list from scratch. ShowFlyout and HideFlyout start and stop a periodic refresh.
 * Losing focus, Escape or Close all hide the window, and only ForceClose really closes it.
 * Expansion state is kept in key sets, so it survives every list rebuild.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using WinCursor = System.Windows.Forms.Cursor;
using WinClipboard = System.Windows.Clipboard;
using Process = System.Diagnostics.Process;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using PngBitmapEncoder = System.Windows.Media.Imaging.PngBitmapEncoder;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using RenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;
using PixelFormats = System.Windows.Media.PixelFormats;

namespace NetSwitch
{
    public class Flyout : Window
    {
        /// <summary>
        /// Width of the visible panel in device-independent pixels; the window is wider by two
        /// Shadow margins.
        /// </summary>
        private const double PanelWidth = 380;
        /// <summary>
        /// Transparent margin around the panel that leaves room for the drop shadow; the placement
        /// maths adds it back so the visible edge, not the window edge, lands Gap away from the
        /// screen edge.
        /// </summary>
        private const double Shadow = 14;
        /// <summary>
        /// Distance between the visible panel and the edges of the working area.
        /// </summary>
        private const double Gap = 12;

        private readonly Controller app;
        private readonly Grid container;
        private readonly Grid layers;
        private readonly ContentControl pageHost;
        private readonly Grid mainPage;
        private readonly StackPanel ifList, cfgList;
        private readonly ScrollViewer ifScroll, cfgScroll;
        private readonly RadioButton tabIf, tabCfg;
        private readonly TextBlock ifSummary;
        private readonly System.Windows.Controls.Primitives.ToggleButton onlyConnected;
        private readonly Border snack;
        private readonly TextBlock snackIcon, snackText;
        private readonly Button snackClose;
        private readonly RotateTransform snackSpin = new RotateTransform();
        private readonly Grid overlay;

        /// <summary>
        /// Adapter cards cached by KeyOf, so a refresh updates existing cards instead of creating
        /// new ones; entries for adapters no longer listed are dropped in UpdateAdapters.
        /// </summary>
        private readonly Dictionary<string, AdapterCard> cards = new Dictionary<string, AdapterCard>();
        /// <summary>
        /// One reusable header per adapter group, indexed 0 connected, 1 not connected, 2 disabled,
        /// created lazily.
        /// </summary>
        private readonly TextBlock[] groupHeaders = new TextBlock[3];
        /// <summary>
        /// Keys of expanded adapter cards and names of expanded config cards; kept apart from the
        /// cards so expansion survives card removal and list rebuilds.
        /// </summary>
        private readonly HashSet<string> expandedAdapters = new HashSet<string>();
        private readonly HashSet<string> expandedConfigs = new HashSet<string>();

        private readonly DispatcherTimer snackTimer;
        private readonly DispatcherTimer autoRefresh;
        /// <summary>
        /// Time of the last hide, read by Toggle to swallow the tray click that caused the hide.
        /// </summary>
        private DateTime lastHidden = DateTime.MinValue;
        /// <summary>
        /// Set only by ForceClose; while false, OnClosing turns every close into a hide.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// True when the taskbar is on the top edge; set by PositionNearTray and read by AnimateIn
        /// for the slide direction.
        /// </summary>
        private bool edgeTop;
        private IntPtr hwnd;
        /// <summary>
        /// Context menus currently open, added on Opened and removed on Closed, so HideFlyout can
        /// close them.
        /// </summary>
        private readonly List<ContextMenu> openMenus = new List<ContextMenu>();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public Flyout(Controller app)
        {
            this.app = app;

            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            // 380 + 14 * 2 = 408 window pixels, so the shadow margin fits on both sides.
            Width = PanelWidth + Shadow * 2;
            Height = 600;
            Title = "NetSwitch";
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            FontSize = 13;
            UseLayoutRounding = true;
            SetResourceReference(ForegroundProperty, "Fg");

            // --- layout principale ---
            container = new Grid { Margin = new Thickness(Shadow) };
            // The shadow sits on a separate background border behind the content surface, so the
            // effect is not applied to the content's own subtree.
            var edge = new Border
            {
                CornerRadius = new CornerRadius(8),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 18, ShadowDepth = 4, Direction = 270, Opacity = 0.38, Color = Colors.Black,
                },
            };
            edge.SetResourceReference(Border.BackgroundProperty, "Bg");

            var surface = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
            };
            surface.SetResourceReference(Border.BackgroundProperty, "Bg");
            surface.SetResourceReference(Border.BorderBrushProperty, "CardBorder");

            container.Children.Add(edge);
            container.Children.Add(surface);

            // Holds the page host, the notification bar and the overlay in that z-order; clipping
            // keeps sliding pages inside the panel.
            layers = new Grid { ClipToBounds = true };
            surface.Child = layers;

            // --- pagina principale ---
            mainPage = new Grid();
            mainPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainPage.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var header = new DockPanel { Margin = new Thickness(16, 12, 8, 8) };
            // Declared before assignment because the click lambda refers to the button itself, and
            // C# does not allow a local to be used inside its own initializer.
            Button more = null;
            more = UI.IconButton("\uE712", "Altre opzioni", (s, e) => ShowMoreMenu(more));
            // RefreshAsync is not awaited, so the toast appears as soon as the refresh starts, not
            // when it ends.
            var refresh = UI.IconButton("\uE72C", "Aggiorna", (s, e) => { app.RefreshAsync(); Toast("Aggiornato"); });
            DockPanel.SetDock(more, Dock.Right);
            DockPanel.SetDock(refresh, Dock.Right);
            header.Children.Add(more);
            header.Children.Add(refresh);
            var logo = UI.Logo(28);
            logo.Margin = new Thickness(-1, 0, 9, 0);
            logo.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(logo);
            var title = UI.Text("NetSwitch", 14, "Fg", FontWeights.SemiBold);
            title.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(title);
            mainPage.Children.Add(header);

            tabIf = UI.Seg("Interfacce");
            tabCfg = UI.Seg("Configurazioni");
            var tabs = UI.Segmented("maintabs", tabIf, tabCfg);
            tabs.Margin = new Thickness(16, 0, 16, 10);
            Grid.SetRow(tabs, 1);
            mainPage.Children.Add(tabs);

            // interfacce
            var ifPanel = new StackPanel { Margin = new Thickness(16, 2, 12, 16) };
            var ifHeader = new DockPanel { Margin = new Thickness(2, 0, 0, 8) };
            onlyConnected = UI.Switch(UI.Text("Solo connesse", 12, "Fg2"));
            // Toggling the filter only redraws the list from the adapters already held by the
            // controller; it does not start a refresh.
            onlyConnected.Click += (s, e) => UpdateAdapters();
            DockPanel.SetDock(onlyConnected, Dock.Right);
            ifHeader.Children.Add(onlyConnected);
            ifSummary = UI.Text("", 12, "Fg2");
            ifSummary.VerticalAlignment = VerticalAlignment.Center;
            ifHeader.Children.Add(ifSummary);
            ifPanel.Children.Add(ifHeader);
            ifList = new StackPanel();
            ifPanel.Children.Add(ifList);
            ifScroll = UI.Scroll(ifPanel);

            // configurazioni
            var cfgPanel = new StackPanel { Margin = new Thickness(16, 2, 12, 16) };
            var newCfg = UI.IconTextButton("Btn", "\uE710", "Nuova configurazione", false, (s, e) => OpenConfigEditor(null, null));
            newCfg.HorizontalAlignment = HorizontalAlignment.Stretch;
            newCfg.Padding = new Thickness(12, 8, 12, 9);
            newCfg.Margin = new Thickness(0, 0, 0, 8);
            cfgPanel.Children.Add(newCfg);
            cfgList = new StackPanel();
            cfgPanel.Children.Add(cfgList);
            cfgScroll = UI.Scroll(cfgPanel);
            // The configuration scroller starts collapsed to match the adapter tab being checked
            // below; the two Checked handlers then swap which scroller is visible.
            cfgScroll.Visibility = Visibility.Collapsed;
            Grid.SetRow(ifScroll, 2);
            Grid.SetRow(cfgScroll, 2);
            mainPage.Children.Add(ifScroll);
            mainPage.Children.Add(cfgScroll);

            // Set before the handlers are attached, so this first check fires no handler and
            // relies on the visibility values already set.
            tabIf.IsChecked = true;
            tabIf.Checked += (s, e) => { ifScroll.Visibility = Visibility.Visible; cfgScroll.Visibility = Visibility.Collapsed; };
            tabCfg.Checked += (s, e) => { cfgScroll.Visibility = Visibility.Visible; ifScroll.Visibility = Visibility.Collapsed; };

            // pagine scorrevoli + notifica + overlay
            pageHost = new ContentControl { Focusable = false };
            pageHost.Content = mainPage;
            layers.Children.Add(pageHost);

            snack = new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(12),
                Padding = new Thickness(12, 9, 6, 9),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Direction = 270, Opacity = 0.25 },
                Visibility = Visibility.Collapsed,
            };
            snack.SetResourceReference(Border.BackgroundProperty, "MenuBg");
            snack.SetResourceReference(Border.BorderBrushProperty, "CardBorder");
            var snackGrid = new Grid();
            snackGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            snackGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            snackGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            snackIcon = UI.Icon("\uE73E", 14, "Success");
            snackIcon.VerticalAlignment = VerticalAlignment.Top;
            snackIcon.Margin = new Thickness(0, 2, 10, 0);
            snackIcon.RenderTransformOrigin = new Point(0.5, 0.5);
            snackIcon.RenderTransform = snackSpin;
            snackText = UI.Text("", 12.5, "Fg");
            snackText.TextWrapping = TextWrapping.Wrap;
            snackText.TextTrimming = TextTrimming.None;
            var snackScroll = UI.Scroll(snackText);
            snackScroll.MaxHeight = 150;
            snackScroll.VerticalAlignment = VerticalAlignment.Center;
            snackClose = UI.IconButton("\uE711", "Chiudi", (s, e) => HideSnack());
            snackClose.Width = 24;
            snackClose.Height = 24;
            snackClose.FontSize = 10;
            snackClose.VerticalAlignment = VerticalAlignment.Top;
            snackClose.Margin = new Thickness(6, -2, 0, 0);
            Grid.SetColumn(snackScroll, 1);
            Grid.SetColumn(snackClose, 2);
            snackGrid.Children.Add(snackIcon);
            snackGrid.Children.Add(snackScroll);
            snackGrid.Children.Add(snackClose);
            snack.Child = snackGrid;
            layers.Children.Add(snack);
            // One timer is shared by every notification; SetSnack restarts it, and each tick stops
            // it, so it fires at most once per message.
            snackTimer = new DispatcherTimer();
            snackTimer.Tick += (s, e) => { snackTimer.Stop(); HideSnack(); };

            overlay = new Grid { Visibility = Visibility.Collapsed };
            layers.Children.Add(overlay);

            Content = container;

            // In Fake mode the interval is one day, which in practice turns periodic refresh off.
            autoRefresh = new DispatcherTimer
            {
                Interval = Program.Fake ? TimeSpan.FromDays(1) : TimeSpan.FromSeconds(5),
            };
            // Skips a tick while the controller reports Busy, so refreshes don't pile up during an
            // operation.
            autoRefresh.Tick += (s, e) => { if (!app.Busy) app.RefreshAsync(); };

            // Clicking anywhere outside the panel deactivates the window and hides it, unless
            // NoAutoHide is set.
            Deactivated += (s, e) => HideFlyout();
            PreviewKeyDown += OnPreviewKey;
            app.AdaptersChanged += (s, e) => UpdateAdapters();
            app.ConfigsChanged += (s, e) => BuildConfigs();

            // Creates the native handle before the first Show, so SetForegroundWindow has a valid
            // handle the first time the panel opens.
            hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            // Fills both lists once at startup; later updates come from the controller events.
            UpdateAdapters();
            BuildConfigs();
        }

        // ------------------------------------------------------------------
        // apertura / chiusura
        // ------------------------------------------------------------------
        public void Toggle()
        {
            // Example: a tray click while open first deactivates and hides the panel, then arrives
            // here within 350 ms and is ignored instead of reopening it.
            if (IsVisible) { HideFlyout(); return; }
            // Se il click sull'icona della tray ha appena chiuso il pannello
            // per perdita del focus, non riaprirlo subito.
            if ((DateTime.Now - lastHidden).TotalMilliseconds > 350) ShowFlyout();
        }

        public void ShowFlyout() { ShowFlyout(-1); }

        /// <summary>tab: 0 = interfacce, 1 = configurazioni, -1 = invariata</summary>
        public void ShowFlyout(int tab)
        {
            // Any value other than 0 or 1 leaves the current tab selected.
            if (tab == 0) tabIf.IsChecked = true;
            if (tab == 1) tabCfg.IsChecked = true;
            bool wasVisible = IsVisible;
            Program.Debug("ShowFlyout visible=" + wasVisible);
            // Runs on every call, even when already visible, so the panel follows the screen under
            // the cursor and any working-area change.
            PositionNearTray();
            // The entrance animation only plays on a real show, not when an already visible panel
            // is brought forward.
            if (!wasVisible) { Show(); AnimateIn(); }
            Activate();
            // Activate alone may not bring the window to the foreground after a tray click; focus
            // matters because Deactivated is what hides the panel.
            SetForegroundWindow(hwnd);
            autoRefresh.Start();
            // Refreshes right away instead of waiting up to one timer interval.
            app.RefreshAsync();
        }

        public void HideFlyout()
        {
            if (!IsVisible) return;
            Program.Debug("HideFlyout\n" + Environment.StackTrace);
            // With NoAutoHide the method returns before doing anything, so menus stay open and the
            // timer keeps running.
            if (Program.NoAutoHide) return;
            // Menus are closed before the hide, so none are left open after the panel disappears.
            foreach (ContextMenu m in FindMenus()) m.IsOpen = false;
            lastHidden = DateTime.Now;
            autoRefresh.Stop();
            Hide();
        }

        private IEnumerable<ContextMenu> FindMenus()
        {
            // Returns a copy, because setting IsOpen to false raises Closed, which removes the
            // menu from openMenus during the loop in HideFlyout.
            return openMenus.ToList();
        }

        private void PositionNearTray()
        {
            // Uses the screen under the mouse cursor, which right after a tray click is the screen
            // with that taskbar.
            var s = System.Windows.Forms.Screen.FromPoint(WinCursor.Position);
            Rectangle wa = s.WorkingArea;
            Rectangle full = s.Bounds;

            System.Windows.Media.Matrix m = System.Windows.Media.Matrix.Identity;
            PresentationSource src = PresentationSource.FromVisual(this);
            // Converts device pixels from the screen API into WPF units; with no presentation
            // source the identity matrix treats them as equal.
            if (src != null && src.CompositionTarget != null) m = src.CompositionTarget.TransformFromDevice;
            Point tl = m.Transform(new Point(wa.Left, wa.Top));
            Point br = m.Transform(new Point(wa.Right, wa.Bottom));

            // Height is capped at 620 units of content or the working-area height minus two gaps,
            // whichever is smaller. Example at 96 DPI with a 1920x1040 working area: min(620, 1040
            // - 24) = 620, so Height = 648.
            double maxContent = Math.Min(620, br.Y - tl.Y - Gap * 2);
            Height = maxContent + Shadow * 2;

            // barra dei task su top/left: mostra a sinistra in alto
            bool top = wa.Top > full.Top;
            bool left = !top && wa.Left > full.Left;
            edgeTop = top;
            // Example with a bottom taskbar and the numbers above: Left = 1920 - 12 + 14 - 408 =
            // 1514 and Top = 1040 - 12 + 14 - 648 = 394, so the visible panel ends 12 units from
            // the right and bottom edges.
            Left = left ? tl.X + Gap - Shadow : br.X - Gap + Shadow - Width;
            Top = top ? tl.Y + Gap - Shadow : br.Y - Gap + Shadow - Height;
        }

        private void AnimateIn()
        {
            // Starts 18 units off toward the taskbar side (above for a top taskbar, below
            // otherwise) and slides into place while fading in.
            var t = new TranslateTransform(0, edgeTop ? -18 : 18);
            container.RenderTransform = t;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
            container.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Any close request not coming from ForceClose is cancelled and turned into a hide, so
            // the window object, its cards and its timers live on.
            if (!exiting) { e.Cancel = true; HideFlyout(); }
            base.OnClosing(e);
        }

        public void SnapTo(string path)
        {
            // Content is the container with its Shadow margin, which ActualWidth and ActualHeight
            // leave out, so the margin is added back. Example: (380 + 28) * 2 = 816 pixels wide at
            // 192 DPI, the full window at twice the default scale.
            var el = (FrameworkElement)Content;
            var bmp = new RenderTargetBitmap(
                (int)Math.Ceiling((el.ActualWidth + el.Margin.Left + el.Margin.Right) * 2),
                (int)Math.Ceiling((el.ActualHeight + el.Margin.Top + el.Margin.Bottom) * 2), 192, 192, PixelFormats.Pbgra32);
            bmp.Render(el);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            // Creates or overwrites the file at path; I/O errors are not caught here.
            using (var stream = File.Create(path)) png.Save(stream);
        }

        public void ForceClose()
        {
            // The flag must be set before Close so OnClosing lets this close through.
            exiting = true;
            Close();
        }

        // ------------------------------------------------------------------
        private void OnPreviewKey(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            // Escape undoes one layer at a time: it closes the confirm overlay first, then leaves
            // an editor page, and only on the main page hides the panel.
            if (overlay.Visibility == Visibility.Visible) { CloseOverlay(); return; }
            if (pageHost.Content != mainPage) { ShowMain(-1); return; }
            HideFlyout();
        }

        private void Navigate(UIElement page, bool forward)
        {
            // The previous page is replaced, not stacked, so going back always means navigating to
            // mainPage again.
            pageHost.Content = page;
            FrameworkElement el = (FrameworkElement)page;
            // Forward pages slide in from 24 units to the right and the main page from 24 to the
            // left, each with a fade.
            var t = new TranslateTransform(forward ? 24 : -24, 0);
            el.RenderTransform = t;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
            el.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
        }

        public void ShowMain(int tab)
        {
            if (tab == 0) tabIf.IsChecked = true;
            if (tab == 1) tabCfg.IsChecked = true;
            // Staying on the main page just switches the tab, with no animation.
            if (pageHost.Content != mainPage) Navigate(mainPage, false);
        }

        public void OpenApplyEditor(AdapterInfo a)
        {
            ShowFlyout();
            // A new editor page is built on every call, so nothing entered in an earlier editor
            // carries over.
            Navigate(new EditorPage(this, app, EditorPage.Kind.Apply, a, null, null), true);
        }

        public void OpenConfigEditor(SavedConfig editing, SavedConfig init)
        {
            ShowFlyout();
            // init falls back to editing: both null gives an empty new config, editing alone edits
            // that config, and init alone starts a new config prefilled from init.
            Navigate(new EditorPage(this, app, EditorPage.Kind.Config, null, editing, init ?? editing), true);
        }

        // ------------------------------------------------------------------
        // lista interfacce
        // ------------------------------------------------------------------
        private static string KeyOf(AdapterInfo a) { return a.Guid.Length > 0 ? a.Guid : a.Name; }

        private void UpdateAdapters()
        {
            // The filter narrows only the cards shown; the summary line below always counts every
            // adapter.
            bool only = onlyConnected.IsChecked == true;
            var all = app.Adapters.Where(a => !only || a.IsConnected).ToList();
            var elements = new List<UIElement>();
            var seen = new HashSet<string>();
            string[] titles = { "Connesse", "Non connesse", "Disattivate" };
            int last = -1;
            foreach (var a in all)
            {
                // Group 0 is connected, 1 is not connected but administratively enabled, and 2 is
                // disabled.
                int g = a.IsConnected ? 0 : (a.AdminEnabled ? 1 : 2);
                // A header is added whenever the group differs from the previous adapter's, so
                // there is one header per group only when app.Adapters keeps each group's adapters
                // next to each other.
                if (g != last)
                {
                    last = g;
                    // Counts the filtered list. Example: two connected and one disabled adapter
                    // give "Connesse · 2" and "Disattivate · 1".
                    int count = all.Count(x => (x.IsConnected ? 0 : (x.AdminEnabled ? 1 : 2)) == g);
                    if (groupHeaders[g] == null)
                    {
                        groupHeaders[g] = UI.Text("", 11.5, "Fg3", FontWeights.SemiBold);
                        groupHeaders[g].Margin = new Thickness(2, 6, 0, 6);
                    }
                    groupHeaders[g].Text = titles[g] + "  ·  " + count;
                    // The first header gets no top margin so the list starts flush under the
                    // filter row; later headers get 8 units of space above.
                    groupHeaders[g].Margin = new Thickness(2, elements.Count == 0 ? 0 : 8, 0, 6);
                    elements.Add(groupHeaders[g]);
                }
                string key = KeyOf(a);
                AdapterCard card;
                if (!cards.TryGetValue(key, out card))
                {
                    card = new AdapterCard(this, app);
                    cards[key] = card;
                }
                // Updates a cached card in place with fresh data and its saved expansion state.
                card.Update(a, expandedAdapters.Contains(key));
                elements.Add(card);
                seen.Add(key);
            }
            // Cards for adapters that are gone or filtered out are discarded; their expansion keys
            // stay in expandedAdapters, so a rebuilt card opens the same way.
            foreach (string k in cards.Keys.Where(x => !seen.Contains(x)).ToList()) cards.Remove(k);

            // Compares element references in order, so a periodic refresh with the same adapters
            // in the same order leaves the panel's children untouched and only the cards' contents
            // change.
            bool same = ifList.Children.Count == elements.Count;
            for (int i = 0; same && i < elements.Count; i++) same = ifList.Children[i] == elements[i];
            if (!same)
            {
                ifList.Children.Clear();
                foreach (var el in elements) ifList.Children.Add(el);
                // The empty-list message is not among elements, so on the next call the counts
                // differ and the list is rebuilt, which removes it.
                if (elements.Count == 0)
                {
                    var none = UI.Text(only ? "Nessuna interfaccia connessa." : "Nessuna interfaccia trovata.", 12.5, "Fg2");
                    none.Margin = new Thickness(2, 12, 0, 0);
                    ifList.Children.Add(none);
                }
            }
            int connected = app.Adapters.Count(x => x.IsConnected);
            // Example: 1 of 4 gives "1 connessa su 4"; 2 of 4 gives "2 connesse su 4".
            ifSummary.Text = connected + (connected == 1 ? " connessa" : " connesse") + " su " + app.Adapters.Count;
        }

        public void ToggleAdapterExpanded(AdapterInfo a, AdapterCard card)
        {
            string key = KeyOf(a);
            bool open = !expandedAdapters.Contains(key);
            if (open) expandedAdapters.Add(key); else expandedAdapters.Remove(key);
            // The set is updated first, so a later UpdateAdapters keeps the card in the state
            // shown here.
            card.SetExpanded(open, true);
        }

        public void DemoExpand(AdapterInfo a)
        {
            AdapterCard card;
            // Does nothing for an adapter with no card, for example one hidden by the
            // connected-only filter.
            if (cards.TryGetValue(KeyOf(a), out card)) ToggleAdapterExpanded(a, card);
        }

        // ------------------------------------------------------------------
        // menu
        // ------------------------------------------------------------------
        public void ShowApplyConfigMenu(FrameworkElement target, AdapterInfo a)
        {
            var cm = NewMenu();
            // With no configs the menu offers only a disabled note and a shortcut to a new config;
            // the loop below then adds nothing.
            if (app.Configs.Count == 0)
            {
                var none = UI.MenuItem("Nessuna configurazione salvata", null);
                none.IsEnabled = false;
                cm.Items.Add(none);
                cm.Items.Add(UI.MenuSeparator());
                cm.Items.Add(UI.MenuItem("Nuova configurazione...", (s, e) => OpenConfigEditor(null, null)));
            }
            foreach (SavedConfig c in app.Configs)
            {
                // Each handler captures its own c, since a foreach variable is a fresh variable on
                // each pass in C# 5 and later.
                cm.Items.Add(MenuItemWithSubtitle(c.Name, c.Summary, (s, e) => app.ApplyConfig(a, c)));
            }
            UI.ShowMenu(cm, target);
        }

        public void ShowApplyToMenu(FrameworkElement target, SavedConfig c)
        {
            var cm = NewMenu();
            // Only administratively enabled adapters are offered as targets; the dot shows
            // green-style "Success" when connected and "Amber" otherwise.
            var ups = app.Adapters.Where(x => x.AdminEnabled).ToList();
            if (ups.Count == 0)
            {
                var none = UI.MenuItem("Nessuna interfaccia attiva", null);
                none.IsEnabled = false;
                cm.Items.Add(none);
            }
            foreach (AdapterInfo a in ups)
            {
                // The subtitle is the first address, or the status text when the adapter has none.
                var mi = MenuItemWithSubtitle(a.Name, a.Addresses.Count > 0 ? a.Addresses[0] : a.StatusText, (s, e) => app.ApplyConfig(a, c));
                var dot = new Ellipse { Width = 8, Height = 8 };
                dot.SetResourceReference(Shape.FillProperty, a.IsConnected ? "Success" : "Amber");
                mi.Icon = dot;
                cm.Items.Add(mi);
            }
            UI.ShowMenu(cm, target);
        }

        private ContextMenu NewMenu()
        {
            var cm = new ContextMenu();
            // Registration happens on Opened rather than at creation, so menus built but never
            // shown are not tracked.
            cm.Opened += (s, e) => openMenus.Add(cm);
            cm.Closed += (s, e) => openMenus.Remove(cm);
            return cm;
        }

        private static MenuItem MenuItemWithSubtitle(string title, string subtitle, RoutedEventHandler click)
        {
            var panel = new StackPanel();
            panel.Children.Add(UI.Text(title, 13, "Fg"));
            // A null or empty subtitle gives a single-line item; 280 units is the limit for the
            // subtitle text width.
            if (!string.IsNullOrEmpty(subtitle))
            {
                var sub = UI.Text(subtitle, 11.5, "Fg2");
                sub.MaxWidth = 280;
                panel.Children.Add(sub);
            }
            var mi = new MenuItem { Header = panel };
            mi.Click += click;
            return mi;
        }

        private void ShowMoreMenu(FrameworkElement target)
        {
            var cm = NewMenu();
            var startup = UI.MenuItem("Avvia con Windows", (s, e) => app.ToggleStartup());
            // The check mark shows the startup state when the menu is built; it is not refreshed
            // while the menu is open.
            startup.IsChecked = app.StartupEnabled;
            cm.Items.Add(startup);
            cm.Items.Add(UI.MenuItem("Apri cartella configurazioni", (s, e) =>
            {
                // The folder is created first so the file browser always has something to open;
                // any failure here is ignored and nothing is shown.
                try { Directory.CreateDirectory(ConfigStore.Folder); Process.Start("explorer.exe", "\"" + ConfigStore.Folder + "\""); }
                catch { }
            }));
            cm.Items.Add(UI.MenuSeparator());
            cm.Items.Add(UI.MenuItem("Esci da NetSwitch", (s, e) => app.ExitApp()));
            UI.ShowMenu(cm, target);
        }

        // ------------------------------------------------------------------
        // configurazioni
        // ------------------------------------------------------------------
        private void BuildConfigs()
        {
            // Unlike the adapter list, configuration cards are rebuilt from scratch on every
            // change.
            cfgList.Children.Clear();
            if (app.Configs.Count == 0)
            {
                var none = UI.Text("Nessuna configurazione salvata.\nCreane una qui oppure da una interfaccia con «Salva».", 12.5, "Fg2");
                none.TextWrapping = TextWrapping.Wrap;
                none.Margin = new Thickness(2, 8, 0, 0);
                cfgList.Children.Add(none);
            }
            for (int i = 0; i < app.Configs.Count; i++)
            {
                SavedConfig c = app.Configs[i];
                // Each card gets its index and the total count; expansion is looked up by config
                // name, so a renamed config starts collapsed and configs with the same name share
                // one state.
                cfgList.Children.Add(new ConfigCard(this, app, c, i, app.Configs.Count, expandedConfigs.Contains(c.Name)));
            }
        }

        public void ToggleConfigExpanded(SavedConfig c, ConfigCard card)
        {
            bool open = !expandedConfigs.Contains(c.Name);
            // Keyed by name to match the lookup in BuildConfigs, so the state survives the next
            // rebuild.
            if (open) expandedConfigs.Add(c.Name); else expandedConfigs.Remove(c.Name);
            card.SetExpanded(open, true);
        }

        // ------------------------------------------------------------------
        // conferma, stato, notifiche
        // ------------------------------------------------------------------
        public void Confirm(string title, string message, string okText, bool danger, Action onOk)
        {
            // Shows the panel first, so a confirmation asked for while hidden is visible.
            if (!IsVisible) ShowFlyout();
            // Only one dialog exists at a time; a new Confirm replaces any dialog still open.
            overlay.Children.Clear();
            var dim = new Border();
            dim.SetResourceReference(Border.BackgroundProperty, "Overlay");
            // Clicking the dimmed background cancels, just as the cancel button does.
            dim.MouseLeftButtonUp += (s, e) => CloseOverlay();
            overlay.Children.Add(dim);

            var box = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20),
                Padding = new Thickness(20, 18, 20, 18),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Direction = 270, Opacity = 0.35 },
            };
            box.SetResourceReference(Border.BackgroundProperty, "MenuBg");
            box.SetResourceReference(Border.BorderBrushProperty, "CardBorder");

            var stack = new StackPanel();
            var t = UI.Text(title, 15, "Fg", FontWeights.SemiBold);
            t.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(t);
            var sub = UI.Text(message, 12.5, "Fg2");
            sub.TextWrapping = TextWrapping.Wrap;
            sub.TextTrimming = TextTrimming.None;
            sub.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(sub);

            var row = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Margin = new Thickness(0, 20, 0, 0) };
            var cancel = UI.Button("Btn", "Annulla", (s, e) => CloseOverlay());
            cancel.Margin = new Thickness(0, 0, 4, 0);
            var ok = UI.Button(danger ? "DangerBtn" : "AccentBtn", okText,
                (s, e) => { CloseOverlay(); onOk(); });
            ok.Margin = new Thickness(4, 0, 0, 0);
            row.Children.Add(cancel);
            row.Children.Add(ok);
            stack.Children.Add(row);
            box.Child = stack;
            overlay.Children.Add(box);
            overlay.Visibility = Visibility.Visible;
            overlay.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)));
            // Keyboard focus starts on the confirming button.
            ok.Focus();
        }

        private void CloseOverlay()
        {
            overlay.Visibility = Visibility.Collapsed;
            overlay.Children.Clear();
        }

        /// <summary>
        /// A busy message spins, has no close button and never hides by itself; it stays until
        /// another message replaces it or HideSnack runs.
        /// </summary>
        public void ShowBusy(string text) { SetSnack("\uE895", "Accent", text + "…", 0, false, true); }
        public void ShowResult(bool ok, string text)
        {
            // Success hides after 6 seconds; a failure has autoHide 0 and stays until the user
            // closes it or a new message arrives.
            if (ok) SetSnack("\uE73E", "Success", text, 6, true, false);
            else SetSnack("\uE783", "Danger", text, 0, true, false);
        }
        public void Toast(string text) { SetSnack("\uE946", "Accent", text, 2.5, true, false); }
        public void Warn(string text) { SetSnack("\uE7BA", "Warning", text, 5, true, false); }

        private void SetSnack(string glyph, string colorKey, string text, double autoHide, bool closable, bool spin)
        {
            // Stopping first keeps the previous message's timer from hiding this one early.
            snackTimer.Stop();
            snackIcon.Text = glyph;
            snackIcon.SetResourceReference(TextBlock.ForegroundProperty, colorKey);
            snackText.Text = text;
            snackClose.Visibility = closable ? Visibility.Visible : Visibility.Collapsed;
            if (spin)
                snackSpin.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
            else
            {
                // Passing null removes the running rotation animation; resetting Angle then puts
                // the icon back upright.
                snackSpin.BeginAnimation(RotateTransform.AngleProperty, null);
                snackSpin.Angle = 0;
            }
            // The slide-up and fade only play when the bar was hidden, so replacing the text of a
            // visible bar does not flash it.
            if (snack.Visibility != Visibility.Visible)
            {
                snack.Visibility = Visibility.Visible;
                var t = new TranslateTransform(0, 12);
                snack.RenderTransform = t;
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
                snack.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
            }
            // autoHide of 0 leaves the timer stopped, so the message stays.
            if (autoHide > 0)
            {
                snackTimer.Interval = TimeSpan.FromSeconds(autoHide);
                snackTimer.Start();
            }
        }

        private void HideSnack()
        {
            snackTimer.Stop();
            // Stops the busy spin so the animation does not keep running while the bar is
            // collapsed.
            snackSpin.BeginAnimation(RotateTransform.AngleProperty, null);
            snack.Visibility = Visibility.Collapsed;
        }

        public void CopyToClipboard(string value)
        {
            // If the clipboard call throws, the error is ignored and no toast appears.
            try { WinClipboard.SetText(value); Toast("Copiato: " + value); }
            catch { }
        }
    }
}
