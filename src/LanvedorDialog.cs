/*
 * Builds a borderless, always-on-top modal dialog in the program's dark colours and returns which
 * button closed it. The constructor stacks a header with icon and title, a message label whose
 * height comes from measuring the text, and a right-aligned button row. Fragen and Melden each
 * create one, show it modally and dispose it. The Yes button sets Yes; the No button and Escape
 * set No. The static colours are shared with other windows; CloudFenster uses Hg as its
 * background.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SelteNor;

/// <summary>Ein randloses Dialogfenster in der dunklen Optik des Programms: blau auf schwarz.</summary>
internal sealed class LanvedorDialog : Form
{
    internal static readonly Color Hg = Color.FromArgb(7, 13, 22);
    internal static readonly Color Flaeche = Color.FromArgb(12, 22, 36);
    internal static readonly Color Flaeche2 = Color.FromArgb(19, 34, 58);
    private static readonly Color Linie = Color.FromArgb(31, 53, 84);
    internal static readonly Color Text1 = Color.FromArgb(232, 241, 255);
    internal static readonly Color Text2 = Color.FromArgb(143, 166, 196);
    internal static readonly Color Haupt = Color.FromArgb(30, 127, 214);
    internal static readonly Color Gefahr = Color.FromArgb(255, 77, 109);
    internal static readonly Color Akzent = Color.FromArgb(24, 200, 255);

    private Point zieh;

    private LanvedorDialog(string titel, string text, string ja, string nein, bool gefahr)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        TopMost = true;
        KeyPreview = true;
        BackColor = Hg;
        ForeColor = Text1;
        Font = new Font("Segoe UI", 10.5f);
        Text = titel;
        Icon = Programm.Symbol();
        AutoScaleMode = AutoScaleMode.Dpi;
        // The 1 px padding leaves a strip of bare form around the inner panel, and OnPaint draws
        // the border line in that strip.
        Padding = new Padding(1);

        var innen = new Panel { Dock = DockStyle.Fill, BackColor = Flaeche, Padding = new Padding(26, 18, 26, 18) };
        Controls.Add(innen);

        var kopf = new Panel { Dock = DockStyle.Top, Height = 46 };
        var bild = new PictureBox
        {
            Image = Programm.Symbol().ToBitmap(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(32, 32),
            Location = new Point(0, 6),
        };
        var titelzeile = new Label
        {
            Text = titel,
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 13f),
            ForeColor = Text1,
            Location = new Point(44, 9),
        };
        kopf.Controls.Add(bild);
        kopf.Controls.Add(titelzeile);

        var nachricht = new Label
        {
            Text = text,
            Dock = DockStyle.Top,
            ForeColor = Text2,
            AutoSize = false,
            // Oben und unten etwas Luft um den Text.
            Padding = new Padding(0, 10, 0, 10),
        };
        using (var g = CreateGraphics())
        {
            var maß = g.MeasureString(text, Font, 400);
            // Höhe des Textes bei 400 px Breite, dazu 24 px Luft.
            nachricht.Height = (int)Math.Ceiling(maß.Height) + 24;
        }

        // With right-to-left flow, the first button added (Yes) sits at the right edge and No sits
        // to its left.
        var leiste = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 8, 0, 0),
        };
        var jaKnopf = Knopf(ja, gefahr ? Gefahr : Haupt, true);
        jaKnopf.Click += (_, _) => { DialogResult = DialogResult.Yes; Close(); };
        leiste.Controls.Add(jaKnopf);
        if (nein is not null)
        {
            var neinKnopf = Knopf(nein, Flaeche2, false);
            neinKnopf.Click += (_, _) => { DialogResult = DialogResult.No; Close(); };
            leiste.Controls.Add(neinKnopf);
            // When nein is null there is no cancel button, but the KeyDown handler below still
            // closes with No on Escape.
            CancelButton = neinKnopf;
        }
        // Der breiteste Knopf gibt die Breite: der Knopftext wird mit den 36 px
        // seiner eigenen Polsterung gemessen, nicht mit festen 110.
        int knopfbreite = leiste.Controls.Cast<Control>()
            .Max(c => TextRenderer.MeasureText(c.Text, c.Font).Width + 36);
        foreach (Control c in leiste.Controls)
        {
            // Example: a label measuring 60 px gives 96, which is raised to 110; a label measuring
            // 100 px gives 136 for every button.
            c.Width = Math.Max(110, knopfbreite);
            c.Margin = new Padding(10, 0, 0, 0);
        }
        AcceptButton = jaKnopf;

        // Later-added controls are docked first, so the header added after the message takes the
        // top edge and the message sits below it; the button row added last claims the bottom.
        innen.Controls.Add(nachricht);
        innen.Controls.Add(kopf);
        innen.Controls.Add(leiste);
        // A 60 px message height gives a 470 × 238 client area.
        ClientSize = new Size(470, 64 + nachricht.Height + 46 + 22);
        // Auf jeder Fläche ziehbar, auch am Text: der liegt im Etikett,
        // bei dem ein MouseDown am Fenster daneben vorbeigeht.
        foreach (var platte in new Control[] { kopf, titelzeile, bild, innen, nachricht })
        {
            // zieh holds the press point inside the pressed control, and each move shifts the
            // window by the offset from it, so the grabbed point stays under the cursor.
            platte.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) zieh = e.Location; };
            platte.MouseMove += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                    Location = new Point(Location.X + e.X - zieh.X, Location.Y + e.Y - zieh.Y);
            };
        }
        // KeyPreview lets this handler see Escape even while a button has focus, including in
        // one-button notices.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.No; Close(); } };
    }

    internal static Button Knopf(string text, Color farbe, bool haupt)
    {
        var b = new Button
        {
            Text = text,
            Height = 34,
            FlatStyle = FlatStyle.Flat,
            BackColor = farbe,
            ForeColor = haupt ? Color.White : Text1,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI Semibold", 10f),
            UseVisualStyleBackColor = false,
        };
        b.FlatAppearance.BorderColor = haupt ? farbe : Linie;
        // The main button lightens its own colour by 15 % on hover, while the secondary button
        // turns the line colour.
        b.FlatAppearance.MouseOverBackColor = haupt ? ControlPaint.Light(farbe, 0.15f) : Linie;
        b.FlatAppearance.BorderSize = 1;
        // Der Knopf mit dem Fokus bekommt einen hellen Rand.
        b.GotFocus += (_, _) => b.FlatAppearance.BorderColor = Akzent;
        // This restores the border set above, undoing the accent from GotFocus.
        b.LostFocus += (_, _) => b.FlatAppearance.BorderColor = haupt ? farbe : Linie;
        return b;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Linie);
        // DrawRectangle also covers the right and bottom edges, so Width - 1 and Height - 1 keep
        // the line inside the window.
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }

    // Schatten unter dem randlosen Fenster (CS_DROPSHADOW).
    protected override CreateParams CreateParams
    {
        get { var p = base.CreateParams; p.ClassStyle |= 0x20000; return p; }
    }

    /// <summary>Fragt mit einem modalen Dialog in der Programmoptik.</summary>
    public static bool Fragen(string text, string ja, string nein, bool gefahr = false)
    {
        using var d = new LanvedorDialog("SelteNor", text, ja, nein, gefahr);
        // Only Yes returns true, so closing by No, Escape or any other path counts as a refusal.
        return d.ShowDialog() == DialogResult.Yes;
    }

    /// <summary>Ein Hinweisfenster ohne Frage.</summary>
    public static void Melden(string text, bool fehler = false)
    {
        // With nein null only the OK button exists; fehler paints it in the danger colour.
        using var d = new LanvedorDialog("SelteNor", text, "OK", null, fehler);
        d.ShowDialog();
    }
}
