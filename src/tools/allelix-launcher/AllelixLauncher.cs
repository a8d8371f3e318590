/*
 * Checks that the game client executable and a data.zip archive sit beside the launcher, moves
 * aside any loose init.lua in the install folder and the user profile folder, then starts the
 * client from the install folder. Each step is appended to a log file next to the launcher. Any
 * failure shows an error box and makes Main return 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

internal static class AllelixLauncher
{
    /// <summary>
    /// Set by Main before the first Log call; Log and Fail read it.
    /// </summary>
    private static string LogPath;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr window, string message, string title, uint flags);

    private static void Log(string message)
    {
        // Logging errors are swallowed so a read-only folder never stops the launch.
        try { File.AppendAllText(LogPath, DateTime.UtcNow.ToString("u") + " " + message + Environment.NewLine); }
        catch { }
    }

    private static void Fail(string message)
    {
        Log("ERROR " + message);
        // If the native message box cannot be shown, the message goes to standard error instead.
        try { MessageBox(IntPtr.Zero, message, "Allelix launcher", 0x10); }
        catch { Console.Error.WriteLine(message); }
    }

    private static void IsolateLooseInit(string path)
    {
        if (!File.Exists(path)) return;
        // The name adds a UTC timestamp and the first 8 hex digits of a new GUID, so two moves in
        // the same second still get distinct names.
        var backup = path + ".before-data-zip-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bak";
        File.Move(path, backup);
        Log("ISOLATED_LOOSE_INIT source=" + path + " backup=" + backup);
    }

    private static bool ValidArchiveHeader(string path)
    {
        // Files under 1024 bytes are rejected before the stream is opened.
        if (!File.Exists(path) || new FileInfo(path).Length < 1024) return false;
        // The four bytes must be the ZIP local file header signature "PK\3\4".
        using (var stream = File.OpenRead(path))
            return stream.ReadByte() == 0x50 && stream.ReadByte() == 0x4b &&
                   stream.ReadByte() == 0x03 && stream.ReadByte() == 0x04;
    }

    public static int Main()
    {
        // The trailing separator is trimmed so the paths built below and the logged cwd are
        // uniform.
        string directory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string client = Path.Combine(directory, "otclient_gl.exe");
        string archive = Path.Combine(directory, "data.zip");
        string appData = Environment.GetEnvironmentVariable("APPDATA");
        if (String.IsNullOrEmpty(appData))
            appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string profile = Path.Combine(Path.Combine(appData, "OTClientV8"), "Allelix");
        LogPath = Path.Combine(directory, "Allelix-launcher.log");
        Log("START launcher=" + Process.GetCurrentProcess().MainModule.FileName + " client=" + client + " cwd=" + directory + " archive=" + archive + " profile=" + profile);

        try
        {
            if (!File.Exists(client))
            {
                Fail("Brak otclient_gl.exe. Wypakuj wszystkie pliki paczki Allelix do jednego folderu.");
                return 1;
            }
            if (!ValidArchiveHeader(archive))
            {
                Fail("Brak poprawnego data.zip. Wypakuj cala paczke Allelix do nowego folderu.");
                return 1;
            }

            // Runs only after both checks pass, so a failed launch leaves existing init.lua files
            // in place.
            IsolateLooseInit(Path.Combine(directory, "init.lua"));
            IsolateLooseInit(Path.Combine(profile, "init.lua"));

            // The "absent" values hold here because any init.lua found was just renamed, and a
            // failed rename would have thrown into the catch.
            Log("RESOURCE_PREFLIGHT external_data_zip=present install_loose_init=absent profile_loose_init=absent");
            var start = new ProcessStartInfo(client);
            start.WorkingDirectory = directory;
            start.UseShellExecute = false;
            Process.Start(start);
            return 0;
        }
        catch (Exception error)
        {
            Fail("Nie mozna przygotowac klienta: " + error.Message);
            return 1;
        }
    }
}
