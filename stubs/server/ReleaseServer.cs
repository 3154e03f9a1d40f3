// Stand-in for the release server, the static HTTPS host of the maker's signed releases. It builds a
// release from a folder of game files, signs it with the stand-in release key (stubs/SigningKey.cs
// holds its public half) and serves current.json and objects/<sha256> over HTTP on 127.0.0.1.
// Usage: mono ReleaseServer.exe <folder> <version> <sequence> <port>
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class ReleaseServer : IDisposable
{
    const string PrivateKey = "<RSAKeyValue><Modulus>tSICO8kpqU6BkBrz4ZsxlOhmesz17sJm/orH6yl4fWH1LHJuPGbAKQU/mon7wFvbpTEPtISbWrXSOIf3KAub4vIj86ULrUOVn8hjLdUEyfYZo3BFxAMKV2wCyGH5R+wKxJLR7lcYgPTjSnSF3fJm2CuRNngrpSnbgakajpthmh3UVwaWBA38uhMmw+cwp3AT0colvuE1cor1Yr+Qwh7lSU2C27TjtZxPU44rXMLMFUHJQBal2OAX9pRzqiGv4gcLcBwjCXs8fTwZ+s4ayaMM3nx2U4yGO/lycQdNpsXTkAMq3gzM5D0SyJbs6DJxni4URCb5exLhxHcGZpf7g08UnQ==</Modulus><Exponent>AQAB</Exponent><P>vwmCShY/7el/TO0aaQDBu+azPUdnQAO50W/YX62lYnZqIO3xxPrnSdYtJyu5sETeOt994JaelGu4BHLw+EJbWFQf5A2dTwpCNBizuPdpEHEcQOkQMnJ2hcDvR0jak/3ZMvVm5yNldnZRr73gAhtWQNGW3haSJ8wsw8hYZlE7TtM=</P><Q>8rpLQhD9gF+OMOjH8jvNLkCjBbEpu8ZEk31jMaTnxZdILRzAOP7K9Ix9D3ygOKfUYtKuLQpLAkFYzH6wvM1tF7Xehccm3jxo8ID/Bx0le7Yv/PcMXwx/MoglwIqs/JuwIT1XFQ1s+QepfR7b8Me0XXyU6ZsKDB59UAZloQm1SM8=</Q><DP>S4v6H0xPOcmWExjM0et/scwY48nh9fnDOSTO339vININRDp02t4SKyvsrUnoY+HINGX/hJpr2ewDWJcP3k13jCWweuI7bG91IN8H68TDosHoV28Tfa+wWVKkDX+tGMtRYoqTiCKCVGeUBDjFZm/jGz0HOYqZf+2JYl9PPh8vogs=</DP><DQ>qsTehdCmSVbxFv/vDEF+jXf0OeD216EaRhoFW7wFREK3COYdZvv7linxIqAvqSyKhCxtVkrTkvaenuDTP0HX6sKNl9kRQ3GE8xAOXNbotCztfi/hiE2mf8rBpMDsC50NQZWCWtFjRaFaYSkA3FnkT5GCwwfM/dHFoDOf9Lh7zok=</DQ><InverseQ>IK9VWg46bspa0k0BOV0O2VMy2BGlcY+KAHvbgCcoqaUhuBV57jnhsAMQVgzfxfOKPvtHnaDI/Yy3OS3mvPuMTN1f/Dy8Y52CDpMFCIn0byy5hyWi/wwptaRYEm4zeR9Ae5Iko5S3Yg/WQPld4GlKGBSz6sz4NizEHzZkojYdM+0=</InverseQ><D>OP7gkQt1jo7jegLhJuZ8rYyLYqzH3j9RxVrKGZdNELcYPMotIdh7Mu0x3GD61MaS0OIlPPpVIDACXEN8ZB9zB/CFm48do4GWvVaCztMu1JYZ7zHO4iTKxkN4hLE/jYAay0wfvs2tKjbkpnMQBIzYC8F5yhf6M9h998jMUH9YMPQVdRoHnnIJwEq1o1/l/+GmCLq6awine//vHOtSHztOvkjST8qHm5/FgOdaAsLWZ9bVL6zYBRQODqHbPA8ZT7rfjzxfINVRdiwa6ll/K2euMPZ9bOWXrzpTA2rayePXklM4V2NPjIVLqJhlz7WTnzNDVQmb2vb7MYOp+lpc168TyQ==</D></RSAKeyValue>";
    // What is served, by path under the base address; anything else answers 404.
    public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
    readonly HttpListener listener = new HttpListener();

    static void Main(string[] args)
    {
        new ReleaseServer(int.Parse(args[3])).Publish(args[0], args[1], long.Parse(args[2]));
        Console.WriteLine("http://127.0.0.1:" + args[3] + "/ serves " + args[1]);
        Thread.Sleep(Timeout.Infinite);
    }

    public ReleaseServer(int port)
    {
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (Exception) { return; }
            byte[] body;
            context.Response.StatusCode = Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body) ? 200 : 404;
            if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    // Makes the release from the files under the folder, with their real sizes and hashes.
    public void Publish(string folder, string version, long sequence)
    {
        folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal).Select(p =>
        {
            var bytes = File.ReadAllBytes(p);
            var hash = string.Concat(SHA256.Create().ComputeHash(bytes).Select(b => b.ToString("x2")));
            Files["objects/" + hash] = bytes;
            return new { path = p.Substring(folder.Length).Replace(Path.DirectorySeparatorChar, '/'), size = bytes.LongLength, sha256 = hash };
        }).ToList();
        Publish(new { schema = 1, version, sequence, executable = "Metin2Release.exe", files });
    }

    // Serves any release object as the signed current.json and returns its payload.
    public byte[] Publish(object release)
    {
        var payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(release));
        Files["current.json"] = Envelope(payload, Sign(payload));
        return payload;
    }

    // RSA PKCS#1 v1.5 with SHA-256 over the payload bytes.
    public static byte[] Sign(byte[] payload)
    {
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(PrivateKey);
            return rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
        }
    }

    public static byte[] Envelope(byte[] payload, byte[] signature)
    {
        return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
    }

    public void Dispose() { listener.Close(); }
}
