// Stand-in for the node release list server, which can't be had here. It serves releases.json,
// kept beside this file, to every GET on http://127.0.0.1:<port>/, the port given as the first
// argument or 5088. Start it with: dotnet run stubs/ReleaseFeed.cs [port]
using System.Net;

string port = args.Length > 0 ? args[0] : "5088";
string file = Path.Combine((string)AppContext.GetData("EntryPointFileDirectoryPath")!, "releases.json");
using HttpListener listener = new();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Serving {file} on http://127.0.0.1:{port}/");
while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    byte[] body = File.ReadAllBytes(file);
    context.Response.ContentType = "application/json";
    context.Response.ContentLength64 = body.Length;
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
