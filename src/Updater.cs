/*
 * Brings the folder the updater was created for up to date from a signed release manifest fetched
 * over HTTPS, or plain HTTP to a loopback host. Update is the entry point: it takes an exclusive
 * lock file in the .autopack work folder, rolls back any interrupted install through Recover and
 * checks the manifest with Verify. It then compares each listed file by size and SHA-256,
 * downloads mismatches by hash into a stage folder and moves them into place, setting old copies
 * aside in a backup folder. A journal written before the swap lets Recover restore those copies if
 * installing fails. Safe and NoLinks keep every manifest path inside the game folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public class FileRow { public string path; public long size; public string sha256; }
/// <summary>
/// sequence may not fall below that of the previously installed manifest, and executable must name
/// the game executable and appear in files.
/// </summary>
public class Release { public int schema; public string version; public long sequence; public string executable; public List<FileRow> files; }
public class Envelope { public string payload; public string signature; }
public class Config { public string updateUrl; public string title; }
public class Change { public string path; public bool existed; }
/// <summary>
/// Lists the files being replaced and whether each existed before; committed becomes true only
/// after installed.json is written, which tells Recover to skip rollback and only clean up.
/// </summary>
public class Journal { public List<Change> files; public bool committed; }

internal sealed class Updater {
  private readonly string root, work;
  private readonly Action<string,int> progress;
  /// <summary>
  /// The 12 MiB limit is above the 8 MiB cap Fetch applies to current.json, so any envelope that
  /// passes the download can be parsed.
  /// </summary>
  private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 12 * 1024 * 1024 };
  public Updater(string directory, Action<string,int> callback) {
    // The trailing separator is trimmed so the root-plus-separator prefix test in Safe and the
    // c==root stop in NoLinks compare the same form.
    root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
    work = Path.Combine(root, ".autopack"); progress = callback;
  }
  /// <summary>
  /// Produces lowercase hex with no dashes, the same form Verify requires of manifest hashes.
  /// </summary>
  public static string Hash(byte[] b) { using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
  public static string HashFile(string p) { using(var sha=SHA256.Create()) using(var s=File.OpenRead(p)) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
  /// <summary>
  /// Walks from the path up through its parents, skipping parts that do not exist, and throws if
  /// any existing one is a reparse point such as a symlink or junction; the walk stops at root.
  /// </summary>
  private void NoLinks(string p) { for(var c=p;c!=null;c=Path.GetDirectoryName(c)) { if(File.Exists(c)||Directory.Exists(c)) if((File.GetAttributes(c)&FileAttributes.ReparsePoint)!=0) throw new IOException("Bağlantı içeren klasöre güncelleme yapılamaz."); if(c==root) return; } }
  /// <summary>
  /// Rejects empty, overlong, absolute, backslashed or drive-qualified paths, "." and ".."
  /// segments, trailing dots or spaces, and reserved device names, so "../x" and "con.txt" both
  /// fail. It also protects top-level entries such as UserData and the work folder, and confirms
  /// the resolved full path still lies under root.
  /// </summary>
  private string Safe(string relative) { if(string.IsNullOrEmpty(relative)||relative.Length>200||relative.StartsWith("/")||relative.Contains("\\")||relative.Contains(":")) throw new IOException("Geçersiz dosya yolu."); foreach(var c in relative.Split('/')) if(c=="."||c==".."||c.Length==0||c.EndsWith(".")||c.EndsWith(" ")||c.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(c, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\.|$)", RegexOptions.IgnoreCase)) throw new IOException("Geçersiz dosya yolu."); var top=relative.Split('/')[0]; if(top.Equals(".autopack",StringComparison.OrdinalIgnoreCase)||top.Equals("launcher.json",StringComparison.OrdinalIgnoreCase)||top.Equals("OyunuBaslat.exe",StringComparison.OrdinalIgnoreCase)||top.Equals("UserData",StringComparison.OrdinalIgnoreCase)||top.Equals("screenshot",StringComparison.OrdinalIgnoreCase)||top.Equals("metin2.cfg",StringComparison.OrdinalIgnoreCase)||top.Equals("keysave",StringComparison.OrdinalIgnoreCase)) throw new IOException("Korunan dosya güncellenemez."); var full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar))); if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Dosya oyun klasörünün dışında."); NoLinks(full); return full; }
  /// <summary>
  /// The content is flushed to disk in a side file that then replaces the target, so the file holds
  /// either the old or the new text in full.
  /// </summary>
  private void AtomicText(string path,string text) { var tmp=path+".writing"; using(var f=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)) { var b=Encoding.UTF8.GetBytes(text); f.Write(b,0,b.Length); f.Flush(true);} if(File.Exists(path)) File.Replace(tmp,path,null); else File.Move(tmp,path); }
  /// <summary>
  /// A matching process running from this folder blocks the update; if its main module cannot be
  /// read (Win32Exception), it is treated as possibly running; a process that has already exited
  /// (InvalidOperationException) is ignored.
  /// </summary>
  private void NotRunning() { foreach(var p in Process.GetProcessesByName("Metin2Release")) using(p) try { if(string.Equals(p.MainModule.FileName,Path.Combine(root,"Metin2Release.exe"),StringComparison.OrdinalIgnoreCase)) throw new IOException("Güncellemeden önce oyunu kapatın."); } catch(System.ComponentModel.Win32Exception) { throw new IOException("Oyun açık olabilir; önce oyunu kapatın."); } catch(InvalidOperationException) { } }
  private void Recover() {
    // With no journal there is nothing to undo.
    var journalPath=Path.Combine(work,"journal.json"); if(!File.Exists(journalPath)) return; var journal=json.Deserialize<Journal>(File.ReadAllText(journalPath)); if(journal==null||journal.files==null) throw new IOException("Güncelleme kurtarma kaydı okunamadı.");
    // Changes are undone in reverse order. A backup means an original was moved aside, so it is
    // put back. With no backup, a file that did not exist before and whose staged copy is gone
    // must have been newly installed, so it is deleted.
    if(!journal.committed) foreach(var change in Enumerable.Reverse(journal.files)) { var target=Safe(change.path); var backup=Path.Combine(work,"backup",change.path.Replace('/',Path.DirectorySeparatorChar)); var staged=Path.Combine(work,"stage",change.path.Replace('/',Path.DirectorySeparatorChar)); if(File.Exists(backup)) { if(File.Exists(target)) File.Delete(target); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Move(backup,target); } else if(!change.existed&&!File.Exists(staged)&&File.Exists(target)) File.Delete(target); }
    // This cleanup runs after both rollback and commit, so once committed the backups are
    // discarded.
    File.Delete(journalPath); foreach(var folder in new[]{"backup","stage"}) { var p=Path.Combine(work,folder); NoLinks(p); if(Directory.Exists(p)) Directory.Delete(p,true); }
  }
  /// <summary>
  /// A trailing slash is added so relative names resolve beneath the base: a base ending in /game
  /// gives /game/current.json rather than replacing the game segment. Credentials, query, fragment
  /// and any scheme but HTTPS, or HTTP to a loopback host, are refused.
  /// </summary>
  private static Uri Base(string value) { Uri u; if(!Uri.TryCreate(value.EndsWith("/")?value:value+"/",UriKind.Absolute,out u)|| u.UserInfo!="" || u.Query!="" || u.Fragment!="" || (u.Scheme!="https"&&(u.Scheme!="http"||!u.IsLoopback))) throw new IOException("Güncelleme için geçerli bir HTTPS adresi gerekli."); return u; }
  /// <summary>
  /// Redirects are not followed and caching is off, so anything but a direct 200 answer is disposed
  /// and rejected.
  /// </summary>
  private HttpWebResponse Response(Uri url) { var request=(HttpWebRequest)WebRequest.Create(url); request.AllowAutoRedirect=false; request.Timeout=30000; request.ReadWriteTimeout=30000; request.UserAgent="Metin2-AutoPack/1"; request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore); var response=(HttpWebResponse)request.GetResponse(); if(response.StatusCode!=HttpStatusCode.OK) {response.Dispose();throw new IOException("Güncelleme sunucusu yanıt vermedi.");} return response; }
  /// <summary>
  /// The size check runs before each write, so the error is raised before the buffer grows past
  /// limit.
  /// </summary>
  private byte[] Fetch(Uri u,int limit) { using(var response=Response(u)) using(var s=response.GetResponseStream()) using(var m=new MemoryStream()) { var buffer=new byte[65536]; int n; while((n=s.Read(buffer,0,buffer.Length))>0) { if(m.Length+n>limit) throw new IOException("Güncelleme listesi çok büyük."); m.Write(buffer,0,n);} return m.ToArray(); } }
  private Release Verify(byte[] envelope) {
    var outer=json.Deserialize<Envelope>(Encoding.UTF8.GetString(envelope)); if(outer==null||outer.payload==null||outer.signature==null) throw new IOException("Güncelleme listesi eksik."); var payload=Convert.FromBase64String(outer.payload); var signature=Convert.FromBase64String(outer.signature);
    // PersistKeyInCsp=false keeps the imported SigningKey.Xml key from being stored in a key
    // container.
    using(var rsa=new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp=false; rsa.FromXmlString(SigningKey.Xml);
    // The signature covers the raw payload bytes as sent, before they are parsed.
    if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature)) throw new IOException("Güncellemenin imzası doğrulanamadı."); }
    // Accepts only schema 1, a positive sequence, the expected executable name and between 1 and
    // 50000 files.
    var release=json.Deserialize<Release>(Encoding.UTF8.GetString(payload)); if(release==null||release.schema!=1||release.sequence<1||release.executable!="Metin2Release.exe"||release.files==null||release.files.Count==0||release.files.Count>50000) throw new IOException("Güncelleme listesi geçersiz.");
    // Every path must pass Safe and be unique ignoring case; sizes are capped at 8 GiB and hashes
    // must be 64 lowercase hex digits.
    var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(var f in release.files) { Safe(f.path); if(!seen.Add(f.path)||f.size<0||f.size>8589934592L||f.sha256==null||!Regex.IsMatch(f.sha256,@"^[0-9a-f]{64}$")) throw new IOException("Güncelleme dosyaları geçersiz."); }
    // Pack files must come in pairs: listing pack/root.idx also requires pack/root.data, and the
    // reverse.
    foreach(var f in release.files) { var lower=f.path.ToLowerInvariant(); if(lower.StartsWith("pack/")&& (lower.EndsWith(".idx")||lower.EndsWith(".data"))) { var other=lower.Substring(0,lower.LastIndexOf('.'))+(lower.EndsWith(".idx")?".data":".idx"); if(!seen.Contains(other)) throw new IOException("Paketin veri veya dizin dosyası eksik."); } }
    if(!seen.Contains(release.executable)) throw new IOException("Oyun dosyası listede yok."); return release;
  }
  public string Update(string endpoint) {
    // NoLinks runs before the work folder is created, so an existing linked .autopack is refused.
    NotRunning(); NoLinks(work); Directory.CreateDirectory(work);
    // FileShare.None holds the lock for the whole update, so a second updater cannot open it and
    // fails.
    using(var lockFile=new FileStream(Path.Combine(work,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
      // Recover runs under the lock before anything else, undoing a crashed earlier run.
      Recover(); var baseUrl=Base(endpoint); progress("Güncellemeler kontrol ediliyor…",0);
      var current=Fetch(new Uri(baseUrl,"current.json"),8388608); var release=Verify(current);
      var installedPath=Path.Combine(work,"installed.json");
      // The stored manifest is verified again; an equal sequence is allowed, but a lower one is
      // refused as a rollback.
      if(File.Exists(installedPath)) { var installed=Verify(File.ReadAllBytes(installedPath)); if(release.sequence<installed.sequence) throw new IOException("Eski bir güncelleme sürümü reddedildi."); }
      // Checking takes progress 0–20: file 50 of 200 reports 50*20/200 = 5.
      var updates=new List<FileRow>(); int counted=0; foreach(var file in release.files) { var path=Safe(file.path); if(!File.Exists(path)||new FileInfo(path).Length!=file.size||HashFile(path)!=file.sha256) updates.Add(file); progress("Dosyalar kontrol ediliyor…",(++counted*20)/release.files.Count); }
      // Nothing differs, so only the manifest is recorded as installed.
      if(updates.Count==0) { AtomicText(installedPath,Encoding.UTF8.GetString(current)); progress("Oyun güncel.",100); return release.version; }
      // Staged files live under root, so root's drive needs the total update size plus a 64 MiB
      // margin.
      long bytes=updates.Sum(f=>f.size); var drive=new DriveInfo(Path.GetPathRoot(root)); if(drive.AvailableFreeSpace<bytes+64*1024*1024) throw new IOException("Güncelleme için yeterli disk alanı yok.");
      var staging=Path.Combine(work,"stage"); NoLinks(staging); if(Directory.Exists(staging)) Directory.Delete(staging,true);
      // Objects are fetched by hash and cut off once they exceed their declared size. Download
      // takes progress 20–85 by bytes: with 1000 bytes total and 500 done, 20+500*65/1000 = 52.
      // Max(1,bytes) avoids dividing by zero when every update is an empty file.
      long done=0; foreach(var file in updates) { var staged=Path.Combine(staging,file.path.Replace('/',Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(staged)); long n=0; using(var response=Response(new Uri(baseUrl,"objects/"+file.sha256))) using(var input=response.GetResponseStream()) using(var output=new FileStream(staged,FileMode.Create,FileAccess.Write,FileShare.None)) { var buffer=new byte[256*1024]; int read; while((read=input.Read(buffer,0,buffer.Length))>0) { n+=read; if(n>file.size) throw new IOException("İndirilen dosyanın boyutu geçersiz."); output.Write(buffer,0,read); progress("Güncelleme indiriliyor…",20+(int)(((done+n)*65)/Math.Max(1,bytes))); } output.Flush(true);} if(n!=file.size||HashFile(staged)!=file.sha256) throw new IOException("İndirilen dosya doğrulanamadı. Yeniden deneyin."); done+=n; }
      // Checked again because the game may have been started during the download.
      NotRunning();
      // existed is recorded before any file moves, for Recover to use later.
      var journal=new Journal { files=updates.Select(f=>new Change { path=f.path,existed=File.Exists(Safe(f.path))}).ToList(),committed=false};
      // The journal reaches disk before the first move, so a crash in the middle of the swap can
      // still be rolled back.
      var journalPath=Path.Combine(work,"journal.json"); AtomicText(journalPath,json.Serialize(journal));
      try {
        int installedCount=0;
        // The current file is moved aside first, since File.Move will not overwrite an existing
        // target; installing takes progress 85–99.
        foreach(var file in updates) { var target=Safe(file.path); var staged=Path.Combine(staging,file.path.Replace('/',Path.DirectorySeparatorChar)); var backup=Path.Combine(work,"backup",file.path.Replace('/',Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(target)); Directory.CreateDirectory(Path.GetDirectoryName(backup)); if(File.Exists(target)) File.Move(target,backup); File.Move(staged,target); progress("Güncelleme kuruluyor…",85+((++installedCount*14)/updates.Count)); }
        // installed.json is written before the journal is marked committed. A crash between the
        // two rolls the files back, and the next run finds the hash mismatches and downloads them
        // again.
        AtomicText(installedPath,Encoding.UTF8.GetString(current)); journal.committed=true; AtomicText(journalPath,json.Serialize(journal)); Recover();
      } catch { Recover(); throw; }
      progress("Oyun güncel.",100); return release.version;
    }
  }
}
