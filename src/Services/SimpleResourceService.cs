/*
 * Loads the shared WPF resources when constructed and always reports a light theme.
 */
using Plugin.Sdk.Wpf.Services;

namespace Plugin.App.Services
{
    public class SimpleResourceService : ResourceService
    {
        public SimpleResourceService()
        {
            Load();
        }

        protected override bool IsDarkTheme => false;
    }
}
