// STAND-IN: not a Valrolor event-analysis server. It listens on http://localhost:<port>/,
// answers each POST with 200 OK and appends its body, one line each, to the file it names, so
// that a run can read what the connector sent.
// Usage: mono ValrolorServer.exe <port> <file>
using System;
using System.IO;
using System.Net;

namespace ValrolorServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Valrolor stand-in on port {0}, writing to {1}", args[0], args[1]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                if (context.Request.HttpMethod == "POST")
                {
                    using (StreamReader reader = new StreamReader(context.Request.InputStream))
                        File.AppendAllText(args[1], reader.ReadToEnd() + Environment.NewLine);
                }
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }
}
