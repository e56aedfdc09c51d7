// Stand-in for the Connect server (remote progress of transfers), taking the calls that
// ConnectResources makes. It listens on http://127.0.0.1:<port>/, answers with client ids,
// group ids and pincodes it generates, and logs each call (method, path, body) as one line to
// standard output and to the log file. It stops when standard input closes.
// Usage: ConnectServer.exe <port> <log file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ConnectServer
{
    public static class Program
    {
        private const int RATE_LIMIT = 60;

        private static readonly HashSet<string> Clients = new HashSet<string>();
        private static readonly Random Random = new Random();
        private static TextWriter Log;
        private static volatile bool Stopping;

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: ConnectServer.exe <port> <log file>");
                return 2;
            }

            var prefix = $"http://127.0.0.1:{int.Parse(args[0])}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            Log = new StreamWriter(args[1], false) { AutoFlush = true };
            listener.Start();
            Console.Error.WriteLine("Connect server listening on " + prefix);

            var serveThread = new Thread(() => Serve(listener)) { IsBackground = true };
            serveThread.Start();

            while (Console.In.ReadLine() != null)
            {
            }

            Stopping = true;
            listener.Close();
            serveThread.Join();
            Log.Dispose();
            return 0;
        }

        private static void Serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (Stopping)
                {
                    return;
                }

                Handle(context);
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            var method = context.Request.HttpMethod;
            var path = context.Request.Url.AbsolutePath;
            var line = $"{method} {path} {body.Replace("\r", " ").Replace("\n", " ")}".TrimEnd();
            Console.WriteLine(line);
            Log.WriteLine(line);

            int status;
            string answer = null;
            var parts = path.Trim('/').Split('/');
            try
            {
                status = Answer(method, parts, out answer);
            }
            catch (Exception exception)
            {
                status = 500;
                answer = Json("error", exception.Message);
            }

            var response = context.Response;
            response.StatusCode = status;
            if (answer != null)
            {
                var bytes = Encoding.UTF8.GetBytes(answer);
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        /// <summary>
        /// The calls: POST clients; PUT and DELETE clients/{id}; DELETE clients/{id}/subscribers;
        /// POST and DELETE clients/{id}/pincodes; POST clients/{id}/transfergroups;
        /// PUT transfers/{uuid}. A call for a client that was not created (or was destroyed) gets 404.
        /// </summary>
        private static int Answer(string method, string[] parts, out string answer)
        {
            answer = null;
            if (parts[0] == "clients")
            {
                if (parts.Length == 1)
                {
                    if (method != "POST")
                    {
                        return 405;
                    }

                    var id = Guid.NewGuid().ToString("N");
                    Clients.Add(id);
                    answer = "{\"id\":\"" + id + "\",\"rateLimit\":" + RATE_LIMIT + "}";
                    return 201;
                }

                if (!Clients.Contains(parts[1]))
                {
                    answer = Json("error", "unknown client");
                    return 404;
                }

                if (parts.Length == 2)
                {
                    switch (method)
                    {
                        case "PUT":
                            answer = Json("id", parts[1]);
                            return 200;
                        case "DELETE":
                            Clients.Remove(parts[1]);
                            return 204;
                        default:
                            return 405;
                    }
                }

                if (parts.Length == 3)
                {
                    switch (method + " " + parts[2])
                    {
                        case "DELETE subscribers":
                        case "DELETE pincodes":
                            return 204;
                        case "POST pincodes":
                            answer = Json("code", Random.Next(100000, 1000000).ToString());
                            return 201;
                        case "POST transfergroups":
                            answer = Json("id", Guid.NewGuid().ToString("N"));
                            return 201;
                    }
                }
            }
            else if (parts[0] == "transfers" && parts.Length == 2 && method == "PUT")
            {
                answer = Json("uuid", parts[1]);
                return 200;
            }

            answer = Json("error", "not found");
            return 404;
        }

        private static string Json(string name, string value)
        {
            return "{\"" + name + "\":\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
        }
    }
}
