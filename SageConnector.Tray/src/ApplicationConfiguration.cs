#if NETFRAMEWORK
namespace SageConnector.Tray;

/// <summary>
/// What the WinForms source generator writes on .NET 6 and later, for the .NET Framework build.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
#endif
