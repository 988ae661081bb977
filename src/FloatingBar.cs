/*
 * The floating toolbar of the user interface script: a logo that folds and unfolds the bar, a row
 * of glyph buttons the script adds by number, and a close button at the right end. It floats over
 * the game without taking focus, can be dimmed, made click-through, and dragged by its edge. Button
 * clicks and the global hotkeys registered for the same numbers raise Pressed with that number.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class FloatingBar : ThanksForm {
    [DllImport("user32.dll")]
    static extern bool RegisterHotKey(IntPtr window, int id, int modifiers, int key);

    const int Cell = 34;
    public event Action<int> Pressed;
    public readonly Button CloseButton = new BarButton { Glyph = "Cancel" };
    readonly Button logo = new BarButton { Glyph = "GlobalNavigationButton" };
    readonly Image logoImage, foldedImage;
    readonly List<Button> buttons = new List<Button>();
    /// <summary>
    /// The unfolded client size, kept while the bar is folded.
    /// </summary>
    Size expanded;
    bool dimmed;
    Point grab;

    public bool Folded { get; private set; }
    public bool InteractiveMode { get; private set; } = true;
    public Rectangle ScreenBounds { get { return OwnWindowRect.Get(Handle); } }
    public bool Dimmed { get { return dimmed; } set { dimmed = value; Opacity = value ? 0.4 : 0.95; } }

    public FloatingBar(byte[] logoPng, byte[] foldedPng) {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual; BackColor = Color.FromArgb(32, 32, 36); Opacity = 0.95;
        if (logoPng != null) logoImage = Image.FromStream(new MemoryStream(logoPng));
        if (foldedPng != null) foldedImage = Image.FromStream(new MemoryStream(foldedPng));
        ShowLogo(logoImage);
        logo.Click += delegate { Fold(!Folded); };
        Controls.Add(logo); Controls.Add(CloseButton);
        Arrange();
    }

    public BarButton AddButton(int id, string glyph, string tip) {
        BarButton button = new BarButton { Glyph = glyph };
        new ToolTip().SetToolTip(button, tip);
        button.Click += delegate { Raise(id); };
        buttons.Add(button); Controls.Add(button);
        Arrange();
        return button;
    }

    /// <summary>
    /// Registers a global hotkey; its presses raise Pressed with id, as the button of that number does.
    /// </summary>
    public void AddHotKey(int id, Keys key) {
        int modifiers = ((key & Keys.Alt) != 0 ? 1 : 0) | ((key & Keys.Control) != 0 ? 2 : 0) | ((key & Keys.Shift) != 0 ? 4 : 0);
        RegisterHotKey(Handle, id, modifiers, (int)(key & Keys.KeyCode));
    }

    void Raise(int id) { Action<int> handler = Pressed; if (handler != null) handler(id); }

    void ShowLogo(Image image) { logo.Image = image; logo.Text = image == null ? logo.Text : ""; }

    /// <summary>
    /// Lays the buttons out left to right after the logo, the close button last at the
    /// right edge.
    /// </summary>
    void Arrange() {
        int x = 1;
        logo.SetBounds(x, 1, Cell, Cell); x += Cell;
        foreach (Button button in buttons) { button.SetBounds(x, 1, Cell, Cell); x += Cell; }
        ClientSize = new Size(x + Cell + 1, Cell + 2);
        CloseButton.SetBounds(ClientSize.Width - Cell - 1, 1, Cell, Cell);
    }

    /// <summary>
    /// Folding leaves only the logo and turns eye-dim off; unfolding restores the size the bar had.
    /// </summary>
    public void Fold(bool fold) {
        if (fold == Folded) return;
        Folded = fold;
        if (fold) {
            expanded = ClientSize;
            Dimmed = false;
            foreach (Button button in buttons) button.Hide();
            CloseButton.Hide();
            ShowLogo(foldedImage ?? logoImage);
            ClientSize = new Size(Cell + 2, Cell + 2);
        } else {
            foreach (Button button in buttons) button.Show();
            CloseButton.Show();
            ShowLogo(logoImage);
            ClientSize = expanded;
        }
    }

    /// <summary>
    /// Off makes the bar click-through, so the mouse reaches the game beneath it.
    /// </summary>
    public void SetInteractive(bool on) { InteractiveMode = on; UpdateStyles(); }

    protected override CreateParams CreateParams {
        get {
            CreateParams p = base.CreateParams;
            p.ExStyle |= 0x00000080 | 0x08000000;                      // tool window, no activation
            if (!InteractiveMode) p.ExStyle |= 0x00080000 | 0x00000020; // layered, transparent to the mouse
            return p;
        }
    }

    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); AiDwm.Round(Handle); }

    protected override void WndProc(ref Message m) {
        if (m.Msg == 0x0312) Raise((int)m.WParam);                      // WM_HOTKEY
        base.WndProc(ref m);
    }

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); grab = e.Location; }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (e.Button == MouseButtons.Left) Location = new Point(Location.X + e.X - grab.X, Location.Y + e.Y - grab.Y);
    }
}

/// <summary>
/// A flat toolbar button that shows the Segoe MDL2 Assets glyph of its name.
/// </summary>
public class BarButton : Button {
    static readonly Dictionary<string, char> Glyphs = new Dictionary<string, char> {
        { "Play", '\uE768' }, { "Pause", '\uE769' }, { "Camera", '\uE722' }, { "SelectAll", '\uE8B3' },
        { "Megaphone", '\uE789' }, { "FontSize", '\uE8D2' }, { "ClosedCaption", '\uE7F0' }, { "Page", '\uE7C3' },
        { "View", '\uE890' }, { "TouchPointer", '\uE7C9' }, { "Sync", '\uE895' }, { "Heart", '\uEB51' },
        { "Refresh", '\uE72C' }, { "Cancel", '\uE711' }, { "GlobalNavigationButton", '\uE700' }
    };
    string glyph;

    public BarButton() {
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; ForeColor = Color.White;
        Font = new Font("Segoe MDL2 Assets", 12f); TabStop = false;
    }

    public string Glyph { get { return glyph; } set { glyph = value; Text = Glyphs[value].ToString(); } }
}
