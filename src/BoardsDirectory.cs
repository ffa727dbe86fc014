using System.Net;
using System.Net.Sockets;
using DnsClient;

namespace ReminderBoardLauncher;

/// <summary>
/// What a board says about itself, and what the network's mDNS responder says about the
/// factory name.
/// </summary>
public static class BoardsDirectory
{
    /// <summary>The mDNS group, unless TASKMASTER_MDNS (host:port) points the query elsewhere.</summary>
    private const string MulticastEndpoint = "224.0.0.251:5353";

    /// <summary>/api/identity, in the order ParseIdentity reads it.</summary>
    public sealed record Identity(
        string? BoardName,
        string? BoardType,
        bool Provisioned,
        bool SetupMode,
        string? Host,
        string? HostLabel,
        string? EffectiveHost,
        string? Scheme,
        string? ManagementAddress,
        string[] ManagementAddresses,
        string? DeviceId);

    /// <summary>Where a board answers, and which device it is (null when only the address is known).</summary>
    public sealed record Entry(string? Address, string? DeviceId);

    /// <summary>
    /// The board's entry, or null with the reason in problem. Its per-board name is remembered for
    /// the next candidate list.
    /// </summary>
    public static Entry? Encode(Identity? identity, out string? problem)
    {
        if (identity == null || string.IsNullOrWhiteSpace(identity.DeviceId))
        {
            problem = identity == null ? "no identity" : "no deviceId";
            return null;
        }
        problem = null;
        if (!string.IsNullOrWhiteSpace(identity.HostLabel))
            Boards.Learn(identity.HostLabel!);
        return new Entry(identity.ManagementAddress, identity.DeviceId);
    }

    /// <summary>
    /// One mDNS query for the factory name. Runs on the UI thread, so it waits half a second at
    /// most; no answer or any error gives null.
    /// </summary>
    public static Entry? FindViaMulticast()
    {
        try
        {
            var target = Environment.GetEnvironmentVariable("TASKMASTER_MDNS") ?? MulticastEndpoint;
            var colon = target.LastIndexOf(':');
            var server = new NameServer(IPAddress.Parse(target.Substring(0, colon)), int.Parse(target.Substring(colon + 1)));
            var client = new LookupClient(new LookupClientOptions(server)
            {
                Timeout = TimeSpan.FromMilliseconds(500),
                Retries = 0,
                UseCache = false,
            });
            var address = client.Query("reminder-board.local", QueryType.A).Answers.ARecords()
                .Select(record => record.Address.ToString())
                .FirstOrDefault(answer => !IsLinkLocal(answer));
            return address == null ? null : new Entry(address, null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>169.254.0.0/16 or fe80::/10; false for anything that isn't an address.</summary>
    public static bool IsLinkLocal(string address) =>
        IPAddress.TryParse(address, out var ip)
        && (ip.AddressFamily == AddressFamily.InterNetworkV6 ? ip.IsIPv6LinkLocal : ip.GetAddressBytes() is [169, 254, ..]);
}
