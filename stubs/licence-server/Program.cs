// Stand-in for the licence and update server (ALNEREL_API). It holds no key and signs nothing:
// every request on http://127.0.0.1:<port>/ is refused with 403.
using System;
using System.Net;
using System.Text;

static class Program
{
    static void Main(string[] args)
    {
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
        http.Start();
        Console.WriteLine($"Refusing all requests on http://127.0.0.1:{args[0]}/");
        var body = Encoding.UTF8.GetBytes("{\"error\":\"refused\",\"message\":\"This server issues no licences, trials or updates.\"}");
        while (true)
        {
            var c = http.GetContext();
            c.Response.StatusCode = 403;
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
    }
}
