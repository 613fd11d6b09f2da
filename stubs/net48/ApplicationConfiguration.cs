// Stands in for the ApplicationConfiguration class that the SDK generates for Windows Forms
// projects on .NET 6 and later; net48 builds do not get it.
namespace TallyConnector;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
