/*
 * A Windows Forms window lets an administrator edit the list of client addresses allowed to use
 * the AI server, and shows which clients used it recently. Typed entries go through
 * AllowList.Normalize before they enter the list box. The box contents are compared with the
 * snapshot in _saved to decide whether there are unsaved changes. LoadAsync runs when the window
 * is first shown and on refresh: it replaces the list with Server.LoadAllowed, queries the engine
 * state and fills the recent-clients view. Save writes the list through Server.SaveAllowed, and
 * every list change ends in UpdateDirty, which also refreshes the recent-clients marks.
 */
using System.Net.NetworkInformation;
using AiWorker.Core.Network;

namespace AiWorker.ServerConsole;

/// <summary>
/// Konsola serwera AI: zarządza listą komputerów, które mogą przesyłać maile do analizy.
/// Niewielkie okno bez pasków narzędzi – dla administratora informatycznego od serwerów.
/// Nie pokazuje żadnych prywatnych danych z analiz – tylko adresy IP i liczniki.
/// </summary>
internal sealed class ConsoleForm : Form
{
    /// <summary>
    /// Filled by LoadAsync with three lines: engine and service state, the server's addresses, and
    /// the installed models.
    /// </summary>
    private readonly Label _status = new() { AutoSize = true, Padding = new Padding(0, 0, 0, 6) };
    /// <summary>
    /// Holds normalized entries as strings; their order matters because the unsaved-changes check
    /// compares sequences, not sets.
    /// </summary>
    private readonly ListBox _allowed = new() { SelectionMode = SelectionMode.MultiExtended, IntegralHeight = false, Dock = DockStyle.Fill };
    /// <summary>
    /// Cleared only after a successful normalize, so a rejected entry stays in the box for
    /// correction.
    /// </summary>
    private readonly TextBox _input = new() { Width = 260, PlaceholderText = "np. 192.168.1.25 lub 192.168.1.0/24" };
    private readonly Label _inputError = new() { AutoSize = true, ForeColor = Color.Firebrick };
    /// <summary>
    /// The fourth column ("Na liście") is written only by MarkRecent, never when rows are created.
    /// </summary>
    private readonly ListView _recent = new() { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false };
    /// <summary>
    /// Enabled doubles as the unsaved-changes flag read by the FormClosing handler.
    /// </summary>
    private readonly Button _save = new() { Text = "Zapisz zmiany", AutoSize = true, Enabled = false };
    private readonly Label _footer = new() { AutoSize = true };
    /// <summary>
    /// The list as last loaded or successfully saved; it stays empty until the first LoadAsync.
    /// </summary>
    private List<string> _saved = new();

    public ConsoleForm()
    {
        Text = "AI Workplace Assistant – Serwer AI";
        Font = new Font("Segoe UI", 9.5f);
        Size = new Size(820, 720);
        MinimumSize = new Size(700, 600);                   // skalowalne okno, ale z sensownym minimum
        StartPosition = FormStartPosition.CenterScreen;
        // If icon extraction throws, the exception is swallowed and the window keeps its default
        // icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { /* opcjonalnie */ }

        // Układ korzystający z całej przestrzeni – żadnych twardo podanych rozmiarów.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 4 };
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));        // status
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 60));     // lista dozwolonych – najważniejsza
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 40));     // dziennik ruchu
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));        // przyciski dolne
        Controls.Add(root);
        root.Controls.Add(_status, 0, 0);

        // --- Lista dozwolonych + dodawanie ---
        var allowedGroup = new GroupBox { Text = "Komputery, które mogą przesyłać maile do analizy (Zapora Windows)", Dock = DockStyle.Fill, Padding = new Padding(10) };
        // The list fills the stretching first column and the remove button sits in the auto-sized
        // second column; rows are the add controls, the list and the hint label.
        var allowedLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
        allowedLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        allowedLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        allowedLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        allowedLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        allowedLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var addRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill };
        var addBtn = new Button { Text = "Dodaj", AutoSize = true };
        var subnetBtn = new Button { Text = "Dodaj całą podsieć lokalną", AutoSize = true };
        addRow.Controls.AddRange(new Control[] { new Label { Text = "Adres, podsieć lub zakres:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, _input, addBtn, subnetBtn, _inputError });
        allowedLayout.Controls.Add(addRow, 0, 0);
        allowedLayout.SetColumnSpan(addRow, 2);
        allowedLayout.Controls.Add(_allowed, 0, 1);
        var listBtns = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill };
        var removeBtn = new Button { Text = "Usuń zaznaczone", AutoSize = true };
        listBtns.Controls.Add(removeBtn);
        allowedLayout.Controls.Add(listBtns, 1, 1);
        allowedLayout.Controls.Add(new Label
        {
            AutoSize = true,
            ForeColor = Color.DimGray,
            MaximumSize = new Size(740, 0),
            Text = "Przykłady: 192.168.1.25 (jeden komputer) · 192.168.1.0/24 (podsieć) · 192.168.1.10-192.168.1.60 (zakres) · LocalSubnet (komputery z tej samej podsieci co serwer). " +
                   "Silnik AI nie wymaga logowania – dostęp ogranicza tylko ta lista.",
        }, 0, 2);
        allowedGroup.Controls.Add(allowedLayout);
        root.Controls.Add(allowedGroup, 0, 1);

        // --- Dziennik – dla informacji: które komputery ostatnio korzystały ---
        var recentGroup = new GroupBox { Text = "Komputery, które ostatnio korzystały z serwera (dziennik silnika)", Dock = DockStyle.Fill, Padding = new Padding(10) };
        var recentLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        recentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        recentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _recent.Columns.Add("Adres IP", 180);
        _recent.Columns.Add("Ostatnia analiza", 170);
        _recent.Columns.Add("Zapytań", 90);
        _recent.Columns.Add("Na liście", 260);
        recentLayout.Controls.Add(_recent, 0, 0);
        var addFromRecent = new Button { Text = "Dodaj zaznaczony do listy", AutoSize = true };
        recentLayout.Controls.Add(addFromRecent, 1, 0);
        recentGroup.Controls.Add(recentLayout);
        root.Controls.Add(recentGroup, 0, 2);

        // --- Przyciski dolne ---
        var bottom = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        var refreshBtn = new Button { Text = "Odśwież", AutoSize = true };
        var closeBtn = new Button { Text = "Zamknij", AutoSize = true };
        bottom.Controls.AddRange(new Control[] { _save, refreshBtn, closeBtn, _footer });
        root.Controls.Add(bottom, 0, 3);

        // --- Zdarzenia ---
        addBtn.Click += (_, _) => AddEntry(_input.Text);
        // SuppressKeyPress keeps the Enter keystroke from reaching the text box after it has
        // triggered the add.
        _input.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; AddEntry(_input.Text); } };
        // Goes through the same normalize and duplicate check as typed input.
        subnetBtn.Click += (_, _) => AddEntry("LocalSubnet");
        removeBtn.Click += (_, _) =>
        {
            // The selection is copied first because removing items changes SelectedItems while it
            // is being enumerated.
            foreach (var item in _allowed.SelectedItems.Cast<string>().ToList()) _allowed.Items.Remove(item);
            UpdateDirty();
        };
        addFromRecent.Click += (_, _) =>
        {
            // A row's Text is its first column, the IP; each selected row is validated separately,
            // so one rejected row only sets the error label.
            foreach (ListViewItem it in _recent.SelectedItems) AddEntry(it.Text);
        };
        _save.Click += (_, _) => Save();
        refreshBtn.Click += async (_, _) => await LoadAsync();
        closeBtn.Click += (_, _) => Close();
        FormClosing += (_, e) =>
        {
            // Asks only while there are unsaved changes; any answer other than Yes cancels
            // closing.
            if (_save.Enabled && MessageBox.Show(this,
                    "Lista dozwolonych komputerów nie została zapisana. Zamknąć bez zapisywania?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                e.Cancel = true;
        };
        // Loading waits for Shown so the window is visible before the engine query is awaited.
        Shown += async (_, _) => await LoadAsync();
    }

    /// <summary>Walidacja: pojedynczy IP, podsieć w CIDR (np. 192.168.1.0/24), zakres od x do y
    /// lub „LocalSubnet" (wszystkie komputery z tej samej podsieci co serwer). Bez duplikatów.</summary>
    private void AddEntry(string text)
    {
        var r = AllowList.Normalize(text);
        if (!r.Ok) { _inputError.Text = r.Error; return; }
        _inputError.Text = "";
        // The case-insensitive check makes re-adding "localsubnet" a no-op when "LocalSubnet" is
        // listed; a duplicate still clears the input.
        if (!_allowed.Items.Cast<string>().Contains(r.Value, StringComparer.OrdinalIgnoreCase))
            _allowed.Items.Add(r.Value);
        _input.Clear();
        UpdateDirty();
    }

    private void UpdateDirty()
    {
        var current = _allowed.Items.Cast<string>().ToList();
        // Order-sensitive: with saved [A, B], removing A and adding it back gives [B, A], which
        // counts as changed.
        _save.Enabled = !current.SequenceEqual(_saved, StringComparer.OrdinalIgnoreCase);
        // Blanks the footer when clean, which would also erase a save confirmation; Save therefore
        // sets its message afterwards.
        _footer.Text = _save.Enabled ? "Masz niezapisane zmiany." : "";
        MarkRecent();
    }

    private void Save()
    {
        var items = _allowed.Items.Cast<string>().ToList();
        // An empty list is refused before Server.SaveAllowed is called.
        if (items.Count == 0)
        {
            MessageBox.Show(this, "Lista jest pusta – żaden komputer nie mógłby korzystać z serwera. Dodaj co najmniej jeden adres.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // SaveAllowed returns null on success or an error message; on failure _saved is unchanged,
        // so the form stays dirty.
        var error = Server.SaveAllowed(items);
        if (error != null) { MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        // items is a fresh copy made by ToList, so later edits to the list box do not alter the
        // snapshot.
        _saved = items;
        UpdateDirty();
        // Written after UpdateDirty, which would otherwise clear this text.
        _footer.Text = $"✓ Zapisano {DateTime.Now:HH:mm:ss} – zmiana działa od razu, bez restartu usług.";
    }

    /// <summary>Pobiera aktualny stan: silnik, ostatnie komputery, zapis.</summary>
    private async Task LoadAsync()
    {
        UseWaitCursor = true;
        // Reloading replaces the list box contents, so edits not yet saved are dropped without a
        // prompt.
        _saved = Server.LoadAllowed();
        _allowed.Items.Clear();
        foreach (var a in _saved) _allowed.Items.Add(a);
        // A null version is shown as the engine not responding.
        var (version, models) = await Server.EngineAsync();
        // With no addresses found, the machine name is shown in their place.
        var serverAddresses = Server.ServerAddresses();
        _status.Text =
            $"Silnik AI: {(version == null ? "nie odpowiada ✗" : "działa ✓ (wersja " + version + ")")}   ·   port {Server.Port}   " +
            $"·   usługi: silnik {Server.ServiceState("AIWA.Server.Engine")}, aktualizacje {Server.ServiceState("AIWA.Server.Updater")}\n" +
            $"Adres tego serwera do wpisania na stanowiskach: {(serverAddresses.Count == 0 ? Environment.MachineName : string.Join(", ", serverAddresses))}  (lub nazwa: {Environment.MachineName})\n" +
            $"Modele: {(models.Count == 0 ? "brak – pobierają się w tle po instalacji" : string.Join(", ", models))}";

        _recent.Items.Clear();
        // A default timestamp leaves the date column empty, which also keeps MarkRecent from
        // marking that row.
        foreach (var (ip, last, count) in Server.RecentClients())
            _recent.Items.Add(new ListViewItem(new[] { ip, last == default ? "" : last.ToString("dd.MM.yyyy HH:mm"), count.ToString(), "" }));
        // The placeholder row keeps an empty log from looking like a blank control.
        if (_recent.Items.Count == 0)
            _recent.Items.Add(new ListViewItem(new[] { "(jeszcze brak)", "", "", "" }));
        // Called after the rows exist so MarkRecent can mark them; right after a load the list
        // equals _saved, so saving is disabled.
        UpdateDirty();
        UseWaitCursor = false;
    }

    private void MarkRecent()
    {
        // Each call checks every recent row against every current entry, so it runs on each add,
        // remove, save and load.
        var current = _allowed.Items.Cast<string>().ToList();
        foreach (ListViewItem it in _recent.Items)
        {
            // Only rows with a last-analysis date get a mark, so the "(jeszcze brak)" placeholder
            // and clients with a default timestamp keep the column empty. An exact,
            // case-insensitive match shows "tak"; a row covered by a subnet, range or LocalSubnet
            // entry gets the subnet/range label, and every other dated row "nie".
            if (it.SubItems.Count > 3 && it.SubItems[1].Text.Length > 0)
                it.SubItems[3].Text = current.Contains(it.Text, StringComparer.OrdinalIgnoreCase) ? "tak" : current.Any(a => AllowList.Covers(a, it.Text)) ? "przez podsieć/zakres" : "nie";
        }
    }
}
