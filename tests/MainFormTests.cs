/*
 * Drives the launcher window through the Window helper against boards from Support.Board, each
 * test first saving the LauncherSettings that pick the address to start from. Board finding and
 * page loading happen asynchronously, so results are polled with Support.Until. A loaded page
 * shows up as the window title, taken from the board page's <title> (here "LABEL board"), and
 * failures show up on window.Offline, whose title and text say what happened.
 */
using System.Drawing;

namespace ReminderBoardLauncher.Tests;

public class MainFormTests
{
    [Fact]
    public void OpensTheBoardAtTheLastGoodAddress()
    {
        using var board = Support.Board("kitchen");
        new LauncherSettings { LastGoodAddress = board.Address }.Save();
        using var window = new Window();
        Support.Until(() => window.Title == "kitchen board");
        // Once the page has loaded, the offline panel stays hidden.
        Assert.False(window.Offline.Visible);
    }

    [Fact]
    public void WithNoBoardItSaysWhatItTriedAndRetries()
    {
        var dead = Support.DeadAddress();
        new LauncherSettings { LastGoodAddress = dead }.Save();
        using var window = new Window();
        Support.Until(() => window.Offline.Title == "Can't find Task Master.");
        // The message lists the addresses tried, the saved one among them.
        Assert.StartsWith("Tried ", window.Offline.Text);
        Assert.Contains(dead, window.Offline.Text);
        Assert.True(window.Retrying);
    }

    [Fact]
    public void ReloadingABoardThatStoppedAnsweringSaysItIsLost()
    {
        // Not in a using block: the test disposes it partway through so that it stops answering.
        var board = Support.Board("porch");
        new LauncherSettings { LastGoodAddress = board.Address }.Save();
        using var window = new Window();
        Support.Until(() => window.Title == "porch board");
        // With the listener closed, the reload that F5 starts fails, and the window reports a lost
        // board rather than one it can't find.
        board.Dispose();
        window.Press(Keys.F5);
        Support.Until(() => window.Offline.Title == "Lost Task Master.");
        Assert.StartsWith($"{board.Address} stopped answering", window.Offline.Text);
        Assert.True(window.Retrying);
    }

    [Fact]
    public void TheAddressDialogSavesOnlyAnAddressWhereABoardAnswers()
    {
        using var board = Support.Board("study");
        var dead = Support.DeadAddress();
        new LauncherSettings { ManualAddress = dead }.Save();
        using var window = new Window();
        Support.Until(() => window.Offline.Title == "Can't find Task Master.");

        // A dead address is refused with a warning box, and the saved ManualAddress is left as it
        // was.
        Answer(window, Support.DeadAddress());
        var warning = window.Dialog("Task Master");
        window.On(() => { warning.Close(); return 0; });
        Assert.Equal(dead, LauncherSettings.Load().ManualAddress);

        // An empty answer clears the manual address, and the search that follows fails again.
        Answer(window, "");
        Support.Until(() => LauncherSettings.Load().ManualAddress == null);
        Support.Until(() => window.Offline.Title == "Can't find Task Master.");

        // The trailing slash is stripped before the address is saved.
        Answer(window, board.Address + "/");
        Support.Until(() => window.Title == "study board");
        Assert.Equal(board.Address, LauncherSettings.Load().ManualAddress);
    }

    [Fact]
    public void TheNextWindowOpensWithTheBoundsSavedOnClosing()
    {
        new LauncherSettings { ManualAddress = Support.DeadAddress() }.Save();
        var bounds = new Rectangle(120, 90, 900, 640);
        using (var window = new Window())
        {
            Support.Until(() => window.Offline.Title == "Can't find Task Master.");
            // Disposing the window at the end of the using block closes it, which saves these
            // bounds as x, y, width and height.
            window.Bounds = bounds;
        }
        Assert.Equal([120, 90, 900, 640], LauncherSettings.Load().WindowBounds);
        using (var window = new Window())
            Assert.Equal(bounds, window.Bounds);
    }

    [Fact]
    public void SettingsReadBackWhatSaveWrote_AndABadFileGivesDefaults()
    {
        new LauncherSettings { ManualAddress = "http://pi", WindowBounds = [1, 2, 3, 4], Maximized = true, InstalledShortcuts = ["a.lnk"] }.Save();
        var loaded = LauncherSettings.Load();
        Assert.Equal("http://pi", loaded.ManualAddress);
        Assert.Equal([1, 2, 3, 4], loaded.WindowBounds);
        Assert.True(loaded.Maximized);
        Assert.Equal(["a.lnk"], loaded.InstalledShortcuts);

        // Both a truncated object and the literal null load as defaults instead of throwing.
        foreach (var text in new[] { "{ \"ManualAddress\": ", "null" })
        {
            File.WriteAllText(Path.Combine(LauncherSettings.Folder, "Task Master.settings.json"), text);
            Assert.Null(LauncherSettings.Load().ManualAddress);
        }
    }

    /// <summary>Types the text into the address dialog and presses OK.</summary>
    private static void Answer(Window window, string text)
    {
        // Opens the address dialog, then fills in the dialog's only TextBox and clicks its
        // AcceptButton through window.On.
        window.Click("Enter address...");
        var dialog = window.Dialog("Task Master address");
        window.On(() =>
        {
            dialog.Controls.OfType<TextBox>().Single().Text = text;
            ((Button)dialog.AcceptButton).PerformClick();
            return 0;
        });
    }
}
