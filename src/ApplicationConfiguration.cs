/*
 * Enables Windows Forms visual styles and GDI-based TextRenderer text drawing by default.
 */
using System.Windows.Forms;

namespace CalvoVex;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
