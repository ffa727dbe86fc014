using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace ReminderBoardLauncher;

/// <summary>
/// Finds a reminder board, because a board that moves with the TV's IP address
/// defeats the whole point of a fixed wall display.
///
/// Order matters: everything answers the same /api/state, so for a brief window
/// a single-board address can answer on a neighbouring board's IP while its own
/// .local name is still taken. We therefore try the names that identify a
/// specific board first, and only trust a bare IP if another board
/// advertises a managed address that's currently free.
/// </summary>
public static class BoardLocator
{
    private const int Port = 7881;

    /// <summary>How long a single HTTP check gets. Keep small: worst case is
    /// (candidates x this) before we decide to poll again.</summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(1.6);

    /// <summary>Overall budget for one sweep, so a black-holing address family
    /// can't stack timeouts.</summary>
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(8);

    /// <summary>
    /// One client is shared by every probe. Time limits come from the cancellation tokens passed
    /// with each request.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        // Pi sends "application/json; charset=utf-8"; Encoding.GetEncoding on
        // that string throws in .NET.
        ResponseDrainTimeout = TimeSpan.FromSeconds(1),
    })
    { DefaultRequestHeaders = { { "User-Agent", "TaskMaster-launcher" } } };

    /// <summary>
    /// Every place worth trying, most specific first. Managed per-board names
    /// lead because they name the board; "reminder-board.local" comes next as
    /// the stable factory address.
    ///
    /// "raspberrypi.local" is deliberately absent: it's the name every board
    /// uses while it's still setting up, i.e. a specific board that is not
    /// ours - matching it would make the launcher display the wrong board
    /// (this already happened once whilst cottage was commissioning).
    /// </summary>
    public static List<string> Candidates(LauncherSettings settings)
    {
        // List order is probe order: manual address, known names, last good address, multicast
        // answer, then the factory name.
        var candidates = new List<string>();

        void Add(string? address)
        {
            var normalized = Normalize(address);
            // Entries are compared after normalizing, so spellings that reduce to the same address
            // are tried once, at their first position.
            if (normalized != null && !candidates.Contains(normalized))
                candidates.Add(normalized);
        }

        Add(settings.ManualAddress);

        // Known per-board names from the board itself. This answers the
        // cross-wake question (cottage vs hall) far better than trusting a
        // hostname match: the board says what it actually is.
        foreach (var known in Boards.KnownNames())
        {
            Add(known + ".local");
            Add(known);
        }

        Add(settings.LastGoodAddress);

        // mDNS, the canonical directory: answers with whatever address this
        // board currently holds, independent of what any other board thinks
        // its own address is.
        Add(BoardsDirectory.FindViaMulticast()?.Address);

        Add("reminder-board.local"); // factory-fresh / only board on the network
        return candidates;
    }

    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Surrounding spaces and trailing slashes go first, so " pi.local/ " and "pi.local" end up
        // equal.
        var trimmed = raw.Trim().TrimEnd('/');
        // Schemeless addresses still parse as a Uri, with the host landing in
        // Scheme and IsAbsoluteUri true - which would skip prefixing http://
        // and then navigate with a relative Uri. Prefix before parsing.
        if (!trimmed.Contains("://"))
            trimmed = "http://" + trimmed;
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            ? uri.GetLeftPart(UriPartial.Authority)
            : null; // no usable host, e.g. a stray non-ASCII character
    }

    /// <summary>Resolves in order and returns the first address that is a live
    /// reminder board. Caller falls back to showing candidates to the user.</summary>
    public static Task<string?> FindAsync(LauncherSettings settings, CancellationToken ct) =>
        FindAsync(Candidates(settings), ct);

    public static async Task<string?> FindAsync(IEnumerable<string> candidates, CancellationToken ct)
    {
        // Two limits cover the sweep. The deadline stops new candidates from starting, and the
        // linked token also aborts a request already in flight. With probes capped at 1.6 s, about
        // five dead candidates use up the 8 s budget.
        var deadline = DateTime.UtcNow + Budget;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(Budget);

        foreach (var candidate in candidates.Distinct())
        {
            if (DateTime.UtcNow >= deadline || linked.IsCancellationRequested)
                break;

            var deviceId = await ProbeDeviceIdAsync(candidate, linked.Token);
            if (deviceId == null)
                continue; // dead, or a different device entirely

            // mDNS often answers on several hostnames at once: after the
            // managed-name migration both lan-<device-id>.local and
            // <label>.local resolve to the same device. Board identity ends the
            // whack-a-mole at its source, so collapse to one representative per
            // device rather than trusting the subtler "managed name is free"
            // rule (which only noticed a double answer a throttle late).
            if (Boards.KnownNames().SelectMany(known => new[] { Normalize(known + ".local"), Normalize(known) }).Contains(candidate)
                || await IsOwnManagedNameAsync(candidate, deviceId, linked.Token))
            {
                return candidate;
            }
        }
        // Null when every candidate failed, or when the budget or the caller's token ran out
        // first.
        return null;
    }

    /// <summary>Does this address answer /api/state like a reminder board at all?
    /// Used to verify a manually typed address.</summary>
    public static async Task<bool> IsBoardAsync(string address, CancellationToken ct) =>
        await ProbeDeviceIdAsync(address, ct) != null;

    /// <summary>
    /// Exposure-gated probe. A board may carry an admin_password hash (it does
    /// once it's holding real access secrets, commit 785c78c); without the
    /// flag /api/identity returns 401, so this declares the limited read it
    /// wants. X-Exposures is ignored by firmware that predates hostname exposure.
    /// </summary>
    private static async Task<JsonDocument?> GetIdentityAsync(string address, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, address + "/api/identity");
        request.Headers.TryAddWithoutValidation("X-Exposures", "hostname");
        // Reading headers only lets a non-200 reply return before any body is downloaded.
        using var response = await Http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, ct);
        // Any other status, including 401 from a password-protected board, yields null rather than
        // an exception.
        if (response.StatusCode != HttpStatusCode.OK) return null;
        using var body = await response.Content.ReadAsStreamAsync(ct);
        return await JsonDocument.ParseAsync(body, cancellationToken: ct);
    }

    /// <summary>Explains a name that doesn't resolve - the first troubleshooting step. Keeps its
    /// own short budget so a launcher tray log can't hang on a dead network.</summary>
    public static async Task<string> DescribeUnreachable(string host, CancellationToken ct)
    {
        var resolves = false;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            // A name that resolves only to link-local addresses is reported as not resolving. A
            // DNS failure or the 6 s limit also leaves this false.
            foreach (var a in await Dns.GetHostAddressesAsync(host, timeout.Token))
                if (!BoardsDirectory.IsLinkLocal(a.ToString())) resolves = true;
        }
        catch { }
        return resolves
            ? "it resolves, so the mDNS responder answered but nothing serves /api/identity there (wrong host, or an old/GitHub build still running?)"
            : "the name does not resolve - if it ends .local, check mDNS multicast is permitted on the network; this Pi's printed noly-... address always works";
    }

    /// <summary>
    /// The addresses a board currently holds (management IP plus advertised
    /// aliases), for /hostnames. Empty on any failure: the caller then only
    /// offers the factory name, never a wrong address.
    /// </summary>
    public static async Task<string[]> GetHoldersAsync(string address, CancellationToken ct)
    {
        try
        {
            // GetStringAsync throws on a non-success status, and the catch turns that into an
            // empty result.
            var json = await Http.GetStringAsync(address + "/api/hostnames", ct);
            using var document = JsonDocument.Parse(json);
            // A reply without this property, or with it not an array, gives no holders.
            if (!document.RootElement.TryGetProperty("managementAddresses", out var addresses))
                return [];
            var values = new List<string>();
            foreach (var element in addresses.EnumerateArray())
            {
                // Trimming here makes Distinct catch "x " vs "x" without
                // depending on string comparison knobs (.NET defaults don't).
                var value = element.GetString()?.Trim();
                // List.Contains compares ordinally, so entries differing only in case are both
                // kept.
                if (!string.IsNullOrWhiteSpace(value) && !values.Contains(value))
                    values.Add(value);
            }
            return values.ToArray();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// True means this name points at the device that answered it. Any doubt returns false so the
    /// sweep moves on.
    /// </summary>
    private static async Task<bool> IsOwnManagedNameAsync(string candidate, string? deviceId, CancellationToken ct)
    {
        var holders = await GetHoldersAsync(candidate, ct);
        if (holders.Length != 1)
            return false; // 0 = old firmware (can't verify), >1 = name collision.

        var holder = await ProbeDeviceIdAsync(Normalize(holders[0]) ?? holders[0], ct);
        // Already discovering this device elsewhere in the list: nothing to add,
        // but this attempt "succeeded" so the overall sweep may stop here.
        if (holder != null && holder == deviceId)
            return true;
        if (holder != null)
            return false; // worth discovering on its own too, before settling.

        // The single holder didn't answer as a board, so accept only when the candidate resolves
        // to a nearby IPv4 address.
        return ShowsAddressOtherwise(await ResolveAsync(new Uri(candidate).Host, ct), holders[0]);
    }

    /// <summary>Board-reported device_id, or null if the address isn't a board identified by name.</summary>
    private static async Task<string?> ProbeDeviceIdAsync(string address, CancellationToken ct)
    {
        try
        {
            // Each probe gets its own 1.6 s limit on top of whatever remains of the sweep's
            // budget.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ProbeTimeout);

            using var document = await GetIdentityAsync(address, timeout.Token);
            // A missing identity, or one Encode can't use, gives null just like a dead address.
            return BoardsDirectory.Encode(ParseIdentity(document), out _)?.DeviceId;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Identity without trusting it. A board holding management addresses the
    /// caller can't reach only says so when told we can see them; an unknown
    /// shape is dropped rather than trusted (/api/identity may be firmware we
    /// don't speak yet). Opting in costs nothing: this client doesn't call
    /// /hostnames, so acting on the exposure may also tell it which other
    /// addresses this LAN's address books reveal.
    /// </summary>
    internal static BoardsDirectory.Identity? ParseIdentity(JsonDocument? document)
    {
        if (document == null)
            return null;
        var json = ParseJson("/api/identity", document.RootElement.GetRawText());
        var values = json.TryGetValue("managementAddresses", out var held) && held is JsonElement { ValueKind: JsonValueKind.Array } array
            ? JsonSerializer.Deserialize<List<object?>>(array.GetRawText())
            : null;
        return new BoardsDirectory.Identity(
            Str(json, "boardName"),
            Str(json, "boardType"),
            Truthy(json, "provisioned"),
            Truthy(json, "setupMode"),
            Str(json, "host"),
            Str(json, "hostLabel"),
            Str(json, "effectiveHost"),
            Str(json, "scheme"),
            Str(json, "managementAddress"),
            values == null
                ? []
                : [.. values.Select(value => value?.ToString()).OfType<string>()],
            Str(json, "deviceId"));
    }

    private static async Task<IPAddress?> ResolveAsync(string candidate, CancellationToken ct)
    {
        // IP literals skip DNS entirely.
        if (IPAddress.TryParse(candidate, out var literal))
            return literal;
        try
        {
            // Any address family can come back here; ShowsAddressOtherwise then accepts only IPv4.
            var addresses = await Dns.GetHostAddressesAsync(candidate, ct);
            // Link-local (zeroconf) IPv4 can't reach a board on the LAN.
            return addresses.FirstOrDefault(a => !BoardsDirectory.IsLinkLocal(a.ToString()));
        }
        catch
        {
            return null;
        }
    }

    private static bool ShowsAddressOtherwise(IPAddress? candidateAddress, string holder)
    {
        if (candidateAddress is not { AddressFamily: System.Net.Sockets.AddressFamily.InterNetwork })
            return false; // no answer, or link-local: browse will wake it.

        var candidateBytes = candidateAddress.GetAddressBytes();
        if (!IPAddress.TryParse(holder, out var parsedHolder)
            || parsedHolder.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return false; // holder reported a hostname we'd have to resolve too.
        var holderBytes = parsedHolder.GetAddressBytes();
        if (candidateBytes.SequenceEqual(holderBytes))
            return false; // that's just the normal IP-literal fallback.

        // Only the final octet is torn across switchovers; the /24 has to match.
        return candidateBytes.Take(3).SequenceEqual(holderBytes.Take(3));
    }

    /// <summary>
    /// A JSON null body becomes a FormatException, and malformed text throws from the deserializer.
    /// Both end in the probe's catch.
    /// </summary>
    private static Dictionary<string, object?> ParseJson(string path, string json) =>
        JsonSerializer.Deserialize<Dictionary<string, object?>>(json)
        ?? throw new FormatException($"{path} returned invalid JSON.");

    /// <summary>
    /// Missing keys and JSON null give null. Other values are turned into their text.
    /// </summary>
    private static string? Str(Dictionary<string, object?> json, string key) =>
        json.TryGetValue(key, out var value) ? value?.ToString() : null;

    /// <summary>
    /// A missing key counts as false. JSON true and the text "true" count as true.
    /// </summary>
    private static bool Truthy(Dictionary<string, object?> json, string key) =>
        json.TryGetValue(key, out var value) && value is bool b ? b : (value is JsonElement { ValueKind: JsonValueKind.True } || $"{value}" is "true");
}
