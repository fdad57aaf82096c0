// Stand-in for the vendor's licence server, which can't be had here. It listens on a port of this
// machine, reads the JSON that EntitlementService posts ({"key", "product"}) and refuses every key
// with a message. It never answers "entitled".
using System;
using System.IO;
using System.Net;
using System.Text;

namespace LicenseServer
{
    public static class Program
    {
        private const string Refusal =
            "{\"entitled\":false,\"feature1\":false,\"expiry\":null," +
            "\"message\":\"This entitlement key is not valid. Please open About to enter a valid key.\"}";

        /// <summary>
        /// Usage: LicenseServer [port]. Serves http://127.0.0.1:port/ until the process is stopped.
        /// </summary>
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Licence server stand-in listening on http://127.0.0.1:{port}/");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    reader.ReadToEnd();
                }

                byte[] body = Encoding.UTF8.GetBytes(Refusal);
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
