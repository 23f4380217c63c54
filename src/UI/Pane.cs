using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Fenroria.UI;

/// <summary>
/// The pane for one entry of the side list. Rebuilds only when its Signature() changes (a data fingerprint),
/// so the periodic refresh doesn't strobe unchanged panes.
/// </summary>
public abstract class Pane : UserControl
{
    string sig = "";

    protected abstract string Signature();

    /// <summary>Build the pane's UI. Call only when Signature() changed.</summary>
    protected abstract Control Build();

    /// <summary>A control's content with a trash button in a column to its right, aligned to the top.</summary>
    protected static Control WithTrash(Control head, string help, Action delete)
    {
        var overlay = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        overlay.Children.Add(head);
        var trash = Kit.TrashButton(help, delete);
        trash.VerticalAlignment = VerticalAlignment.Top;
        // Column 1 is Auto, so the button keeps its own width while head fills the rest.
        Grid.SetColumn(trash, 1);
        overlay.Children.Add(trash);
        return overlay;
    }

    /// <summary>Runs after every refresh; panes override it to update without a rebuild.</summary>
    protected virtual void Update() { }

    /// <summary>Refresh the UI — rebuilds only when the signature changed (no strobing).</summary>
    public void Refresh()
    {
        string s = Signature();
        // Content being null forces a build when nothing is shown yet, even if the signature
        // equals the stored one; otherwise the build is skipped.
        if (s != sig || Content == null) { sig = s; Content = Build(); }
        // Runs after a rebuild too, so overrides must work on freshly built controls.
        Update();
    }

    /// <summary>A rounded scrolling list of files (path ↔ size).</summary>
    protected static Control FileList(IEnumerable<FileEntry> files, int max = 400)
    {
        var panel = new StackPanel { Spacing = 0 };
        // Path on the left, size on the right.
        foreach (var f in files.Take(max))
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 3) };
            row.Children.Add(Kit.Text(f.path, 12.5, FontWeight.Normal, null, false));
            var size = Kit.Text(Format.Bytes(f.size), 12, FontWeight.Normal, Kit.Secondary, false);
            size.SetValue(Grid.ColumnProperty, 1);
            size.Margin = new Thickness(12, 0, 0, 0);
            row.Children.Add(size);
            panel.Children.Add(row);
        }
        // This enumerates files a second time. Example: 450 files with max 400 shows 400 rows and
        // "…and 50 more"; with fewer than max, extra is negative and no line is added.
        int extra = files.Count() - max;
        if (extra > 0) panel.Children.Add(Kit.Text($"…and {extra} more", 12, FontWeight.Normal, Kit.Secondary, false));
        // The height cap makes long lists scroll instead of stretching the pane.
        return new ScrollViewer { Content = panel, MaxHeight = 260 };
    }
}
