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
        // Forces TLS 1.2 before any network use; on .NET Framework 4.5 the default protocol set
        // does not include it, so HTTPS downloads would fail against servers requiring it.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        if (args.Contains("--update-only"))
        {
            try
            {
                // Without --root the update targets the program's own folder.
                var root = Value(args, "--root") ?? AppDomain.CurrentDomain.BaseDirectory;
                var url = Value(args, "--url");
                var updater = new Updater(root, (text, p) => { });
                // A missing --url is passed as an empty string, so the updater decides how to fail
                // rather than Main.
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
            // The settings file must sit beside the executable; a missing or malformed file ends
            // in the message box below with exit code 1.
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

    static string Value(string[] a, string key)
    {
        var i = Array.IndexOf(a, key);
        // A key given as the last argument has no value and counts as absent.
        if (i < 0 || i + 1 >= a.Length) return null;
        return a[i + 1];
    }
}

internal static class SigningKey
{
    public const string Xml = "<RSAKeyValue><Modulus>m++s5iL0tgustJDPrSQhpfVaKYdDGytucoSvNVZTLsWPaPHTZCw7as1m1A8/12W0f7ilWVlHV+2RwbkQ/pcAuhUJaw3NINIkyqgm9OG/UbmYqTe/xd4cwuTc8A3gc5y0HVDShrP5Gz/cc+QE4S2ZJfepL8AOeb3UNZiBV6wq6lKLTOcW8SbmwkilObZa2OHeeKX8QeRHnz2dCY9A5iwtuLG7HPVvY82Ou8Ufj7qYFJDafeHhVfJH91YM9qxHHzOds3P6msCBooH81LVzm7uKDuQWat88MEZgRWJ7p1Yv+R5Xj4nD9RRJnvzUgT4Tacl4vth+vX2XIUbdc126BbFgOY6dWs57bXQ2zs30AFT+fUSflQ/PhRm5L8A0U/Kqbk7PMO64DMonzWvNUs6Ew2bFWLZgNqo+NHD8AGJHBu3KEsnsGGi75uqVMYAsEIc6hSY6tw1ZFv+6tMQZSlvwsRcFfxMcXDE2DYj5Yv+kR/VRurosVBZCg+DpyKALiI+UrYaT</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
