using System.Windows;

namespace TordaVan.Patch.Client
{
    public partial class App : Application
    {
        private void OnStartup(object sender, StartupEventArgs e)
        {
            // The UI copies these application resources into its window, so it is made here,
            // once the App exists.
            new PatchClient().Start();
        }
    }
}
