/*
 * Builds a fixed-size modal with a hint, a text box prefilled with the current address, and OK and
 * Cancel buttons, then turns the dialog result into either the trimmed text or null.
 */
using System.Drawing;

namespace ReminderBoardLauncher;

/// <summary>Small modal asking for the board's address by hand.</summary>
internal static class AddressDialog
{
    /// <summary>The trimmed text on OK (empty means "find it automatically"), or null on Cancel.</summary>
    public static string? Ask(IWin32Window owner, string current)
    {
        using var form = new Form
        {
            Text = "Task Master address",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(420, 150),
            ShowInTaskbar = false,
        };

        var hint = new Label
        {
            Text = "Address of the Pi (e.g. reminder-board.local or 192.168.1.149).\nLeave empty to go back to finding it automatically.",
            AutoSize = false,
        };
        hint.SetBounds(12, 12, 396, 40);

        var box = new TextBox { Text = current };
        box.SetBounds(12, 58, 396, 24);

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        ok.SetBounds(232, 104, 84, 30);

        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        cancel.SetBounds(324, 104, 84, 30);

        form.Controls.AddRange([hint, box, ok, cancel]);
        // Enter triggers OK and Esc triggers Cancel. Each button carries its own DialogResult, so
        // either one closes the modal without a click handler.
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        // Whitespace-only input trims to an empty string, so it counts as the empty answer rather
        // than as an address.
        return form.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim() : null;
    }
}
