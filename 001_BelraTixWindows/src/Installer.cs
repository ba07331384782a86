using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace BelraTix.Windows;

internal static class Installer
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string LinkKey = @"Software\Classes\belratix";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BelraTix";

    public static string InstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "BelraTix");

    public static string InstalledExe => Path.Combine(InstallDirectory, "BelraTix.exe");

    private static string ShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BelraTix.lnk");

    /// Appears by BelraTix when one photo is sent: the way into the app
    /// without finding its folder.
    private static string SendToPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.SendTo), "BelraTix.lnk");

    /// Restored by a new copy of the program without reinstalling. Put here
    /// after the first run, so that a deleted shortcut is not put back.
    public static void RegisterSendTo()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SendToPath)!);
            Native.CreateShortcut(SendToPath, InstalledExe,
                L.T("Send to your phone or workspace with BelraTix"), "--send");
        }
        catch
        {
            // Without it, sending a PDF still works by choosing BelraTix from
            // inside the program, and dragging onto it works too.
        }
    }

    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelraTix");

    public static string Version
    {
        get
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return assembly is null ? "1.1" : $"{assembly.Major}.{assembly.Minor}";
        }
    }

    /// belratix:// names a send shared from ChatGPT or another page.
    /// Registered by the copy that is running: it names the program, so
    /// uninstalling what it leaves would take this run down.
    public static void RegisterLinks()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(LinkKey)!;
            key.SetValue("", "URL:BelraTix");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command")!;
            command.SetValue("", $"\"{InstalledExe}\" --link \"%1\"");
        }
        catch
        {
            // Without it, the link is skipped rather than stopping the run.
        }
    }

    public static bool RunningInstalled =>
        string.Equals(Environment.ProcessPath, InstalledExe, StringComparison.OrdinalIgnoreCase);

    /// Copies the running program into place and registers it like any other
    /// Windows program. Does nothing more when the copy already is that one.
    public static bool Install()
    {
        try
        {
            Directory.CreateDirectory(InstallDirectory);

            // The install copies over the running program, which Windows will
            // not let it do while it is open. This is only reached from the
            // welcome prompt, which runs before the folder is watched: the copy
            // it finds there is being installed again by hand, and is what the
            // prompt is asking about, not an idle one.
            foreach (var other in Process.GetProcessesByName("BelraTix")
                         .Where(p => p.Id != Environment.ProcessId))
                using (other)
                try
                {
                    if (string.Equals(other.MainModule?.FileName, InstalledExe,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        other.Kill();
                        other.WaitForExit(5000);
                    }
                }
                catch
                {
                    // Another account, or already gone. The copy below is what
                    // reports the result, so nothing is assumed here.
                }

            File.Copy(Environment.ProcessPath!, InstalledExe, true);

            Native.CreateShortcut(ShortcutPath, InstalledExe,
                L.T("Photos between your phone and this PC"));
            RegisterSendTo();

            using var uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
            uninstall.SetValue("DisplayName", "BelraTix");
            uninstall.SetValue("DisplayVersion", Version);
            uninstall.SetValue("Publisher", "BelraTix");
            uninstall.SetValue("DisplayIcon", InstalledExe);
            uninstall.SetValue("InstallLocation", InstallDirectory);
            uninstall.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
            uninstall.SetValue("NoModify", 1);
            uninstall.SetValue("NoRepair", 1);
            uninstall.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024));

            // Opening with Windows is the default on the first install only.
            if (!File.Exists(Path.Combine(DataDirectory, "installed")))
                OpensAtLogin = true;

            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(Path.Combine(DataDirectory, "installed"), Version);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void Uninstall()
    {
        try { Registry.CurrentUser.OpenSubKey(RunKey, true)?.DeleteValue("BelraTix", false); }
        catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); }
        catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(LinkKey, false); }
        catch { }
        // What the notifications registered for this program to be called back on a click.
        try { Microsoft.Toolkit.Uwp.Notifications.ToastNotificationManagerCompat.Uninstall(); }
        catch { }
        try { File.Delete(ShortcutPath); } catch { }
        try { File.Delete(SendToPath); } catch { }
        try { Directory.Delete(DataDirectory, true); } catch { }

        // The running exe cannot delete itself, so a second process waits
        // for this one to exit and removes the folder.
        Process.Start(new ProcessStartInfo("cmd.exe",
            "/c timeout /t 2 /nobreak > nul & rmdir /s /q \"" + InstallDirectory + "\"")
        { CreateNoWindow = true, UseShellExecute = false });
    }

    public static bool OpensAtLogin
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue("BelraTix") is not null;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            if (value)
                // Quiet on purpose: waiting in the tray is the whole job.
                key.SetValue("BelraTix", $"\"{InstalledExe}\" --background");
            else
                key.DeleteValue("BelraTix", false);
        }
    }
}
