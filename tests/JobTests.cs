/*
 * Runs the launcher as a separate mono process in a fresh temporary folder and checks its exit
 * code, output and the files it leaves behind. Helpers build a release folder, pick a free
 * loopback port for a ReleaseServer, copy the launcher in as OyunuBaslat.exe, and poll for
 * results. The window test finds the launcher's window by its title, clicks it until the game
 * writes started.txt, and then expects the launcher to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Each job as its user runs it: the launcher in a child process, in a game folder of its own.
public class JobTests
{
    internal static string Folder()
    {
        // A GUID in N format is 32 hex digits with no dashes, so each call gets a folder name of
        // its own.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    // A release folder: the stand-in game, a pack .idx/.data pair and one more data file.
    internal static string Release()
    {
        var folder = Folder();
        Directory.CreateDirectory(Path.Combine(folder, "pack"));
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Metin2Release.exe"), Path.Combine(folder, "Metin2Release.exe"));
        File.WriteAllText(Path.Combine(folder, "pack", "x.idx"), "index");
        File.WriteAllText(Path.Combine(folder, "pack", "x.data"), "data");
        File.WriteAllText(Path.Combine(folder, "data", "x.txt"), "text");
        return folder;
    }

    internal static int Port()
    {
        // Binding port 0 lets the system choose a free port, which is read back and released so a
        // ReleaseServer can listen on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static Process Launcher(string folder, params string[] args)
    {
        // The assembly that defines Program is copied under the launcher's file name and run from
        // that folder.
        File.Copy(typeof(Program).Assembly.Location, Path.Combine(folder, "OyunuBaslat.exe"));
        return Run("mono", "OyunuBaslat.exe " + string.Join(" ", args), folder);
    }

    static Process Run(string file, string args, string folder = null)
    {
        // UseShellExecute must be false to redirect the streams; a null folder becomes an empty
        // string, which leaves the child in the current directory.
        return Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = folder ?? "", UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
    }

    static void Wait(Func<bool> done)
    {
        // Checks every half second and fails on the 121st unmet check, giving a condition about 60
        // seconds.
        for (var i = 0; !done(); i++) { Assert.True(i < 120, "timed out"); Thread.Sleep(500); }
    }

    [Fact]
    public void UpdateOnlyWithoutUrlFails()
    {
        using (var launcher = Launcher(Folder(), "--update-only"))
        {
            // Reading standard error to the end before waiting keeps a full pipe from stalling the
            // child.
            var error = launcher.StandardError.ReadToEnd();
            launcher.WaitForExit();
            Assert.Equal(1, launcher.ExitCode);
            Assert.Contains("Güncelleme için geçerli bir HTTPS adresi gerekli.", error);
        }
    }

    [Fact]
    public void UpdateOnlyInstallsTheRelease()
    {
        var port = Port();
        using (var server = new ReleaseServer(port))
        {
            var release = Release();
            var root = Folder();
            server.Publish(release, "1.2.3", 1);
            using (var launcher = Launcher(Folder(), "--update-only", "--root", root, "--url", "http://127.0.0.1:" + port + "/"))
            {
                var output = launcher.StandardOutput.ReadToEnd();
                launcher.WaitForExit();
                Assert.Equal(0, launcher.ExitCode);
                Assert.Equal("1.2.3", output.Trim());
            }
            // Substring(release.Length) keeps the leading separator, so root plus it gives the
            // same relative path under root.
            foreach (var file in Directory.GetFiles(release, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(root + file.Substring(release.Length)));
        }
    }

    // Needs an X display and xdotool.
    [Fact]
    public void WindowInstallsThenStartsTheGame()
    {
        var port = Port();
        using (var server = new ReleaseServer(port))
        {
            var folder = Folder();
            server.Publish(Release(), "1.0", 1);
            // The title includes the port, so xdotool's anchored pattern matches only this test's
            // window.
            File.WriteAllText(Path.Combine(folder, "launcher.json"), "{\"updateUrl\":\"http://127.0.0.1:" + port + "/\",\"title\":\"Test" + port + "\"}");
            using (var launcher = Launcher(folder))
            {
                Wait(() => File.Exists(Path.Combine(folder, ".autopack", "installed.json")));
                // With --sync, xdotool waits until a matching window exists; its first output line
                // is the window id.
                var search = Run("xdotool", "search --sync --name ^Test" + port + "$");
                var window = search.StandardOutput.ReadLine();
                // The button stays disabled until the update that runs on showing has finished.
                Wait(() =>
                {
                    // Clicks at 390,172 inside the window on every round, because clicks made
                    // while the button is still disabled have no effect.
                    Run("xdotool", "mousemove --window " + window + " 390 172 click 1").WaitForExit();
                    return File.Exists(Path.Combine(folder, "started.txt"));
                });
                Assert.True(launcher.WaitForExit(30000));
                Assert.Equal(0, launcher.ExitCode);
            }
        }
    }
}
