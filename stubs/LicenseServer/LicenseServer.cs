// Stand-in for the licence server that 001's client calls with --local (http://127.0.0.1:4387).
// The real server cannot be had here. This one answers every request (device request, status,
// recovery, admin approval, releases, anything else) with 403 and {"error": "..."}: it grants
// nothing, holds no private key and signs nothing, for any input or setting.
using System;
using System.Net;
using System.Text;

static class LicenseServer
{
    const string Refusal = "Bu yerel lisans sunucusu yalnızca bir yer tutucudur ve hiçbir şey vermez: onay, lisans, kurtarma izni veya sürüm yoktur.";

    static void Main()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:4387/");
        listener.Start();
        Console.WriteLine("Lisans sunucusu yer tutucusu http://127.0.0.1:4387/ adresinde; her isteği reddeder.");
        var body = Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { error = Refusal }));
        while (true)
        {
            var context = listener.GetContext();
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> 403");
            var response = context.Response;
            response.StatusCode = 403;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
