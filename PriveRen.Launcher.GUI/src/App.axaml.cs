/*
 * Sets up the Avalonia application. Initialize loads the XAML. Once the framework is ready, a
 * desktop run gets a console logger factory, a core launcher for the PriveRen service, and a
 * HomeView main window built on both. If creating the launcher throws
 * LauncherAlreadyRunningException, no window is set: the error is logged and the process ends with
 * exit code 1.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.Logging;
using PriveRen.Launcher.Core.Exceptions;
using PriveRen.Launcher.Core.Services;
using PriveRen.Launcher.GUI.Views;

namespace PriveRen.Launcher.GUI;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
            try
            {
                // The portal address is HomeViewModel._baseUrl with a slash appended.
                var launcher = Core.Launcher.Create(ServiceType.PriveRen, HomeViewModel._baseUrl + "/", loggerFactory.CreateLogger<Core.Launcher>());
                desktop.MainWindow = new HomeView(launcher, loggerFactory.CreateLogger<HomeViewModel>());
            }
            catch (LauncherAlreadyRunningException e)
            {
                loggerFactory.CreateLogger<App>().LogError(e, "{Message}", e.Message);
                // Disposing the factory writes out the queued log lines before the exit.
                loggerFactory.Dispose();
                Environment.Exit(1);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
