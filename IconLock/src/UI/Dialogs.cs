using IconLock.Core;

namespace IconLock.UI;

/// <summary>Themed confirmation and text prompt. Each counts itself as an open dialog while shown.</summary>
internal sealed class XDialog : Form
{
    private readonly Canvas _canvas;
    private readonly TextBox? _input;

    private XDialog(string title, string text, string? initial)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        KeyPreview = true;

        _canvas = new Canvas { Dock = DockStyle.Fill };
        Controls.Add(_canvas);
        float s = _canvas.S;
        var message = _canvas.Add(new Lbl(() => text, LabelStyle.Body) { Wrap = true, VAlign = StringAlignment.Near });
        bool ask = initial != null;
        var ok = _canvas.Add(new ActionBtn(() => Strings.T(ask ? "btn.ok" : "btn.yes"), null, BtnKind.Primary, () => Close(DialogResult.OK)));
        var cancel = _canvas.Add(new ActionBtn(() => Strings.T(ask ? "btn.cancel" : "btn.no"), null, BtnKind.Outline, () => Close(DialogResult.Cancel)));
        if (ask)
        {
            _input = new TextBox
            {
                Text = initial, BorderStyle = BorderStyle.FixedSingle, Font = new Font(Fonts.UiFamily, 11f),
                BackColor = Theme.P.Tile, ForeColor = Theme.P.Ink,
            };
            _input.SelectAll();
            _canvas.Controls.Add(_input);
        }

        float w = 420, textH;
        using (var g = CreateGraphics()) textH = Math.Max(20, message.MeasureHeight(g, w - 48));
        float y = 24 + textH + 16;
        _canvas.LayoutWidgets = (_, _) =>
        {
            message.Bounds = new RectangleF(24, 24, w - 48, textH);
            if (_input != null)
                _input.Bounds = new Rectangle((int)(24 * s), (int)(y * s), (int)((w - 48) * s), (int)(30 * s));
            float by = y + (_input != null ? 48 : 4);
            cancel.Bounds = new RectangleF(w - 24 - 110, by, 110, 38);
            ok.Bounds = new RectangleF(w - 24 - 230, by, 110, 38);
        };
        ClientSize = new Size((int)(w * s), (int)((y + (_input != null ? 48 : 4) + 38 + 24) * s));
    }

    private void Close(DialogResult result)
    {
        DialogResult = result;
        Close();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_input != null) _input.Focus(); else _canvas.Focus();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) Close(DialogResult.Cancel);
        else if (e.KeyCode == Keys.Enter && _input != null && _input.Focused) { e.SuppressKeyPress = true; Close(DialogResult.OK); }
    }

    private static DialogResult Run(XDialog dlg, Form? owner)
    {
        AppController.Current?.DialogOpening();
        try { return owner is { Visible: true } ? dlg.ShowDialog(owner) : dlg.ShowDialog(); }
        finally { AppController.Current?.DialogClosed(); }
    }

    public static bool Confirm(Form? owner, string text, string? title)
    {
        using var dlg = new XDialog(title ?? Strings.T("dlg.confirm"), text, null);
        return Run(dlg, owner) == DialogResult.OK;
    }

    /// <summary>The trimmed answer, or null when cancelled or left empty.</summary>
    public static string? Ask(Form? owner, string title, string initial)
    {
        using var dlg = new XDialog(title, title, initial);
        if (Run(dlg, owner) != DialogResult.OK) return null;
        var answer = dlg._input!.Text.Trim();
        return answer.Length > 0 ? answer : null;
    }
}

/// <summary>The backups of every profile, newest first; the chosen one is restored by the caller.</summary>
internal sealed class BackupsDialog : Form
{
    private readonly ListBox _list;
    private readonly List<BackupInfo> _backups;

    public BackupInfo? Chosen { get; private set; }

    public BackupsDialog(List<BackupInfo> backups)
    {
        _backups = backups;
        Text = Strings.T("backups.title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;

        var canvas = new Canvas { Dock = DockStyle.Fill };
        Controls.Add(canvas);
        float s = canvas.S;
        var title = canvas.Add(new Lbl(() => Strings.T("backups.title"), LabelStyle.Title));
        var none = canvas.Add(new Lbl(() => Strings.T("backups.none"), LabelStyle.Muted) { Visible = backups.Count == 0 });
        var restore = canvas.Add(new ActionBtn(() => Strings.T("btn.restoreBackup"), "\uE777", BtnKind.Primary, Choose) { Enabled = backups.Count > 0 });
        var close = canvas.Add(new ActionBtn(() => Strings.T("btn.close"), null, BtnKind.Outline, Close));
        _list = new ListBox
        {
            BorderStyle = BorderStyle.None, IntegralHeight = false, Visible = backups.Count > 0,
            BackColor = Theme.P.Tile, ForeColor = Theme.P.Ink, Font = new Font(Fonts.UiFamily, 10f),
        };
        foreach (var b in backups)
            _list.Items.Add(Strings.F("backups.item", b.CreatedUtc.ToLocalTime().ToString("d MMM yyyy HH:mm"), b.ProfileName, b.LayoutCount, b.IconCount));
        if (backups.Count > 0) _list.SelectedIndex = 0;
        _list.DoubleClick += (_, _) => Choose();
        canvas.Controls.Add(_list);

        const float w = 560, h = 420;
        canvas.LayoutWidgets = (_, _) =>
        {
            title.Bounds = new RectangleF(24, 20, w - 48, 28);
            none.Bounds = new RectangleF(24, 60, w - 48, 24);
            _list.Bounds = new Rectangle((int)(24 * s), (int)(60 * s), (int)((w - 48) * s), (int)((h - 60 - 86) * s));
            close.Bounds = new RectangleF(w - 24 - 120, h - 62, 120, 38);
            restore.Bounds = new RectangleF(w - 24 - 260, h - 62, 130, 38);
        };
        ClientSize = new Size((int)(w * s), (int)(h * s));
    }

    private void Choose()
    {
        if (_list.SelectedIndex < 0) return;
        Chosen = _backups[_list.SelectedIndex];
        DialogResult = DialogResult.OK;
        Close();
    }
}
