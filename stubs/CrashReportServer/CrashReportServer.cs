// Stand-in for the crash-report server that GameController.SendCrashReport posts to and `load_crash` reads from,
// written from those callers. Here it is a small HTTP server on this machine (127.0.0.1) that keeps each posted
// report under its guid in a folder and serves it back:
//   POST /crashes                 multipart form: "data" (the report's JSON, with its "guid") and the files
//                                 "files.SaveFile", "files.ScenarioFile", each optional and kept as posted.
//   GET  /crashes/<guid>          the report's JSON, with "SaveFile" and "ScenarioFile" each a list holding
//                                 {"url": "/crashes/<guid>/<Field>"} when that file was posted, else empty.
//   GET  /crashes/<guid>/<Field>  that file's bytes as posted.
// An unknown guid or path answers 404.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json.Linq;

public sealed class CrashReportServer : IDisposable
{
    private const string FilesPrefix = "files.";
    private static readonly string[] s_fileFields = { "SaveFile", "ScenarioFile" };

    private readonly string m_folder;
    private readonly HttpListener m_listener = new HttpListener();

    /// <summary>The server's address, e.g. http://127.0.0.1:5077 (no trailing slash).</summary>
    public readonly string url;

    /// <summary>Starts serving the reports kept in folder on the given port of 127.0.0.1 (0: a free one).</summary>
    public CrashReportServer(string folder, int port = 0)
    {
        m_folder = folder;
        Directory.CreateDirectory(folder);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        url = "http://127.0.0.1:" + port;
        m_listener.Prefixes.Add(url + "/");
        m_listener.Prefixes.Add("http://localhost:" + port + "/");
        m_listener.Start();
        System.Threading.Tasks.Task.Run(Serve);
    }

    private async System.Threading.Tasks.Task Serve()
    {
        while (m_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await m_listener.GetContextAsync();
            }
            catch (Exception) when (!m_listener.IsListening)
            {
                return;
            }
            try
            {
                await Handle(context.Request, context.Response);
            }
            catch (Exception e)
            {
                Reply(context.Response, 500, Encoding.UTF8.GetBytes(e.Message), "text/plain");
            }
        }
    }

    private async System.Threading.Tasks.Task Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url.AbsolutePath.Trim('/').Split('/');
        if (request.HttpMethod == "POST" && path.Length == 1 && path[0] == "crashes")
        {
            var report = await Store(request);
            Reply(response, 200, Encoding.UTF8.GetBytes(report), "application/json");
            return;
        }
        if (request.HttpMethod == "GET" && path.Length >= 2 && path.Length <= 3 && path[0] == "crashes" && Guid.TryParse(path[1], out var guid))
        {
            var file = Path.Combine(m_folder, guid.ToString(), path.Length == 2 ? "report.json" : Path.GetFileName(path[2]));
            if (File.Exists(file))
            {
                Reply(response, 200, File.ReadAllBytes(file), path.Length == 2 ? "application/json" : "application/octet-stream");
                return;
            }
        }
        Reply(response, 404, Encoding.UTF8.GetBytes("not found"), "text/plain");
    }

    /// <summary>Keeps the posted report's data and files under its guid; returns the report as it is served.</summary>
    private async System.Threading.Tasks.Task<string> Store(HttpListenerRequest request)
    {
        var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value;
        var reader = new MultipartReader(boundary, request.InputStream);
        JObject report = null;
        var files = new System.Collections.Generic.Dictionary<string, byte[]>();
        MultipartSection section;
        while ((section = await reader.ReadNextSectionAsync()) != null)
        {
            var name = HeaderUtilities.RemoveQuotes(ContentDispositionHeaderValue.Parse(section.ContentDisposition).Name).Value;
            var body = new MemoryStream();
            await section.Body.CopyToAsync(body);
            if (name == "data")
            {
                report = JObject.Parse(Encoding.UTF8.GetString(body.ToArray()));
            }
            else if (name.StartsWith(FilesPrefix) && s_fileFields.Contains(name.Substring(FilesPrefix.Length)))
            {
                files[name.Substring(FilesPrefix.Length)] = body.ToArray();
            }
        }

        var guid = Guid.Parse((string)report["guid"]).ToString();
        var folder = Path.Combine(m_folder, guid);
        Directory.CreateDirectory(folder);
        foreach (var field in s_fileFields)
        {
            report[field] = new JArray();
            if (files.TryGetValue(field, out var data))
            {
                File.WriteAllBytes(Path.Combine(folder, field), data);
                ((JArray)report[field]).Add(new JObject { ["url"] = $"/crashes/{guid}/{field}" });
            }
        }
        var text = report.ToString();
        File.WriteAllText(Path.Combine(folder, "report.json"), text);
        return text;
    }

    private static void Reply(HttpListenerResponse response, int status, byte[] body, string contentType)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
        response.Close();
    }

    public void Dispose()
    {
        m_listener.Close();
    }
}
