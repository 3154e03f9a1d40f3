/*
 * Shows a fixed-size window that checks for updates as soon as it first appears, and checks again
 * and then starts the game executable when the button is clicked. Both paths go through Run, which
 * runs an Updater on a thread-pool thread and gets its progress through ReportProgress. A busy
 * flag shared by the handlers stops runs from overlapping and cancels closing the window while an
 * update is in progress.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class LauncherForm : Form {
  private readonly Label status; private readonly ProgressBar bar; private readonly Button start;
  private readonly string endpoint; private bool busy;
  public LauncherForm(Config config){
    // A missing update URL becomes an empty string, which Run rejects with an error before any
    // network work.
    endpoint=config.updateUrl??"";
    Text=string.IsNullOrWhiteSpace(config.title)?"Metin2":config.title;
    ClientSize=new Size(500,210);FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
    BackColor=Color.FromArgb(22,28,38);ForeColor=Color.White;Font=new Font("Segoe UI",11);
    var title=new Label{Text=Text,Font=new Font("Segoe UI",22,FontStyle.Bold),Location=new Point(25,20),Size=new Size(450,45)};
    status=new Label{Location=new Point(25,80),Size=new Size(450,30),Text="Güncellemeler kontrol edilecek."};
    bar=new ProgressBar{Location=new Point(25,120),Size=new Size(450,16)};
    start=new Button{Location=new Point(305,155),Size=new Size(170,35),Text="Oyunu başlat"};
    start.Click+=async(_,__)=>await Run(true); Controls.AddRange(new Control[]{title,status,bar,start});
    Shown+=async(_,__)=>await Run(false); FormClosing+=(_,e)=>{if(busy) e.Cancel=true;}; }
  private async Task Run(bool launch){
    if(busy)return;busy=true;start.Enabled=false;
    try { if(string.IsNullOrWhiteSpace(endpoint)) throw new IOException("Güncelleme adresi henüz hazırlanmadı.");
      var updater=new Updater(Application.StartupPath,ReportProgress);
      var version=await Task.Run(()=>updater.Update(endpoint));
      status.Text="Hazır · "+version;
      if(launch){
        var executable=Path.Combine(Application.StartupPath,"Metin2Release.exe");
        Process.Start(new ProcessStartInfo(executable){WorkingDirectory=Application.StartupPath,UseShellExecute=true});
        // busy must be cleared before Close, because the FormClosing handler cancels closing while
        // it is set.
        busy=false; Close();
      }
    } catch(Exception ex){ status.Text="Güncelleme tamamlanamadı.";
      MessageBox.Show(this,ex.Message,"Metin2",MessageBoxButtons.OK,MessageBoxIcon.Information);
    } finally { busy=false; start.Enabled=true; }
  }
  /// <summary>
  /// The updater calls this from its worker thread, so BeginInvoke moves the change to the UI
  /// thread; the value is clamped to 0–100 to stay within the ProgressBar's default range.
  /// </summary>
  private void ReportProgress(string text,int percent){ BeginInvoke(new Action(()=>{ status.Text=text; bar.Value=Math.Max(0,Math.Min(100,percent)); })); }
}
