using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ProxySwitcher.Core;

namespace ProxySwitcher;

public partial class MainWindow : Window
{
    private sealed record ProfileChoice(Guid Id, string Name, string CountryName, ImageSource? Flag);

    private sealed record ProcessLibraryCard(
        ApplicationServicePreset Preset,
        Border Card,
        TextBlock Status,
        Button Button,
        string SearchText);

    private void UpdateHomeLayout(object? sender, SizeChangedEventArgs e)
    {
        UpdateHomeLayout();
    }

    private void OnConnectionRefreshTick(object? sender, EventArgs e)
    {
        RefreshConnections();
    }

    private void OnFatalClose()
    {
        // Set before Close() so the flag is already in place while the window is closing.
        _allowClose = true;
        Close();
    }

    internal static string AppendUnique(string existing, string[] additions)
    {
        // Entries already on a line of the existing text, or repeated among the additions, are
        // appended once at most; like the rules themselves, the match ignores case.
        additions = additions.Except(existing.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase).ToArray();
        if (additions.Length == 0)
        {
            return existing;
        }

        // Trailing whitespace and newlines are trimmed so the joined text never leaves a blank
        // line between old and new entries. Blank existing text yields only the additions, e.g.
        // "a\n" plus ["b","c"] gives "a", "b", "c" on separate lines.
        var trimmed = existing.TrimEnd();
        return (trimmed.Length == 0 ? "" : trimmed + Environment.NewLine)
            + string.Join(Environment.NewLine, additions);
    }
}
