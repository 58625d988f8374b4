// Stand-in for the licence web, which can't be had here. It serves the client's three requests
// (activate, check, release) on the loopback address given on the command line, for example
// http://127.0.0.1:5080/licencias/, and always refuses, naming the product and tax ID it was sent.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseWebStub;

public static class Program
{
    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/licencias/";
        using var listener = Start(prefix);
        Console.WriteLine("WEB de licencias de prueba en " + prefix + " (Ctrl+C para parar).");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
        listener.Start();
        _ = Task.Run(() => ServeAsync(listener));
        return listener;
    }

    private static async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            Refuse(context);
        }
    }

    private static void Refuse(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        using var request = JsonDocument.Parse(reader.ReadToEnd());
        var action = context.Request.Url.Segments.Last();
        var answer = new Dictionary<string, object>
        {
            ["ok"] = false,
            ["state"] = "rechazada",
            ["operative"] = false,
            ["allow_use"] = false,
            ["error"] = "WEB de licencias de prueba: solicitud '" + action + "' rechazada (producto " + Field(request, "product_code") + ", CIF/NIF " + Field(request, "tax_id") + ")."
        };
        var body = JsonSerializer.SerializeToUtf8Bytes(answer);
        context.Response.StatusCode = 403;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }

    private static string Field(JsonDocument request, string name)
    {
        return request.RootElement.TryGetProperty(name, out var value) ? value.ToString() : string.Empty;
    }
}
