using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each job as its user runs it: the launcher in a child process, in a game folder of its own.
public class JobTests
{
    internal static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    static Process Launcher(string folder, params string[] args)
    {
        File.Copy(typeof(Program).Assembly.Location, Path.Combine(folder, "OyunuBaslat.exe"));
        var info = new ProcessStartInfo("mono", "OyunuBaslat.exe " + string.Join(" ", args)) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        return Process.Start(info);
    }

    [Fact]
    public void UpdateOnlyWithoutUrlFails()
    {
        using (var launcher = Launcher(Folder(), "--update-only"))
        {
            var error = launcher.StandardError.ReadToEnd();
            launcher.WaitForExit();
            Assert.Equal(1, launcher.ExitCode);
            Assert.Contains("Güncelleme için geçerli bir HTTPS adresi gerekli.", error);
        }
    }
}
