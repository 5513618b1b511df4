/*
 * Starts the client: the main window, for both sharing and helping.
 */
namespace ZdalnaPomoc.Klient;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new OknoGlowne());
    }
}
