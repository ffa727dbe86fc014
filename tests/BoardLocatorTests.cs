/*
 * Tests board finding against real listeners: Support.Board starts boards that answer like
 * BoardServer, Dnsmasq answers the factory-name query, and Support.DeadAddress gives an address
 * where nothing answers. Boards.KnownNames is shared by the whole test run and only grows, so
 * these tests check names with Contains and build expected lists from whatever names earlier tests
 * taught.
 */
using System.Text.Json;

namespace ReminderBoardLauncher.Tests;

public class BoardLocatorTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task CandidatesComeInProbeOrder_OnceForSpellingsThatNormalizeAlike()
    {
        using var board = Support.Board("attic");
        // Probing the board is what adds "attic" to Boards.KnownNames, which Candidates then
        // expands into addresses.
        Assert.True(await BoardLocator.IsBoardAsync(board.Address, None)); // learns "attic"
        using var dns = new Dnsmasq("127.0.0.9");

        var candidates = BoardLocator.Candidates(new LauncherSettings { ManualAddress = " Pi.local/ ", LastGoodAddress = "http://pi.local" });

        Assert.Contains("attic", Boards.KnownNames());
        Assert.Equal(
            ["http://pi.local", .. Boards.KnownNames().SelectMany(name => new[] { $"http://{name}.local", $"http://{name}" }),
             "http://127.0.0.9", "http://reminder-board.local"],
            candidates);
    }

    [Theory]
    [InlineData("  http://pi.local//  ", "http://pi.local")]
    [InlineData("pi.local:8080/board", "http://pi.local:8080")]
    [InlineData("pi.local:port", null)]
    [InlineData("   ", null)]
    public void NormalizeKeepsSchemeHostAndPort(string raw, string? expected) =>
        Assert.Equal(expected, BoardLocator.Normalize(raw));

    [Fact]
    public async Task FindAsyncPassesOverWhatIsNotThisBoard_AndLearnsTheBoardsName()
    {
        // The twin's hostnames list names two other holders and not the address it was reached at,
        // so FindAsync must pass it over.
        using var twin = Support.Board("twin", "twin.local", "lan-twin.local"); // its name has two holders
        using var board = Support.Board("pantry"); // holds only its own address, given bare

        // Each entry before the pantry board is passed over in turn: one where nothing answers,
        // one with a path the board doesn't serve, and the twin.
        var found = await BoardLocator.FindAsync(
            [Support.DeadAddress(), board.Address + "/not-a-board", twin.Address, board.Address], None);

        Assert.Equal(board.Address, found);
        Assert.Contains("pantry", Boards.KnownNames());
        // With only unanswering and non-matching entries, the result is null rather than the twin.
        Assert.Null(await BoardLocator.FindAsync([Support.DeadAddress(), twin.Address], None));

        // Taken too: a board whose one holder is a silent neighbouring IP, and one named as it names itself.
        using var moved = Support.Board("nook", "127.0.0.2");
        Assert.Equal(moved.Address, await BoardLocator.FindAsync([moved.Address], None));
        var port = Support.FreePort();
        // The label is the board's own host:port, so it names itself as the address it was reached
        // at, even though its two holders are other names.
        using var named = new BoardServer(port, $"127.0.0.1:{port}", "device-loft", "loft board", "loft.local", "lan-loft.local");
        Assert.Equal(named.Address, await BoardLocator.FindAsync([named.Address], None));
    }

    [Fact]
    public async Task IsBoardAsyncIsFalseWhereNoBoardAnswers()
    {
        using var board = Support.Board("hall");
        Assert.False(await BoardLocator.IsBoardAsync(Support.DeadAddress(), None));
        Assert.False(await BoardLocator.IsBoardAsync(board.Address + "/not-a-board", None));
    }

    [Fact]
    public void EncodeNeedsAnIdentityWithADeviceId()
    {
        var identity = new BoardsDirectory.Identity(null, null, true, false, null, "cellar", null, "http", "http://cellar.local", [], null);

        Assert.Null(BoardsDirectory.Encode(null, out var problem));
        Assert.NotNull(problem);
        Assert.Null(BoardsDirectory.Encode(identity, out problem));
        Assert.NotNull(problem);
        // Encode checks the deviceId before it calls Learn, so a refused identity teaches no name.
        Assert.DoesNotContain("cellar", Boards.KnownNames());

        // With a deviceId, the entry pairs the management address with that id, and the label
        // becomes known.
        Assert.Equal(new BoardsDirectory.Entry("http://cellar.local", "d-1"), BoardsDirectory.Encode(identity with { DeviceId = "d-1" }, out problem));
        Assert.Null(problem);
        Assert.Contains("cellar", Boards.KnownNames());

        // As a board sends it: JSON flags, and a reply without managementAddresses still identifies the board.
        var parsed = BoardLocator.ParseIdentity(JsonDocument.Parse("""{"provisioned":true,"setupMode":true,"managementAddresses":["10.0.0.5"],"deviceId":"d-2"}"""))!;
        Assert.True(parsed.Provisioned && parsed.SetupMode);
        Assert.Equal(["10.0.0.5"], parsed.ManagementAddresses);
        // A reply holding only deviceId still parses and encodes to a non-null entry.
        Assert.NotNull(BoardsDirectory.Encode(BoardLocator.ParseIdentity(JsonDocument.Parse("""{"deviceId":"d-3"}""")), out _));
    }

    [Fact]
    public void IsLinkLocalCoversBothFamiliesAndNothingElse()
    {
        Assert.All(["169.254.0.1", "fe80::1", "fe80::1%2", "febf::1"], address => Assert.True(BoardsDirectory.IsLinkLocal(address)));
        Assert.All(["127.0.0.1", "169.255.0.1", "fec0::1", "hall.local", ""], address => Assert.False(BoardsDirectory.IsLinkLocal(address)));
    }

    [Fact]
    public void TheMulticastAnswerBecomesTheAddress_ButNotALinkLocalOne()
    {
        // After Stop nothing answers within the 500 ms timeout, so the second query gives null.
        using (var dns = new Dnsmasq("127.0.0.9"))
        {
            Assert.Equal("127.0.0.9", BoardsDirectory.FindViaMulticast()?.Address);
            dns.Stop();
            Assert.Null(BoardsDirectory.FindViaMulticast());
        }
        // The only answer is link-local, so it is filtered out and no address is left.
        using (new Dnsmasq("169.254.9.9"))
            Assert.Null(BoardsDirectory.FindViaMulticast());
    }

    [Fact]
    public async Task GetHoldersAsyncTrimsAndDropsRepeatsAndBlanks_EmptyOnFailure()
    {
        using var board = Support.Board("den", " http://den.local ", "http://den.local", " ", "HTTP://den.local");
        // Values are trimmed and then compared exactly, so the uppercase scheme stays as a
        // separate holder while the blank and the repeat are dropped.
        Assert.Equal(["http://den.local", "HTTP://den.local"], await BoardLocator.GetHoldersAsync(board.Address, None));
        Assert.Empty(await BoardLocator.GetHoldersAsync(Support.DeadAddress(), None));
    }

    [Fact]
    public async Task DescribeUnreachableTellsWhetherTheNameResolves()
    {
        // localhost resolves; names under the reserved .invalid domain never do.
        Assert.StartsWith("it resolves", await BoardLocator.DescribeUnreachable("localhost", None));
        Assert.StartsWith("the name does not resolve", await BoardLocator.DescribeUnreachable("no-such-board.invalid", None));
    }
}
