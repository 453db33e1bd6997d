/*
 * Supplies dark colours to the WinForms professional menu renderer, so drop-downs get a flat
 * surface, a line-coloured border and a blue selection with an accent outline.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SelteNor;

/// <summary>
/// Das Menüfenster in den Farben des LANVEDOR-Desktops.
/// </summary>
internal sealed class LanvedorMenueFarben : ProfessionalColorTable
{
    private static readonly Color Flaeche = Color.FromArgb(12, 22, 36);
    private static readonly Color Linie = Color.FromArgb(31, 53, 84);
    private static readonly Color Wahl = Color.FromArgb(19, 50, 80);

    public override Color ToolStripDropDownBackground => Flaeche;
    /// <summary>
    /// Begin, middle and end share one colour, so the image margin shows no gradient.
    /// </summary>
    public override Color ImageMarginGradientBegin => Flaeche;
    public override Color ImageMarginGradientMiddle => Flaeche;
    public override Color ImageMarginGradientEnd => Flaeche;
    public override Color MenuBorder => Linie;
    public override Color MenuItemBorder => LanvedorDialog.Akzent;
    public override Color MenuItemSelected => Wahl;
    public override Color MenuItemSelectedGradientBegin => Wahl;
    public override Color MenuItemSelectedGradientEnd => Wahl;
    public override Color SeparatorDark => Linie;
    /// <summary>
    /// The light half of each separator matches the background, so only the dark line shows.
    /// </summary>
    public override Color SeparatorLight => Flaeche;
}
