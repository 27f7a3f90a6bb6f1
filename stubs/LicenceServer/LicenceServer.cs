// Stand-in for the activation server of 002_C1LicenseActivation: it listens on 127.0.0.1 at the
// port given as its argument, prints each request it gets and refuses every one (403 Forbidden).
// It never accepts, whatever it is sent.
using System;
using System.IO;
using System.Net;

public static class LicenceServer
{
    static void Main(string[] args)
    {
        Refuse(Listen(int.Parse(args[0])));
    }

    public static HttpListener Listen(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Licence server stand-in listening on 127.0.0.1:" + port);
        return listener;
    }

    // Answers every request with a refusal until the listener stops.
    public static void Refuse(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (HttpListenerException)
            {
                return;
            }
            using (var reader = new StreamReader(context.Request.InputStream))
                Console.WriteLine("{0} {1} {2}", context.Request.HttpMethod, context.Request.Url, reader.ReadToEnd());
            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            context.Response.Close();
        }
    }
}
