/*
 * Stand-in for the maker's SDK (WPF part): loads the plugin's light or dark brushes into the
 * application's resources, when a WPF application exists. Create it only when a window is shown.
 */
using System.Windows;
using System.Windows.Media;

namespace Plugin.Sdk.Wpf.Services;

/// <summary>Loads theme resources for the plugin's windows.</summary>
public abstract class ResourceService
{
    /// <summary>True for the dark theme.</summary>
    protected abstract bool IsDarkTheme { get; }

    /// <summary>The loaded resources (null before <see cref="Load"/>).</summary>
    public ResourceDictionary Resources { get; private set; }

    /// <summary>Builds the theme's resources and merges them into the application's, if there is one.</summary>
    protected void Load()
    {
        var dark = IsDarkTheme;
        Resources = new ResourceDictionary
        {
            ["PluginBackgroundBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Colors.White),
            ["PluginForegroundBrush"] = new SolidColorBrush(dark ? Colors.White : Color.FromRgb(0x20, 0x20, 0x20)),
            ["PluginAccentBrush"] = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32)),
        };
        Application.Current?.Resources.MergedDictionaries.Add(Resources);
    }
}
