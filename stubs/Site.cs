// Stand-in for the maker's web site, for trying and testing only: the real one can't be had here.
// It listens on 127.0.0.1 alone, stores every POSTed error report as a file in the folder it is
// given, and serves version.json ({"version": "…"}, the version given at its start) to UpdateCheck.
//   mcs stubs/Site.cs -r:System.Net -out:/tmp/site.exe
//   mono /tmp/site.exe 8765 /tmp/reports 9.9.9.9
//   IZ_REPORT_URL=http://127.0.0.1:8765/report IZ_UPDATE_URL=http://127.0.0.1:8765/version.json
using System;
using System.IO;
using System.Net;
using System.Text;

static class Site
{
    static int Main(string[] args)
    {
        if (args.Length < 3) { Console.Error.WriteLine("usage: site.exe PORT REPORT_FOLDER VERSION"); return 2; }
        string folder = args[1], version = args[2];
        Directory.CreateDirectory(folder);
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        http.Start();
        Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/ (version " + version + ", reports in " + folder + ")");
        for (int n = 1; ; n++)
        {
            HttpListenerContext c = http.GetContext();
            string answer;
            int code = 200;
            if (c.Request.HttpMethod == "POST")
            {
                string body;
                using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                string file = Path.Combine(folder, "report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + n + ".json");
                File.WriteAllText(file, body, new UTF8Encoding(false));
                Console.WriteLine("report " + body.Length + " chars -> " + file);
                answer = "ok";
            }
            else if (c.Request.Url.AbsolutePath.EndsWith("version.json"))
                answer = "{\"version\": \"" + version + "\"}";
            else { code = 404; answer = "not found"; }
            byte[] data = Encoding.UTF8.GetBytes(answer);
            c.Response.StatusCode = code;
            c.Response.ContentType = answer.StartsWith("{") ? "application/json" : "text/plain";
            c.Response.OutputStream.Write(data, 0, data.Length);
            c.Response.Close();
        }
    }
}
