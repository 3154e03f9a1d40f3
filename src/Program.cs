/*
 * Starts either a console-only update or the launcher window. With --update-only, an Updater runs
 * on the --root folder (default: the app's base directory) and the --url value, then prints its
 * result and returns 0, or prints the error and returns 1. Otherwise launcher.json beside the
 * executable becomes the Config for LauncherForm, and any failure shows a message box and returns
 * 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        if (args.Contains("--update-only"))
        {
            try
            {
                var root = Value(args, "--root") ?? AppDomain.CurrentDomain.BaseDirectory;
                var url = Value(args, "--url");
                // The progress callback does nothing, so this mode prints only the final result.
                var updater = new Updater(root, (text, p) => { });
                var result = updater.Update(url ?? "");
                Console.WriteLine(result);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            var configPath = Path.Combine(Application.StartupPath, "launcher.json");
            var cfg = new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(configPath));
            Application.Run(new LauncherForm(cfg));
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Başlatıcı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }
    }

    static string Value(string[] args, string key)
    {
        var i = Array.IndexOf(args, key);
        // A key given as the last argument has no value, so args {"--root"} yields null and the
        // base directory is used.
        if (i < 0 || i + 1 >= args.Length) return null;
        return args[i + 1];
    }
}
