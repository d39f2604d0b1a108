using IconLock.Core;
using IconLock.Engine;
using IconLock.Native;
using IconLock.UI;

namespace IconLock;

internal static class Program
{
    private const string MutexName = @"Local\WELDEBEX.IconLock";

    [STAThread]
    private static void Main(string[] args)
    {
        // Installer and uninstaller: ask the running copy to close.
        if (args.Contains("--exit"))
        {
            if (EventWaitHandle.TryOpenExisting(AppController.ExitEventName, out var exit)) exit.Set();
            return;
        }
        bool preview = args.Contains("--preview");
        using var mutex = new Mutex(true, MutexName, out bool first);
        if (!first && !preview)
        {
            // A second plain launch brings the running copy's window forward.
            if (EventWaitHandle.TryOpenExisting(AppController.ShowEventName, out var show)) show.Set();
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var app = new AppController(args.Contains("--autostart"), DataStore.DefaultRoot(), preview);
        if (preview)
        {
            DesktopSnapshot? snap = null;
            try { snap = new ShellSession().ReadSnapshot(); } catch (Exception e) { Log.Write("Preview read failed: " + e.Message); }
            app.Engine.SetPreview(snap, LockState.Locked, 0);
            app.OpenMain(0);
            // Closing the preview window ends the program.
            var main = Application.OpenForms.OfType<MainForm>().First();
            main.VisibleChanged += (_, _) => { if (!main.Visible) app.ExitApp(); };
        }
        Application.Run(app);
    }
}
