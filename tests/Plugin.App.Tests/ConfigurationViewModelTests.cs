using System;
using System.Reactive.Linq;
using Plugin.App.Models.Client;
using Plugin.App.Wpf.ViewModels;
using Xunit;

namespace Plugin.App.Tests;

/// <summary>
/// The configuration window's rule, without WPF: only a valid host name is saved.
/// </summary>
public class ConfigurationViewModelTests
{
    [Fact]
    public void Save_TakesOnlyAValidHostAndKeepsTheTerminalIds()
    {
        PluginConfiguration saved = null;
        var current = new PluginConfiguration { HostName = "api.test", MessageBusPort = 5672, TerminalId = Guid.NewGuid() };
        // Only the third argument is used here: the save callback, which captures the
        // configuration the command passes out.
        var viewModel = new ConfigurationViewModel(null, current, x => saved = x, null) { HostName = "http://" };

        Assert.False(viewModel.SaveCommand.CanExecute.FirstAsync().Wait());
        Assert.NotNull(viewModel.ErrorMessage);

        viewModel.HostName = " coupons.local ";
        viewModel.SaveCommand.Execute().Wait();

        Assert.Equal("https://coupons.local", saved.HostName);
        Assert.Equal(current.TerminalId, saved.TerminalId);
    }
}
