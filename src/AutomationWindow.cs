/*
 * Lets the user edit a roster table and push its rows into text objects of a running CorelDRAW
 * document. The table is loaded from a CSV file, the clipboard or a fresh template and shown in
 * the left grid. The text objects listed by CorelHost are shown in the right grid, where each can
 * be linked to a column. Apply writes one row through CorelHost.SetTexts, Restore writes back the
 * text first recorded for each object, and Export writes every non-blank row in turn and saves a
 * PNG of the page for each. The table, the object list and the recorded original texts are fields
 * shared by all these paths, and each write is followed by RefreshObjects so the grid shows what
 * the document now holds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DesignGrabberDocker
{
    // Corel Automation: edit a roster CSV inside the app, then hand each row over to CorelDRAW -
    // which rewrites every linked text object and exports the page as a PNG, one row at a time.
    class AutomationWindow : Window
    {
        /// <summary>
        /// Settings key that holds the path of the last CSV opened or saved, so that LoadLastCsv
        /// can reopen it on the next start.
        /// </summary>
        const string CsvSetting = "autoCsvPath";

        /// <summary>
        /// Host application object, passed unchanged to every CorelHost call.
        /// </summary>
        readonly object app;
        /// <summary>
        /// Replaced as a whole by LoadTable, so code must read this field again rather than keep an
        /// earlier reference.
        /// </summary>
        DataTable table = new DataTable("csv");                 // the roster being edited
        DataGrid csvGrid, objGrid;
        /// <summary>
        /// The "CSV column" combo column, kept so LoadTable can swap its choices when the table's
        /// columns change.
        /// </summary>
        DataGridComboBoxColumn colCol;
        /// <summary>
        /// One entry per text object from the last refresh; ObjRow raises no change events, so
        /// field edits need objGrid.Items.Refresh to show.
        /// </summary>
        readonly ObservableCollection<ObjRow> objs = new ObservableCollection<ObjRow>();
        /// <summary>
        /// Object id to the text it had the first time any refresh saw it; entries are added but
        /// never replaced, so later refreshes and writes leave them unchanged.
        /// </summary>
        readonly Dictionary<int, string> original = new Dictionary<int, string>();
        TextBlock status, csvInfo;
        CheckBox chkAll;
        /// <summary>
        /// Set for the whole run of ExportAll; Escape and the close button do nothing while it is
        /// true.
        /// </summary>
        bool working;

        AutomationWindow(object app)
        {
            this.app = app;
            Title = "Corel Automation";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            ShowInTaskbar = false;
            Width = 1000; Height = 640; MinWidth = 760; MinHeight = 460;
            Background = Theme.B(Theme.Bg);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            Styles.Apply(this);
            Theme.Apply(this);
            Build();
            KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape && !working) Close(); };
            // The last CSV is loaded before the first refresh, so the guesses made for new objects
            // can already match its columns.
            Loaded += (s, e) => { LoadLastCsv(); RefreshObjects(); };
        }

        public static void Open(object app)
        {
            // The window is built completely in the constructor, so all controls exist before
            // ownership is set.
            var w = new AutomationWindow(app);
            try
            {
                var h = Process.GetCurrentProcess().MainWindowHandle;
                // Owning the window by the host process's main window keeps it above that window
                // and centers it there; with no handle, or if the lookup throws, it centers on the
                // screen.
                if (h != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(w).Owner = h;
                else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            catch { w.WindowStartupLocation = WindowStartupLocation.CenterScreen; }
            // Blocks until the window closes.
            w.ShowDialog();
        }

        // ===================== UI =====================

        void Build()
        {
            // Docked children are added before the body, so the last child added, the body, fills
            // the remaining space.
            var root = new DockPanel();

            // Title bar
            var bar = new DockPanel { Margin = new Thickness(14, 10, 10, 10), Background = Brushes.Transparent };
            var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = "COREL AUTOMATION", FontSize = 15, FontWeight = FontWeights.Black, Foreground = Theme.Brand() });
            sp.Children.Add(new TextBlock {
                Text = "Edit the roster CSV, then push a row into your Corel text objects.",
                FontSize = 10.5, Foreground = Theme.B(Theme.Txt3), Margin = new Thickness(0, 1, 0, 0)
            });
            var close = new Button
            {
                Content = "✕", Width = 30, Height = 26,
                Background = Brushes.Transparent, Foreground = Theme.B(Theme.Txt2), BorderBrush = Brushes.Transparent
            };
            close.Click += (s, e) => { if (!working) Close(); };
            DockPanel.SetDock(close, Dock.Right);
            bar.Children.Add(close);
            bar.Children.Add(sp);
            var border = new Border
            {
                Child = bar,
                BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(0, 0, 0, 1),
                Background = Brushes.Transparent
            };
            // Clicks whose source is the close button do not start a drag; DragMove throws when no
            // mouse button is pressed, so its exceptions are swallowed.
            border.MouseLeftButtonDown += (s, e) => { if (e.OriginalSource != close) { try { DragMove(); } catch { } } };
            DockPanel.SetDock(border, Dock.Top);
            root.Children.Add(border);

            // Status + buttons
            status = new TextBlock
            {
                Foreground = Theme.B(Theme.Txt2), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Text = "Ready."
            };
            var bApply = Btn("Apply selected row", (s, e) => ApplyRow());
            var bExport = Btn("Export every row as PNG...", (s, e) => ExportAll());
            var bRestore = Btn("Restore original text", (s, e) => RestoreOriginal());
            // The three main buttons share size and spacing; Apply is then styled as the primary
            // action.
            foreach (var b in new[] { bRestore, bApply, bExport })
            {
                b.Height = 34; b.Padding = new Thickness(14, 0, 14, 0); b.Margin = new Thickness(8, 0, 0, 0);
            }
            bApply.Background = Theme.Brand(); bApply.Foreground = Brushes.White; bApply.BorderBrush = Brushes.Transparent; bApply.FontWeight = FontWeights.Bold;
            bExport.BorderBrush = Theme.B(Theme.MagentaDim());

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(bRestore);
            buttons.Children.Add(bExport);
            // Added left to right as Restore, Export, Apply, so Apply sits at the far right.
            buttons.Children.Add(bApply);

            var footer = new DockPanel { Margin = new Thickness(14, 10, 14, 12) };
            DockPanel.SetDock(buttons, Dock.Right);
            footer.Children.Add(buttons);
            // Status is added last, so it fills the width the buttons leave and trims with an
            // ellipsis.
            footer.Children.Add(status);
            var bottom = new Border
            {
                Child = footer,
                BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(0, 1, 0, 0)
            };
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            // Body: CSV on the left, the Corel objects on the right
            var body = new Grid { Margin = new Thickness(12, 12, 12, 12) };
            // After the 10-pixel gap the CSV card gets 1.7 and the object card 1.3 of every 3
            // parts; with 900 pixels left that is 510 and 390, and the object card never goes
            // below 340.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.7, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star), MinWidth = 340 });

            // ----- CSV card -----
            csvGrid = new DataGrid
            {
                AutoGenerateColumns = true, CanUserAddRows = true, CanUserDeleteRows = true,
                SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow
            };
            StyleGrid(csvGrid);
            // Columns are generated from the table view; the grid is rebound each time LoadTable
            // replaces the table.
            csvGrid.ItemsSource = table.DefaultView;

            csvInfo = new TextBlock { Foreground = Theme.B(Theme.Txt3), FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            var csvButtons = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            foreach (var b in new[]
            {
                Small("Open CSV", (s, e) => OpenCsv()),
                Small("Save CSV", (s, e) => SaveCsv()),
                Small("Paste", (s, e) => PasteCsv()),
                Small("New", (s, e) => NewCsv()),
                Small("+ Row", (s, e) => AddRow()),
                Small("- Row", (s, e) => DeleteRow())
            })
                csvButtons.Children.Add(b);

            var csvBody = new DockPanel();
            var csvHelp = new TextBlock
            {
                Text = "Name a Corel text object (or type its text) exactly like a column - NAME or {NAME} - and it links itself.",
                Foreground = Theme.B(Theme.Txt3), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
            };
            DockPanel.SetDock(csvButtons, Dock.Top);
            DockPanel.SetDock(csvHelp, Dock.Bottom);
            csvBody.Children.Add(csvButtons);
            csvBody.Children.Add(csvHelp);
            csvBody.Children.Add(csvGrid);

            var leftCard = PanelCard("CSV", csvInfo, csvBody);
            Grid.SetColumn(leftCard, 0);
            body.Children.Add(leftCard);

            // ----- Objects card -----
            objGrid = new DataGrid
            {
                AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Single
            };
            StyleGrid(objGrid);
            // TwoWay binding with PropertyChanged writes a tick into ObjRow.Use at once, without
            // waiting for the row edit to end.
            objGrid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = "Use", Binding = new System.Windows.Data.Binding("Use") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
                Width = 44
            });
            objGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Text in Corel", Binding = new System.Windows.Data.Binding("Text"), IsReadOnly = true,
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            objGrid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new System.Windows.Data.Binding("Name"), IsReadOnly = true, Width = 70 });
            objGrid.Columns.Add(new DataGridTextColumn { Header = "Pg", Binding = new System.Windows.Data.Binding("Page"), IsReadOnly = true, Width = 34 });
            // The empty first choice stands for "no column"; this starting list is replaced by
            // LoadTable.
            colCol = new DataGridComboBoxColumn
            {
                Header = "CSV column",
                SelectedItemBinding = new System.Windows.Data.Binding("Column") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
                ItemsSource = new List<string> { "" }, Width = 110
            };
            objGrid.Columns.Add(colCol);
            objGrid.ItemsSource = objs;

            chkAll = new CheckBox
            {
                Content = "All pages", IsChecked = true, Foreground = Theme.B(Theme.Txt2),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
            };
            // The tick state is passed on to ListTextObjects here and to SetTexts in Apply,
            // Restore and Export.
            chkAll.Click += (s, e) => RefreshObjects();

            var objButtons = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var bRefresh = Small("Refresh from Corel", (s, e) => RefreshObjects());
            bRefresh.Margin = new Thickness(0);
            DockPanel.SetDock(bRefresh, Dock.Right);
            objButtons.Children.Add(bRefresh);
            objButtons.Children.Add(chkAll);

            var objBody = new DockPanel();
            var objHelp = new TextBlock
            {
                Text = "Only text objects are listed. Untick Use to leave one alone.",
                Foreground = Theme.B(Theme.Txt3), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
            };
            DockPanel.SetDock(objButtons, Dock.Top);
            DockPanel.SetDock(objHelp, Dock.Bottom);
            objBody.Children.Add(objButtons);
            objBody.Children.Add(objHelp);
            objBody.Children.Add(objGrid);

            var rightCard = PanelCard("OBJECTS", null, objBody);
            Grid.SetColumn(rightCard, 2);
            body.Children.Add(rightCard);

            root.Children.Add(body);
            Content = new Border { Child = root, BorderBrush = Theme.B(Theme.Line2), BorderThickness = new Thickness(1), Background = Theme.B(Theme.Bg) };

            UpdateCsvInfo();
        }

        /// <summary>
        /// Builds a rounded card with a bold title at top left, an optional element docked at top
        /// right, and the content filling the rest.
        /// </summary>
        static Border PanelCard(string title, UIElement headRight, UIElement content)
        {
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            if (headRight != null) { DockPanel.SetDock(headRight, Dock.Right); head.Children.Add(headRight); }
            head.Children.Add(new TextBlock
            {
                Text = title, FontSize = 10.5, FontWeight = FontWeights.Bold,
                Foreground = Theme.B(Theme.Txt2), VerticalAlignment = VerticalAlignment.Center
            });
            var body = new DockPanel();
            DockPanel.SetDock(head, Dock.Top);
            body.Children.Add(head);
            body.Children.Add(content);
            return new Border
            {
                Padding = new Thickness(12, 10, 12, 10), Child = body, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                Background = Theme.B(Theme.Panel), BorderBrush = Theme.B(Theme.Line)
            };
        }

        static Button Btn(string text, RoutedEventHandler click)
        {
            var b = new Button { Content = text, Height = 30, Background = Theme.B(Theme.Panel2), Foreground = Theme.B(Theme.Txt), BorderBrush = Theme.B(Theme.Line2) };
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Starts from the Btn style and overrides size, font, padding and margin for the smaller
        /// tool-row buttons.
        /// </summary>
        static Button Small(string text, RoutedEventHandler click)
        {
            var b = Btn(text, click);
            b.Height = 26; b.FontSize = 11; b.Padding = new Thickness(10, 0, 10, 0); b.Margin = new Thickness(0, 0, 6, 4);
            b.Foreground = Theme.B(Theme.Txt2);
            return b;
        }

        static void StyleGrid(DataGrid g)
        {
            g.Background = Theme.B(Theme.Sunk);
            g.Foreground = Theme.B(Theme.Txt);
            g.RowBackground = Theme.B(Theme.Sunk);
            g.AlternatingRowBackground = Theme.B(Theme.Hex("#101015"));
            g.BorderBrush = Theme.B(Theme.Line);
            g.BorderThickness = new Thickness(1);
            g.GridLinesVisibility = DataGridGridLinesVisibility.All;
            g.HorizontalGridLinesBrush = Theme.B(Theme.Line);
            g.VerticalGridLinesBrush = Theme.B(Theme.Line);
            g.HeadersVisibility = DataGridHeadersVisibility.Column;
            g.CanUserResizeRows = false;
            g.MinRowHeight = 26;
            var head = new Style(typeof(DataGridColumnHeader));
            head.Setters.Add(new Setter(Control.BackgroundProperty, Theme.B(Theme.Panel2)));
            head.Setters.Add(new Setter(Control.ForegroundProperty, Theme.B(Theme.Txt2)));
            head.Setters.Add(new Setter(Control.BorderBrushProperty, Theme.B(Theme.Line)));
            head.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
            head.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 5, 8, 5)));
            head.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            g.ColumnHeaderStyle = head;
            var cell = new Style(typeof(DataGridCell));
            cell.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            cell.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 2, 4, 2)));
            cell.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            g.CellStyle = cell;
            // Replacing these system brush keys in the grid's own resources colors selected rows
            // from the theme, both when the grid has focus and when it does not.
            g.Resources[SystemColors.HighlightBrushKey] = Theme.B(Theme.MagentaDim());
            g.Resources[SystemColors.HighlightTextBrushKey] = Brushes.White;
            g.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = Theme.B(Theme.Hex("#3A1B4D"));
            g.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brushes.White;
        }

        // Let the window repaint while a long CorelDRAW call is running.
        void Say(string text)
        {
            status.Text = text;
            // Invoking an empty action at Render priority makes the dispatcher run queued work of
            // that priority or higher first, so the new status text is drawn before the caller
            // goes on.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { }));
        }

        // ===================== CSV =====================

        public class ObjRow
        {
            /// <summary>
            /// A plain field, not bound to any column; it is the key that matches this entry to
            /// CorelHost ids, the original map and the maps sent to SetTexts.
            /// </summary>
            public int Id;
            public bool Use { get; set; }
            public string Page { get; set; }
            public string Name { get; set; }
            public string Text { get; set; }
            public string Column { get; set; }
        }

        // Takes ownership of the table: the DataGrid was bound to the old one, so rebind.
        void LoadTable(DataTable t, string note)
        {
            // Old column links are discarded below, so replacing the table never keeps links to
            // columns that no longer exist.
            table = t;
            csvGrid.ItemsSource = table.DefaultView;

            // Choices are the empty "no column" entry followed by the table's column names in
            // order.
            var choices = new List<string> { "" };
            foreach (DataColumn c in table.Columns) choices.Add(c.ColumnName);
            colCol.ItemsSource = choices;

            // Every object is cleared and then guessed again against the new columns, so links
            // picked earlier by hand are replaced by the guesses.
            foreach (var o in objs) { o.Column = ""; o.Use = false; }
            foreach (var o in objs) { o.Column = GuessColumn(o); o.Use = o.Column.Length > 0; }
            // Needed because ObjRow raises no change notification for the Column and Use values
            // set above.
            objGrid.Items.Refresh();

            UpdateCsvInfo();
            if (!string.IsNullOrEmpty(note)) Say(note);
        }

        void UpdateCsvInfo()
        {
            // For example, the New template gives "1 rows  ·  3 columns".
            csvInfo.Text = table.Rows.Count + " rows  ·  " + table.Columns.Count + " columns";
        }

        static string ReadText(string path)
        {
            // Reads as UTF-8 first; if decoding produced the Unicode replacement character, the
            // file is read again with Encoding.Default.
            string text = File.ReadAllText(path, System.Text.Encoding.UTF8);
            if (text.IndexOf('�') >= 0) text = File.ReadAllText(path, System.Text.Encoding.Default);
            return text;
        }

        static DataTable ParseText(string text)
        {
            // The delimiter is detected from the same text before it is parsed into rows and
            // turned into a table.
            return Csv.ToTable(Csv.Parse(text, Csv.DetectDelimiter(text)));
        }

        void LoadLastCsv()
        {
            string path = Settings.Get(CsvSetting, "");
            // With no stored path, or a file that no longer exists, the window starts with the
            // empty table.
            if (path.Length == 0 || !File.Exists(path)) return;
            try { LoadTable(ParseText(ReadText(path)), "Loaded " + Path.GetFileName(path)); }
            catch { /* start empty if the last file is gone */ }
        }

        void OpenCsv()
        {
            var d = new Microsoft.Win32.OpenFileDialog { Title = "Open roster CSV", Filter = "CSV / text|*.csv;*.txt;*.tsv|All files|*.*" };
            if (d.ShowDialog(this) != true) return;
            try
            {
                var t = ParseText(ReadText(d.FileName));
                // A parse with no columns is reported and the current table is left as it was.
                if (t.Columns.Count == 0) { ConfirmDialog.Info("Open CSV", "That file has no rows."); return; }
                // The path is stored only after a successful parse, so a file that fails to load
                // does not become the one reopened next time.
                Settings.Set(CsvSetting, d.FileName);
                LoadTable(t, "Opened " + Path.GetFileName(d.FileName));
            }
            catch (Exception ex) { ConfirmDialog.Info("Open CSV failed", ex.Message); }
        }

        void SaveCsv()
        {
            // Commits any cell or row still being edited, so the saved file includes what is typed
            // in the grid.
            csvGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var d = new Microsoft.Win32.SaveFileDialog { Title = "Save roster CSV", Filter = "CSV|*.csv", FileName = "roster.csv" };
            if (d.ShowDialog(this) != true) return;
            try
            {
                // Written as UTF-8 with a byte order mark; the saved path becomes the one reopened
                // next time.
                File.WriteAllText(d.FileName, Csv.Write(table), new System.Text.UTF8Encoding(true));
                Settings.Set(CsvSetting, d.FileName);
                Say("Saved " + Path.GetFileName(d.FileName));
            }
            catch (Exception ex) { ConfirmDialog.Info("Save CSV failed", ex.Message); }
        }

        // Paste spreadsheet rows copied from Excel / Google Sheets: first row = column names.
        void PasteCsv()
        {
            string clip = "";
            // A clipboard that cannot be read counts as empty.
            try { clip = System.Windows.Clipboard.GetText(); } catch { }
            if (string.IsNullOrWhiteSpace(clip))
            {
                ConfirmDialog.Info("Paste", "The clipboard has no text. Copy the rows from Excel first - the first row must be the column names.");
                return;
            }
            // Parsed the same way as a file, with the delimiter detected from the pasted text; the
            // stored CSV path is not changed.
            var t = ParseText(clip);
            if (t.Columns.Count == 0) { ConfirmDialog.Info("Paste", "Nothing readable on the clipboard."); return; }
            LoadTable(t, "Pasted " + t.Rows.Count + " rows from the clipboard.");
        }

        void NewCsv()
        {
            var t = new DataTable("csv");
            // Three string columns and one blank row, so the grid starts with a row ready to fill.
            foreach (var c in new[] { "NAME", "NUMBER", "SIZE" }) t.Columns.Add(c, typeof(string));
            t.Rows.Add("", "", "");
            LoadTable(t, "New roster: NAME, NUMBER, SIZE.");
        }

        void AddRow()
        {
            // With no columns there is nothing to add a row to, so the New template is created
            // instead.
            if (table.Columns.Count == 0) { NewCsv(); return; }
            // The pending edit is committed first so that the typed row is kept before the new one
            // is added.
            csvGrid.CommitEdit(DataGridEditingUnit.Row, true);
            table.Rows.Add(table.NewRow());
            UpdateCsvInfo();
        }

        void DeleteRow()
        {
            var drv = csvGrid.SelectedItem as DataRowView;
            if (drv == null) { Say("Select a row first."); return; }
            // Delete only marks the row; AcceptChanges then removes it, and commits any other
            // pending changes, so Rows.Count drops by one.
            drv.Row.Delete();
            table.AcceptChanges();
            UpdateCsvInfo();
        }

        // ===================== Corel objects =====================

        static bool Same(string a, string b)
        {
            // Null becomes empty and both sides are trimmed; an empty value never matches, so
            // Same("", "") is false while Same(" name ", "NAME") is true.
            a = (a ?? "").Trim(); b = (b ?? "").Trim();
            return a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        string GuessColumn(ObjRow o)
        {
            // Columns are tried in table order and the first match wins; with columns NAME and
            // NUMBER, an object whose text is "{number}" gets NUMBER.
            foreach (DataColumn c in table.Columns)
            {
                string col = c.ColumnName;
                // An object NAMED NAME, or whose text is NAME or {NAME}, takes the NAME column.
                if (Same(o.Name, col) || Same(o.Name, "{" + col + "}") || Same(o.Text, col) || Same(o.Text, "{" + col + "}"))
                    return col;
            }
            return "";
        }

        void RefreshObjects()
        {
            try
            {
                // The "All pages" tick decides whether the listing spans every page.
                var found = CorelHost.ListTextObjects(app, chkAll.IsChecked == true);
                // Links and ticks are carried over by object id, so a refresh keeps what the user
                // chose for objects that are still there.
                var previous = new Dictionary<int, ObjRow>();
                foreach (var o in objs) previous[o.Id] = o;

                objs.Clear();
                foreach (var f in found)
                {
                    var row = new ObjRow
                    {
                        Id = f.Id,
                        Page = f.PageName.Length > 0 ? f.PageName : f.PageIndex.ToString(),
                        Name = f.Name,
                        Text = f.Text
                    };
                    ObjRow old;
                    if (previous.TryGetValue(f.Id, out old))
                    {
                        row.Column = old.Column;            // keep what the user picked
                        row.Use = old.Use;
                    }
                    else
                    {
                        // Objects seen for the first time get a guessed column and are ticked only
                        // if the guess found one.
                        row.Column = GuessColumn(row);
                        row.Use = row.Column.Length > 0;
                    }
                    // Only the first sighting is kept, so texts written by Apply or Export are
                    // never recorded as originals.
                    if (!original.ContainsKey(f.Id)) original[f.Id] = f.Text;   // first sighting = the document as it is now
                    objs.Add(row);
                }
                int linked = objs.Count(o => o.Use);
                Say(objs.Count + " text objects in CorelDRAW, " + linked + " linked to a column.");
            }
            catch (HostError e) { objs.Clear(); Say(e.Message); }
            catch (Exception e) { objs.Clear(); Say("Could not read CorelDRAW: " + e.Message); }
        }

        // {objid -> value} for one CSV row.
        Dictionary<int, string> MapFor(DataRowView row)
        {
            // Objects are skipped if unticked, unlinked, or linked to a column the current table
            // no longer has.
            var map = new Dictionary<int, string>();
            foreach (var o in objs)
            {
                if (!o.Use || string.IsNullOrEmpty(o.Column)) continue;
                if (!table.Columns.Contains(o.Column)) continue;
                // Convert.ToString turns a DBNull cell into an empty string, so blank cells clear
                // the linked text.
                map[o.Id] = Convert.ToString(row[o.Column]);
            }
            return map;
        }

        DataRowView SelectedRow()
        {
            // Commits pending edits so the row used reflects what is shown in the grid.
            csvGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var drv = csvGrid.SelectedItem as DataRowView;
            // With nothing selected the first row of the view is used; an empty table gives null.
            if (drv == null && table.DefaultView.Count > 0) drv = table.DefaultView[0];
            return drv;
        }

        void ApplyRow()
        {
            var row = SelectedRow();
            if (row == null) { ConfirmDialog.Info("Apply", "The CSV has no rows. Open or paste a roster first."); return; }
            var map = MapFor(row);
            if (map.Count == 0)
            {
                ConfirmDialog.Info("Apply", "No text object is linked to a CSV column. Tick Use and pick a column on the right, or name a Corel text object like a column (NAME).");
                return;
            }
            try
            {
                List<int> gone;
                // The returned count is the number of objects written, and gone receives the ids
                // that were not found in the document.
                int n = CorelHost.SetTexts(app, map, chkAll.IsChecked == true, out gone);
                // Refreshing shows the new text in the object grid.
                RefreshObjects();
                // For example, n = 1 with two ids gone gives "Applied the row to 1 text object  ·
                // 2 no longer in the document."
                Say("Applied the row to " + n + " text object" + (n == 1 ? "" : "s") +
                    (gone.Count > 0 ? "  ·  " + gone.Count + " no longer in the document." : "."));
            }
            catch (HostError e) { ConfirmDialog.Info("Apply", e.Message); }
            catch (Exception e) { ConfirmDialog.Info("Apply failed", e.GetType().Name + ": " + e.Message); }
        }

        // Put every linked object back to the text it had when this window first saw it.
        void RestoreOriginal()
        {
            // Only ticked objects are restored, each to the text recorded the first time it was
            // seen.
            var map = new Dictionary<int, string>();
            foreach (var o in objs)
                if (o.Use && original.ContainsKey(o.Id)) map[o.Id] = original[o.Id];
            if (map.Count == 0) { Say("Nothing to restore."); return; }
            try
            {
                List<int> gone;
                int n = CorelHost.SetTexts(app, map, chkAll.IsChecked == true, out gone);
                RefreshObjects();
                Say("Restored the original text of " + n + " object" + (n == 1 ? "" : "s") + ".");
            }
            catch (Exception e) { ConfirmDialog.Info("Restore failed", e.Message); }
        }

        // ===================== Export =====================

        // One PNG per CSV row: write the row, export the page, next row.
        static string FileSafe(string s)
        {
            // Characters not allowed in file names become '_', and the result is cut to 40
            // characters, so "A/B" becomes "A_B".
            var sb = new System.Text.StringBuilder();
            char[] bad = Path.GetInvalidFileNameChars();
            foreach (char ch in (s ?? "").Trim()) sb.Append(Array.IndexOf(bad, ch) >= 0 ? '_' : ch);
            string r = sb.ToString();
            return r.Length > 40 ? r.Substring(0, 40) : r;
        }

        void ExportAll()
        {
            // Commits pending edits so the last typed value is exported too.
            csvGrid.CommitEdit(DataGridEditingUnit.Row, true);

            // Blank rows are skipped.
            var rows = new List<DataRowView>();
            foreach (DataRowView drv in table.DefaultView)
            {
                bool empty = true;
                foreach (DataColumn c in table.Columns)
                    if (Convert.ToString(drv[c.ColumnName]).Trim().Length > 0) { empty = false; break; }
                if (!empty) rows.Add(drv);
            }
            if (rows.Count == 0) { ConfirmDialog.Info("Export", "The CSV has no rows."); return; }
            // Checked before the save dialog, so the user picks no folder when nothing is linked.
            if (objs.Count(o => o.Use && !string.IsNullOrEmpty(o.Column)) == 0)
            {
                ConfirmDialog.Info("Export", "No text object is linked to a CSV column yet.");
                return;
            }

            var d = new Microsoft.Win32.SaveFileDialog { Title = "Choose where to save the PNGs", Filter = "PNG|*.png", FileName = "roster" };
            if (d.ShowDialog(this) != true) return;
            // Only the folder and the base name of the chosen file are used; each row gets its own
            // name.
            string dir = Path.GetDirectoryName(d.FileName);
            string stem = Path.GetFileNameWithoutExtension(d.FileName);
            // The first column's value is used to tag each file name.
            string first = table.Columns.Count > 0 ? table.Columns[0].ColumnName : "";

            if (!ConfirmDialog.Ask("Export every row",
                    "Each row is written into the linked text objects, the page is exported as a PNG, then the next row follows.",
                    new[] { rows.Count + " PNG files  ·  150 ppi", "Folder: " + dir },
                    "Your document is put back as it was when the export ends. This does not spend credits.",
                    "Start"))
                return;

            working = true;
            int done = 0;
            // Restore whatever each pass changed - the document goes back to how it was.
            var snapshot = MapFor(rows[0]);
            try
            {
                // The counter runs over non-blank rows only, so a skipped blank row does not use
                // up a number.
                for (int r = 0; r < rows.Count; r++)
                {
                    Say("Row " + (r + 1) + " of " + rows.Count + "...");
                    List<int> gone;
                    CorelHost.SetTexts(app, MapFor(rows[r]), chkAll.IsChecked == true, out gone);

                    string tag = first.Length > 0 ? FileSafe(Convert.ToString(rows[r][first])) : "";
                    // Row 3 with stem "roster" and first-column value "Smith" gives
                    // roster-003-Smith.png; a blank value gives roster-003.png.
                    string file = Path.Combine(dir, stem + "-" + (r + 1).ToString("000") + (tag.Length > 0 ? "-" + tag : "") + ".png");
                    // 150 is the resolution shown to the user as ppi in the confirmation.
                    CorelHost.ExportPage(app, file, 150);
                    // Counted only after the export call returns, so the "after N file(s)" message
                    // counts finished files.
                    done++;
                }
                Say("Exported " + done + " PNG" + (done == 1 ? "" : "s") + " to " + dir);
            }
            catch (HostError e) { ConfirmDialog.Info("Export stopped", "After " + done + " file(s): " + e.Message); }
            catch (Exception e) { ConfirmDialog.Info("Export stopped", "After " + done + " file(s): " + e.GetType().Name + ": " + e.Message); }
            finally
            {
                try
                {
                    var back = new Dictionary<int, string>();
                    // Runs whether the loop finished or stopped, writing back the recorded
                    // original for each id the passes wrote.
                    foreach (int id in snapshot.Keys) if (original.ContainsKey(id)) back[id] = original[id];
                    List<int> gone;
                    CorelHost.SetTexts(app, back, chkAll.IsChecked == true, out gone);
                }
                catch (Exception e) { ConfirmDialog.Info("Restore failed", "The document keeps the last row's text: " + e.Message); }
                // Cleared only after the restore attempt, so the window cannot be closed before
                // then.
                working = false;
                RefreshObjects();
            }
        }
    }
}
