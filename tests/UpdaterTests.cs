/*
 * Calls Updater.Update in process against a ReleaseServer on a free port, with a new release
 * folder, install root and server for each test. A refused update must throw IOException with an
 * exact message and leave the game files under root unchanged, which Refused checks by comparing
 * path and hash listings taken before and after. Other tests serve crafted manifests, a payload
 * altered after signing, a lower sequence, removed or wrong objects, and a half-finished install
 * journal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// The rules the update rests on, through Updater.Update against the stand-in release server.
public class UpdaterTests : IDisposable
{
    readonly int port = JobTests.Port();
    readonly ReleaseServer server;
    readonly string release = JobTests.Release(), root = JobTests.Folder();

    /// <summary>
    /// xUnit creates an instance for each test and calls Dispose after it, so each test's listener
    /// is closed when that test ends.
    /// </summary>
    public UpdaterTests() { server = new ReleaseServer(port); }

    public void Dispose() { server.Dispose(); }

    string Update() { return new Updater(root, (text, percent) => { }).Update("http://127.0.0.1:" + port + "/"); }

    // The game files under the root, with their bytes.
    string Files()
    {
        // Leaves out the .autopack working area and sorts by path, so any file added, removed or
        // changed makes two listings differ.
        return string.Join("\n", Directory.GetFiles(root, "*", SearchOption.AllDirectories).Where(f => !f.Contains(".autopack")).OrderBy(f => f).Select(f => f + " " + Updater.HashFile(f)));
    }

    void Refused(string message)
    {
        var before = Files();
        // Assert.Throws requires exactly IOException, not a subclass, and the whole message must
        // match.
        Assert.Equal(message, Assert.Throws<IOException>(() => Update()).Message);
        Assert.Equal(before, Files());
    }

    static Release Manifest(params string[] paths)
    {
        // Builds the manifest directly, so tests can serve file lists that publishing a folder
        // would never produce.
        return new Release { schema = 1, version = "1.0", sequence = 1, executable = "Metin2Release.exe", files = paths.Select(p => new FileRow { path = p, size = 1, sha256 = new string('0', 64) }).ToList() };
    }

    // Installs the release under one sequence, then serves it with data/x.txt changed under another.
    void InstallThenChange(long installed, long next, string text)
    {
        // For example, installs sequence 2 as version 2.0, changes data/x.txt, then serves
        // sequence 1, which is published but not installed.
        server.Publish(release, installed + ".0", installed);
        Update();
        File.WriteAllText(Path.Combine(release, "data", "x.txt"), text);
        server.Publish(release, next + ".0", next);
    }

    [Theory]
    [InlineData("../x", "Geçersiz dosya yolu.")]
    [InlineData("launcher.json", "Korunan dosya güncellenemez.")]
    [InlineData("UserData/x", "Korunan dosya güncellenemez.")]
    [InlineData("pack/x.idx", "Paketin veri veya dizin dosyası eksik.")]
    public void RefusesUnsafeFileLists(string path, string message)
    {
        // Each case lists the executable plus one path to be refused: one leading outside root, a
        // protected file, or a pack index without its .data file.
        server.Publish(Manifest("Metin2Release.exe", path));
        Refused(message);
    }

    [Fact]
    public void RefusesPayloadAlteredAfterSigning()
    {
        var payload = server.Publish(Manifest("Metin2Release.exe"));
        // The version changes from 1.0 to 9.0 while the signature still covers the original bytes.
        var altered = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("1.0", "9.0"));
        server.Files["current.json"] = ReleaseServer.Envelope(altered, ReleaseServer.Sign(payload));
        Refused("Güncellemenin imzası doğrulanamadı.");
    }

    [Fact]
    public void RefusesRollback()
    {
        InstallThenChange(2, 1, "older");
        Refused("Eski bir güncelleme sürümü reddedildi.");
    }

    [Fact]
    public void UpToDateFolderDownloadsNothing()
    {
        server.Publish(release, "1.0", 1);
        Update();
        var before = Files();
        byte[] removed;
        // With every object removed, any download would get a 404, so success shows that files
        // already matching were not fetched again.
        foreach (var key in server.Files.Keys.Where(k => k.StartsWith("objects/"))) server.Files.TryRemove(key, out removed);
        Assert.Equal("1.0", Update());
        Assert.Equal(before, Files());
    }

    [Fact]
    public void ObjectNotMatchingItsHashFails()
    {
        InstallThenChange(1, 2, "newer");
        // The object stored under the new text's hash now holds other bytes, so the download fails
        // its check.
        server.Files["objects/" + Updater.Hash(Encoding.UTF8.GetBytes("newer"))] = Encoding.UTF8.GetBytes("wrong");
        Refused("İndirilen dosya doğrulanamadı. Yeniden deneyin.");
    }

    [Fact]
    public void InterruptedInstallIsRolledBack()
    {
        // As an install leaves the folder when it stops after putting data/x.txt aside and placing
        // new.txt, which did not exist before.
        var work = Path.Combine(root, ".autopack");
        Directory.CreateDirectory(Path.Combine(work, "backup", "data"));
        Directory.CreateDirectory(Path.Combine(root, "data"));
        File.WriteAllText(Path.Combine(work, "backup", "data", "x.txt"), "before");
        File.WriteAllText(Path.Combine(root, "data", "x.txt"), "half");
        File.WriteAllText(Path.Combine(root, "new.txt"), "new");
        // committed false marks the install as unfinished; the asserts below expect files marked
        // existed to come back from backup and the others to be deleted.
        File.WriteAllText(Path.Combine(work, "journal.json"), "{\"files\":[{\"path\":\"data/x.txt\",\"existed\":true},{\"path\":\"new.txt\",\"existed\":false}],\"committed\":false}");
        // Nothing is served, so the update stops after its recovery.
        Assert.ThrowsAny<Exception>(() => Update());
        // Recovery must have already taken place even though the update failed afterwards.
        Assert.Equal("before", File.ReadAllText(Path.Combine(root, "data", "x.txt")));
        Assert.False(File.Exists(Path.Combine(root, "new.txt")));
    }
}
