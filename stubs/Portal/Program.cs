// Stand-in for the portal's pairing service, which can't be reached from here. Started with its base
// URL, it prints a new setup code on start and for each line read on its input. A code holds ten
// minutes and can be claimed once with POST /api/tracking/pair-claim {"code":"..."}, which answers
// the site URL and a new device id and secret.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class Portal
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly Dictionary<string, DateTime> Codes = new Dictionary<string, DateTime>();

    static void Main(string[] args)
    {
        string site = args[0].TrimEnd('/');
        var listener = new HttpListener();
        listener.Prefixes.Add(site + "/");
        listener.Start();
        NewCode();
        new Thread(() => { while (Console.ReadLine() != null) NewCode(); }) { IsBackground = true }.Start();
        while (true) Answer(listener.GetContext(), site);
    }

    static string Hex(int length)
    {
        var bytes = new byte[length / 2];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    static void NewCode()
    {
        string code = Hex(48);
        lock (Codes) Codes[code] = DateTime.UtcNow.AddMinutes(10);
        Console.WriteLine(code);
    }

    static void Answer(HttpListenerContext context, string site)
    {
        int status = 404; object reply = new { error = "Nicht gefunden." };
        if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/api/tracking/pair-claim")
        {
            string code = "";
            try { using (var reader = new StreamReader(context.Request.InputStream)) code = (string)Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd())["code"]; } catch { }
            DateTime expires; bool valid;
            lock (Codes) { valid = code != null && Codes.TryGetValue(code, out expires) && expires > DateTime.UtcNow; if (valid) Codes.Remove(code); }
            status = valid ? 200 : 400;
            reply = valid ? (object)new { siteUrl = site, deviceId = Hex(32), secret = Hex(64) } : new { error = "Einrichtungscode ungültig oder abgelaufen." };
        }
        byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(reply));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }
}
