// Stand-ins for the .NET 8 members that src/ uses and net48 lacks (Polyfill supplies the rest).
// Each is written from its callers in src/ and does only what they need.
using System.Net;

namespace System.Net.Http
{
    /// <summary>BoardLocator's handler: an HttpClientHandler that keeps the drain timeout it is given.</summary>
    internal sealed class SocketsHttpHandler : HttpClientHandler
    {
        public TimeSpan ResponseDrainTimeout { get; set; }
    }
}

namespace ReminderBoardLauncher
{
    /// <summary>What the .NET Windows Forms template generates for Program.Main.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    internal static class Net48Extensions
    {
        extension(Environment)
        {
            /// <summary>The launcher's own .exe: under Mono the process itself is the mono binary.</summary>
            public static string? ProcessPath => typeof(Net48Extensions).Assembly.Location;
        }

        extension(Dns)
        {
            /// <summary>Gives up, with a cancelled task, as soon as the token is cancelled.</summary>
            public static async Task<IPAddress[]> GetHostAddressesAsync(string host, CancellationToken ct)
            {
                var cancelled = new TaskCompletionSource<IPAddress[]>();
                using (ct.Register(() => cancelled.TrySetCanceled(ct)))
                    return await await Task.WhenAny(Dns.GetHostAddressesAsync(host), cancelled.Task);
            }
        }
    }
}
