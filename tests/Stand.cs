using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

// Tests that share pcscd, the libbeid stand-in or GTK run one at a time.
[CollectionDefinition ("stand-ins")]
public class StandInsCollection { }

// Starts the stand-ins the tests run against: pcscd with the virtual reader, virtual cards, the
// built and the installed program.
static class Stand
{
    public const string EidAtr = "3B9813400AA503010101AD1311";
    public const string OtherAtr = "3B8F8001804F0CA000000306030001000000006A";

    public static readonly string Repo = FindRepo ();
    public static readonly string Exe = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "eidconfig-belgium.exe");

    static string FindRepo ()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists (Path.Combine (dir, "stubs")))
            dir = Path.GetDirectoryName (dir);
        return dir;
    }

    // A copy of the sample card folder of stubs/, for BEID_CARD_DIR.
    public static string CopyOfSampleCard ()
    {
        string folder = Path.Combine (Path.GetTempPath (), "eidconfig-card-" + Guid.NewGuid ().ToString ("N"));
        Directory.CreateDirectory (folder);
        foreach (string file in Directory.GetFiles (Path.Combine (Repo, "stubs", "card")))
            File.Copy (file, Path.Combine (folder, Path.GetFileName (file)));
        return folder;
    }

    static bool gtkStarted;

    public static void StartGtk ()
    {
        if (!gtkStarted)
            Gtk.Application.Init ();
        gtkStarted = true;
    }

    // Runs the GTK main loop until the condition holds or 15 s have passed.
    public static void RunUntil (Func<bool> condition)
    {
        DateTime end = DateTime.Now.AddSeconds (15);
        GLib.Timeout.Add (100, () => {
            if (!condition () && DateTime.Now < end)
                return true;
            Gtk.Application.Quit ();
            return false;
        });
        Gtk.Application.Run ();
    }

    // A private field of the program's classes (its widgets).
    public static T Field<T> (object owner, string name)
    {
        return (T) owner.GetType ().GetField (name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue (owner);
    }

    public static Process Start (string file, string args, params string[] environment)
    {
        var info = new ProcessStartInfo (file, args) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string variable in environment)
            info.EnvironmentVariables[variable.Split ('=')[0]] = variable.Substring (variable.IndexOf ('=') + 1);
        return Process.Start (info);
    }

    // Runs a command to its end; gives its exit code and its standard output.
    public static int Run (string file, string args, out string output, params string[] environment)
    {
        Process p = Start (file, args, environment);
        output = p.StandardOutput.ReadToEnd () + p.StandardError.ReadToEnd ();
        p.WaitForExit ();
        return p.ExitCode;
    }

    public static void StartPcscd ()
    {
        string ignored;
        if (Run ("pgrep", "-x pcscd", out ignored) != 0)
            Run ("pcscd", "", out ignored);
        Thread.Sleep (1500);
    }

    public static void StopPcscd ()
    {
        string ignored;
        Run ("pkill", "-x pcscd", out ignored);
        while (Run ("pgrep", "-x pcscd", out ignored) == 0)
            Thread.Sleep (100);
    }

    // Inserts a virtual card into "Virtual PCD 00 00"; killing the process removes it.
    public static Process InsertCard (string atr)
    {
        Process card = Start ("python3", Path.Combine (Repo, "stubs", "vcard.py") + " " + atr.Replace (" ", ""));
        Thread.Sleep (1500);
        return card;
    }

    public static void Remove (Process card)
    {
        card.Kill ();
        card.WaitForExit ();
        Thread.Sleep (1500);
    }
}
