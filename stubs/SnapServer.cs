// Stand-in for the welrinix.online web service (api.php: register, upload, status, deleteall, and
// the stored files behind the links), for running and testing the program on this machine.
// Usage: mono SnapServer.exe PORT DATA_FOLDER   (listens on 127.0.0.1 only)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class SnapServer
{
    private const long FolderLimit = 104857600;
    private const string UserPattern = "^[a-z0-9][a-z0-9_-]{2,23}$";

    private static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1]);
        Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Thread th = new Thread(delegate()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }
                try { Handle(ctx, dataFolder); }
                catch (Exception ex) { Answer(ctx, 500, Error(ex.Message)); }
            }
        });
        th.IsBackground = true;
        th.Start();
        return listener;
    }

    private static void Handle(HttpListenerContext ctx, string data)
    {
        HttpListenerRequest req = ctx.Request;
        string action = req.QueryString["action"];
        if (action == null)
        {
            ServeFile(ctx, data);
            return;
        }
        if (req.HttpMethod != "POST")
        {
            Answer(ctx, 405, Error("Use POST."));
            return;
        }
        if (action == "register")
        {
            Register(ctx, data);
            return;
        }

        string user = req.Headers["X-Snap-User"] ?? "";
        string tokenFile = Path.Combine(data, user + ".token");
        if (!Regex.IsMatch(user, UserPattern) || !File.Exists(tokenFile)
            || File.ReadAllText(tokenFile) != (req.Headers["X-Snap-Token"] ?? ""))
        {
            Answer(ctx, 401, Error("Your login is not valid. Choose a new username in Preferences."));
            return;
        }
        string folder = Path.Combine(data, user);
        Dictionary<string, object> result = new Dictionary<string, object> { { "ok", true } };
        switch (action)
        {
            case "upload":
                string ext = req.ContentType == "video/mp4" ? ".mp4" : req.ContentType == "image/jpeg" ? ".jpg" : null;
                if (ext == null)
                {
                    Answer(ctx, 415, Error("Only image/jpeg and video/mp4 can be uploaded."));
                    return;
                }
                // Names that sort by age, so the oldest files come first.
                string name = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ext;
                using (FileStream fs = File.Create(Path.Combine(folder, name)))
                    req.InputStream.CopyTo(fs);
                int pruned = 0;
                long used = Files(folder).Sum(f => f.Length);
                foreach (FileInfo old in Files(folder).Where(f => f.Name != name))
                {
                    if (used <= FolderLimit) break;
                    used -= old.Length;
                    old.Delete();
                    pruned++;
                }
                result["url"] = req.Url.GetLeftPart(UriPartial.Authority) + "/" + user + "/" + name;
                result["pruned"] = pruned;
                break;
            case "status":
                result["count"] = Files(folder).Count();
                result["used"] = Files(folder).Sum(f => f.Length);
                break;
            case "deleteall":
                int deleted = 0;
                foreach (FileInfo f in Files(folder))
                {
                    f.Delete();
                    deleted++;
                }
                result["deleted"] = deleted;
                break;
            default:
                Answer(ctx, 400, Error("Unknown action."));
                return;
        }
        Answer(ctx, 200, result);
    }

    private static void Register(HttpListenerContext ctx, string data)
    {
        string form;
        using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            form = reader.ReadToEnd();
        string user = "";
        foreach (string pair in form.Split('&'))
        {
            if (pair.StartsWith("username="))
                user = Uri.UnescapeDataString(pair.Substring(9).Replace('+', ' '));
        }
        if (!Regex.IsMatch(user, UserPattern))
        {
            Answer(ctx, 400, Error("Usernames must be 3-24 characters long and use only a-z, 0-9, - and _."));
            return;
        }
        string tokenFile = Path.Combine(data, user + ".token");
        if (File.Exists(tokenFile))
        {
            Answer(ctx, 409, Error("The username " + user + " is already taken. Please choose another."));
            return;
        }
        byte[] random = new byte[24];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            rng.GetBytes(random);
        string token = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
        Directory.CreateDirectory(Path.Combine(data, user));
        File.WriteAllText(tokenFile, token);
        Answer(ctx, 200, new Dictionary<string, object> { { "ok", true }, { "username", user }, { "token", token } });
    }

    // GET /USER/FILE
    private static void ServeFile(HttpListenerContext ctx, string data)
    {
        string[] parts = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
        string path = parts.Length == 2 && Regex.IsMatch(parts[0], UserPattern)
                      && Regex.IsMatch(parts[1], @"^[0-9-]+\.(jpg|mp4)$")
                      ? Path.Combine(data, parts[0], parts[1]) : null;
        if (path == null || !File.Exists(path))
        {
            Answer(ctx, 404, Error("Not found."));
            return;
        }
        byte[] body = File.ReadAllBytes(path);
        ctx.Response.ContentType = path.EndsWith(".mp4") ? "video/mp4" : "image/jpeg";
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
    }

    private static IEnumerable<FileInfo> Files(string folder)
    {
        return new DirectoryInfo(folder).GetFiles().OrderBy(f => f.Name);
    }

    private static Dictionary<string, object> Error(string message)
    {
        return new Dictionary<string, object> { { "ok", false }, { "error", message } };
    }

    private static void Answer(HttpListenerContext ctx, int status, Dictionary<string, object> obj)
    {
        byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(obj));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
    }
}
