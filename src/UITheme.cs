using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TordaVan.Patch.Client
{
    public static class UITheme
    {
        /// <summary>
        /// Sets each Image that the UI names to the UI's resource of the same name.
        /// </summary>
        public static void Update(UI ui)
        {
            foreach (var key in ui.Resources.Keys.OfType<string>())
            {
                if (ui.FindName(key) is Image image)
                    image.Source = ui.GetResource<ImageSource>(key);
            }
        }

        public static T GetResource<T>(ResourceDictionary resources, string key)
        {
            return resources[key] is T value ? value : default;
        }
    }
}
