// Stand-in for the maker's web service that serves each organisation's configuration and collects
// the programs' telemetry logs; that service cannot be had. Usage: ConfigServer.exe PORT DATA_FOLDER.
// It listens on 127.0.0.1:PORT. GET .../org_application_configs/{org} answers DATA_FOLDER/{org}.json
// (404 when absent); POST .../service/log/collect/{id} appends the body, one line each, to
// DATA_FOLDER/{id}.log.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ConfigServer
{
    class Program
    {
        static void Main(string[] args)
        {
            string dataFolder = Path.GetFullPath(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"Listening on http://127.0.0.1:{args[0]}/, data in {dataFolder}");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                string id = path.Substring(path.LastIndexOf('/') + 1);
                int status = 404;
                byte[] answer = new byte[0];

                if (context.Request.HttpMethod == "GET" && path.Contains("/org_application_configs/"))
                {
                    string file = Path.Combine(dataFolder, id + ".json");
                    if (id.Length > 0 && File.Exists(file))
                    {
                        answer = File.ReadAllBytes(file);
                        status = 200;
                    }
                }
                else if (context.Request.HttpMethod == "POST" && path.Contains("/service/log/collect/") && id.Length > 0)
                {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        File.AppendAllText(Path.Combine(dataFolder, id + ".log"), reader.ReadToEnd() + "\n");
                    status = 200;
                }

                Console.WriteLine($"{context.Request.HttpMethod} {path} {status}");
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
