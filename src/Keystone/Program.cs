/*
 * Routes command-line switches before any window opens: guard mode hands off first, then
 * activation, licence status and deactivation each log one line and exit with a code; otherwise
 * the WPF app runs.
 */
using System;
using System.Linq;
using System.Windows;
using Keystone.Core;
using Mint.Client;

namespace Keystone;

/// <summary>Entry point. Console-friendly switches print and exit without taking over the
/// keyboard; other runs start the app.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Guard mode needs exactly three arguments and returns before Paths.Init runs.
        if (args is ["--guard", { } pidText, { } mapName])
            return Guard.Watch(pidText, mapName);
        Paths.Init(args);

        var activateAt = Array.IndexOf(args, "--activate");
        // A trailing --activate with no key after it falls through to the later checks.
        if (activateAt >= 0 && activateAt + 1 < args.Length)
        {
            var activated = Licensing.Client.ActivateAsync(args[activateAt + 1]).GetAwaiter().GetResult();
            Log.Write("Activate: " + (activated.Success ? "ok" : activated.Error) + " - " + activated.Message);
            return activated.Success ? 0 : 1;
        }
        if (args.Contains("--licence"))
        {
            var status = Licensing.Status;
            Log.Write($"Licence: {Licensing.ShortLabel(status)} | may run: {status.CanRun} | {status.Message}");
            // Exit code 2 separates a licence that may not run from the 1 that failed activation
            // or deactivation returns.
            return status.CanRun ? 0 : 2;
        }
        if (args.Contains("--deactivate"))
        {
            var released = Licensing.Client.DeactivateAsync().GetAwaiter().GetResult();
            Log.Write("Deactivate: " + (released ? "ok" : "the licence server could not be reached"));
            return released ? 0 : 1;
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
