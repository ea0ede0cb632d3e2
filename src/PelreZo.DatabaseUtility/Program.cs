/*
 * Starts the desktop app. It builds a Photino Blazor host with the App component mounted on the
 * "app" element and registers every service as a singleton. It then hands the built main window to
 * the window and file-dialog services before configuring the window and showing it. The window
 * gets a fixed size, a disabled context menu and an icon when one is found, and app.Run blocks
 * until it closes.
 */
using PelreZo.DatabaseUtility.Gui.Services;
using Microsoft.Extensions.DependencyInjection;
using Photino.Blazor;
using Photino.NET;

namespace PelreZo.DatabaseUtility;

public sealed class Program
{
    private const string AppRegistrationId = "5f0f1d72-2d87-4b5f-9b55-7b5d3f2a9c41";

    [STAThread]
    public static void Main(string[] args)
    {
        var appBuilder = PhotinoBlazorAppBuilder.CreateDefault(args);

        appBuilder.RootComponents.Add<Gui.App>("app");

        appBuilder.Services.AddSingleton<IPhotinoWindowService, PhotinoWindowService>();
        appBuilder.Services.AddSingleton<IFileDialogService, PhotinoFileDialogService>();
        appBuilder.Services.AddSingleton<OperationService>();
        appBuilder.Services.AddSingleton<Services.DatabaseConnectionService>();
        appBuilder.Services.AddSingleton<Services.DatabaseInitializationService>();
        appBuilder.Services.AddSingleton<Services.DatabaseMigrationService>();
        appBuilder.Services.AddSingleton<Services.DatabaseBackupService>();
        appBuilder.Services.AddSingleton<Services.DatabaseRestoreService>();

        // The window only exists after Build, so the two services get it afterwards by casting to
        // their concrete types; as singletons, these are the same instances the container returns
        // everywhere else.
        var app = appBuilder.Build();
        var mainWindow = app.MainWindow;
        ((PhotinoFileDialogService)app.Services.GetRequiredService<IFileDialogService>()).SetWindow(mainWindow);
        ((PhotinoWindowService)app.Services.GetRequiredService<IPhotinoWindowService>()).MainWindow =
            mainWindow;

        Services.LocalizationService.Initialize(null);
        
        mainWindow.ContextMenuEnabled = false;
        mainWindow.Title = OperatingSystem.IsWindows() ? "PelreZo Database Utility " : "PelreZo Database Utility";

        if (OperatingSystem.IsWindows())
        {
            mainWindow.SetNotificationRegistrationId(AppRegistrationId);
        }

        // Takes the first file that exists, preferring the .ico over the PNG; if neither is
        // present, no icon is set.
        var iconPath = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "wwwroot", "icon.ico"),
                Path.Combine(AppContext.BaseDirectory, "wwwroot", "icon-256.png")
            }
            .FirstOrDefault(File.Exists);

        if (iconPath is not null)
        {
            mainWindow.SetIconFile(iconPath);
        }

        // The OS picks the window position; only the size is set below.
        mainWindow.SetUseOsDefaultLocation(true);
        const int DefaultWidth = 830;
        const int DefaultHeight = 690;

        if (OperatingSystem.IsLinux())
        {
            // Once the native window exists, the size is scaled by DPI relative to 96: at 144 DPI
            // the scale is 1.5, giving 1245 by 1035; at 96 DPI or below it becomes 1100 by 900
            // instead.
            mainWindow.RegisterWindowCreatedHandler((sender, _) =>
            {
                var window = (PhotinoWindow)sender!;
                var scale = window.ScreenDpi / 96d;

                if (scale > 1)
                {
                    window.SetSize((int)(DefaultWidth * scale), (int)(DefaultHeight * scale));
                    return;
                }

                window.SetSize(1100, 900);
            });
            
            // Applied before creation as well; the created handler then overrides it.
            mainWindow.SetSize(DefaultWidth, DefaultHeight);
        }
        else
        {
            mainWindow.SetSize(DefaultWidth, DefaultHeight);
        }

        mainWindow.Resizable = false;
        
        app.Run();
    }
}
