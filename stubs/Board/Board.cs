// Stand-in for a reminder board: the web server on a Raspberry Pi that these machines don't have.
// It answers what the launcher asks of a board, from its arguments:
//   mono Board.exe PORT LABEL DEVICE-ID TITLE [HELD-ADDRESS ...]
using System.Net;
using System.Text;
using System.Text.Json;

using var board = new BoardServer(int.Parse(args[0]), args[1], args[2], args[3], args.Skip(4).ToArray());
Console.WriteLine($"Board '{args[1]}' answers at {board.Address}; Ctrl+C stops it.");
Thread.Sleep(Timeout.Infinite);

/// <summary>A board on 127.0.0.1: its identity, the addresses it holds, and its page.</summary>
public sealed class BoardServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _label;
    private readonly string _deviceId;
    private readonly string _title;
    private readonly string[] _addresses;

    /// <summary>Without held addresses given, the board holds its own, bare like a management IP.</summary>
    public BoardServer(int port, string label, string deviceId, string title, params string[] heldAddresses)
    {
        Address = $"http://127.0.0.1:{port}";
        _label = label;
        _deviceId = deviceId;
        _title = title;
        _addresses = heldAddresses.Length > 0 ? heldAddresses : [$"127.0.0.1:{port}"];
        _listener.Prefixes.Add(Address + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    public string Address { get; }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return; // closed
            }
            var (status, type, body) = context.Request.Url.AbsolutePath switch
            {
                // A board with an admin password shows its identity only to a client that asks for
                // the hostname exposure.
                "/api/identity" when context.Request.Headers["X-Exposures"] != "hostname" =>
                    (401, "application/json", "{\"error\":\"unauthorized\"}"),
                "/api/identity" => (200, "application/json", JsonSerializer.Serialize(new
                {
                    boardName = _title,
                    boardType = "reminder-board",
                    provisioned = true,
                    setupMode = false,
                    host = _label + ".local",
                    hostLabel = _label,
                    effectiveHost = _label + ".local",
                    scheme = "http",
                    managementAddress = Address,
                    managementAddresses = _addresses,
                    deviceId = _deviceId,
                })),
                "/api/hostnames" => (200, "application/json",
                    JsonSerializer.Serialize(new { managementAddresses = _addresses })),
                "/" => (200, "text/html",
                    $"<!DOCTYPE html><html><head><title>{WebUtility.HtmlEncode(_title)}</title></head>" +
                    $"<body><h1>{WebUtility.HtmlEncode(_title)}</h1><p>Reminders for {WebUtility.HtmlEncode(_label)}.</p></body></html>"),
                _ => (404, "text/plain", "not found"),
            };
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
