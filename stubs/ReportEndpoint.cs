// Stand-in for the outside form-delivery service that Help > Submit a Problem posts its report to;
// that service cannot be reached from here, so this small local one takes its place. It listens on
// 127.0.0.1 only. A POST to /f/<form id> with a JSON object body is appended, with its form id, to
// the outbox file as one JSON object a line and answered 200; a body that is not a JSON object
// gets 400 and any other method 405.
// Run: dotnet run stubs/ReportEndpoint.cs -- <port> <outbox-file>
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = int.Parse(args[0]);
var outbox = args[1];
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Report endpoint stand-in: http://127.0.0.1:{port}/f/<form id> -> {outbox}");

while (true)
{
    var context = await listener.GetContextAsync();
    var (status, body) = Handle(context.Request);
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} -> {status}");
}

(int Status, string Body) Handle(HttpListenerRequest request)
{
    if (request.HttpMethod != "POST") return (405, "{\"ok\":false,\"error\":\"Method not allowed.\"}");
    var path = request.Url!.AbsolutePath;
    if (!path.StartsWith("/f/") || path.Length == 3) return (404, "{\"ok\":false,\"error\":\"No such form.\"}");

    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
    JsonObject? report;
    try { report = JsonNode.Parse(reader.ReadToEnd()) as JsonObject; }
    catch (JsonException) { report = null; }
    if (report == null) return (400, "{\"ok\":false,\"error\":\"The body is not a JSON object.\"}");

    report["formId"] = path.Substring(3);
    File.AppendAllText(outbox, report.ToJsonString() + Environment.NewLine);
    return (200, "{\"ok\":true}");
}
