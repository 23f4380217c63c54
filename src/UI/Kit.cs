using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Fenroria.UI;

/// <summary>The building blocks every screen is made of: text, buttons, rows, cards, icons, the palette.</summary>
public static class Kit
{
    // ----- Palette (App.Initialize's theme) ------------------------------------------------------

    public static readonly IBrush Accent = Brush("#346BE3");
    public static readonly IBrush WindowBack = Brush("#1B2029");
    public static readonly IBrush CardBack = Brush("#262D3B");
    public static readonly IBrush Panel = Brush("#151A24");
    public static readonly IBrush SelectedRow = Brush("#24375F");
    public static readonly IBrush Line = Brush("#343C4D");
    public static readonly IBrush Primary = Brush("#F2F4F8");
    public static readonly IBrush Secondary = Brush("#9AA3B5");
    public static readonly IBrush Faint = Brush("#5C6578");
    public static readonly IBrush Green = Brush("#30D158");
    public static readonly IBrush Red = Brush("#FF453A");
    public static readonly IBrush WarnText = Brush("#FF9F0A");

    public static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));

    // ----- Text ----------------------------------------------------------------------------------

    public static TextBlock Text(string text, double size = 13, FontWeight weight = FontWeight.Normal, IBrush? color = null, bool wrap = false)
    {
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap };
        // A null colour stays unset, so the text takes its parent's.
        if (color != null) t.Foreground = color;
        return t;
    }

    /// <summary>A small section heading.</summary>
    public static TextBlock Caption(string text) => Text(text.ToUpperInvariant(), 11, FontWeight.SemiBold, Secondary);

    public static Control Warn(string text) => Row(8, Icon(WarnPath, 16, WarnText), Text(text, 12.5, FontWeight.Normal, WarnText, true));

    public static Control Message(string title, string body) =>
        Column(4, Text(title, 12, FontWeight.SemiBold, Secondary), Text(body, 13, FontWeight.Normal, Primary, true));

    // ----- Layout --------------------------------------------------------------------------------

    public static StackPanel Row(double spacing, params Control[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var c in children)
        {
            c.VerticalAlignment = VerticalAlignment.Center;
            p.Children.Add(Free(c));
        }
        return p;
    }

    public static StackPanel Column(double spacing, params Control[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (var c in children) p.Children.Add(Free(c));
        return p;
    }

    public static Border Card(Control child, double padding = 16) => new()
    {
        Child = child, Background = CardBack, BorderBrush = Line, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(padding),
    };

    /// <summary>A control kept across a pane's rebuilds, taken out of the panel it was in before.</summary>
    static Control Free(Control c)
    {
        if (c.Parent is Avalonia.Controls.Panel old) old.Children.Remove(c);
        return c;
    }

    // ----- Buttons -------------------------------------------------------------------------------

    /// <summary>A text button; prominent ones are filled with the accent colour. With no icon the content is the plain title.</summary>
    public static Button Button(string title, Action click, bool prominent = false, string? icon = null)
    {
        var b = new Button
        {
            Content = icon == null ? title : Row(6, Icon(icon, 14), Text(title)),
            Padding = new Thickness(14, 7), CornerRadius = new CornerRadius(7), VerticalAlignment = VerticalAlignment.Center,
        };
        if (prominent) { b.Background = Accent; b.Foreground = Brushes.White; }
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>An icon alone, with its meaning as a tooltip.</summary>
    public static Button IconButton(string path, string tip, Action click, double size = 14)
    {
        var b = new Button { Content = Icon(path, size, Secondary), Padding = new Thickness(6), Cursor = new Cursor(StandardCursorType.Hand) };
        b.Classes.Add("plain");
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => click();
        return b;
    }

    public static Button TrashButton(string help, Action delete) => IconButton(BinPath, help, delete);

    /// <summary>Copy Link, Email, the third way (label), and Push… when there is one.</summary>
    public static Control ShareButtons(Action copy, Action email, Action message, string label = "Copy Message", double size = 40, Action? push = null)
    {
        Button Way(string title, string path, Action click)
        {
            var b = Button(title, click, icon: path);
            b.MinHeight = size;
            return b;
        }
        var row = Row(8,
            Way("Copy Link", "M16,1H4C2.9,1 2,1.9 2,3V17H4V3H16V1M19,5H8C6.9,5 6,5.9 6,7V21C6,22.1 6.9,23 8,23H19C20.1,23 21,22.1 21,21V7C21,5.9 20.1,5 19,5M19,21H8V7H19V21Z", copy),
            Way("Email", "M20,8L12,13L4,8V6L12,11L20,6M20,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V6C22,4.89 21.1,4 20,4Z", email),
            Way(label, "M20,2H4A2,2 0 0,0 2,4V22L6,18H20A2,2 0 0,0 22,16V4A2,2 0 0,0 20,2Z", message));
        if (push != null) row.Children.Add(Way("Push…", PushPath, push));
        return row;
    }

    // ----- Pieces --------------------------------------------------------------------------------

    /// <summary>A vector icon from 24×24 path data; a null colour takes its parent's.</summary>
    public static PathIcon Icon(string path, double size = 16, IBrush? color = null)
    {
        var i = new PathIcon { Data = StreamGeometry.Parse(path), Width = size, Height = size };
        if (color != null) i.Foreground = color;
        return i;
    }

    /// <summary>A code, ABCD-EFGH-JKMN, large and selectable under its caption.</summary>
    public static Control CodeBadge(string linkID, string caption = "Code") => Column(2,
        Caption(caption),
        new SelectableTextBlock { Text = Links.Pretty(linkID), FontSize = 22, FontWeight = FontWeight.SemiBold, FontFamily = new FontFamily("Consolas, Menlo, monospace") });

    public static ProgressBar Progress(double value, bool visible = true) => new()
    {
        Minimum = 0, Maximum = 1, Value = value, IsVisible = visible, Height = 6, MinHeight = 6, Foreground = Accent, CornerRadius = new CornerRadius(3),
    };

    /// <summary>The box with a dropdown of the values typed there before.</summary>
    public static Control RecentField(TextBox box, Recents.Field field) => WithMenu(box, "Recent", () =>
        Recents.List(field).Select(v => (v, (Action)(() => box.Text = v))).ToList());

    /// <summary>The "To" box, with a button that opens the contacts to tick.</summary>
    public static Control EmailField(TextBox box, Window owner)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(Free(box));
        var pick = IconButton("M12,4A4,4 0 0,1 16,8A4,4 0 0,1 12,12A4,4 0 0,1 8,8A4,4 0 0,1 12,4M12,14C16.42,14 20,15.79 20,18V20H4V18C4,15.79 7.58,14 12,14Z", "Contacts", () =>
        {
            var current = (box.Text ?? "").Split(new[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            Dialogs.ChooseContacts(owner, current, chosen => box.Text = string.Join(", ", chosen));
        });
        Grid.SetColumn(pick, 1);
        grid.Children.Add(pick);
        return grid;
    }

    static Control WithMenu(TextBox box, string tip, Func<List<(string title, Action pick)>> items)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(Free(box));
        Button? more = null;
        more = IconButton("M7,10L12,15L17,10H7Z", tip, () =>
        {
            var menu = new ContextMenu();
            foreach (var (title, pick) in items())
            {
                var item = new MenuItem { Header = title };
                item.Click += (_, _) => pick();
                menu.Items.Add(item);
            }
            if (menu.Items.Count > 0) menu.Open(more);
        });
        Grid.SetColumn(more, 1);
        grid.Children.Add(more);
        return grid;
    }

    /// <summary>A round badge with a contact's initials.</summary>
    public static Control Avatar(Contact c, double size)
    {
        var initials = string.Concat(c.Title.Split(new[] { ' ', '.', '@' }, StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = SelectedRow,
            Child = new TextBlock { Text = initials, FontSize = size * 0.4, FontWeight = FontWeight.SemiBold, Foreground = Primary,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
    }

    // ----- Pictures ------------------------------------------------------------------------------

    /// <summary>A logo's bytes as a picture, or null when there are none or they aren't readable.</summary>
    public static Bitmap? Logo(byte[]? data)
    {
        if (data == null || data.Length == 0) return null;
        try { return new Bitmap(new MemoryStream(data)); } catch { return null; }
    }

    static readonly Dictionary<int, Bitmap> icons = new();

    /// <summary>The app's icon, drawn in code: variant 0 full, 1 for the tray, 2 the tray with a badge.</summary>
    public static Bitmap AppIcon(int variant = 0)
    {
        if (icons.TryGetValue(variant, out var done)) return done;
        var bmp = new RenderTargetBitmap(new PixelSize(64, 64));
        using (var ctx = bmp.CreateDrawingContext())
        {
            // The full icon keeps a small margin; the tray's fills its square.
            var inset = variant == 0 ? 2 : 0;
            ctx.DrawRectangle(Accent, null, new RoundedRect(new Rect(inset, inset, 64 - 2 * inset, 64 - 2 * inset), 14));
            // A paper plane: what Fenroria does.
            using (ctx.PushTransform(Matrix.CreateScale(1.8, 1.8) * Matrix.CreateTranslation(10.4, 10.4)))
                ctx.DrawGeometry(Brushes.White, null, StreamGeometry.Parse(PushPath));
            if (variant == 2) ctx.DrawEllipse(Red, new Pen(Brushes.White, 3), new Point(50, 14), 13, 13);
        }
        return icons[variant] = bmp;
    }

    public static Bitmap BadgedTrayIcon() => AppIcon(2);

    /// <summary>A picture resized to fit maxPixels on its longer side (square: centred on a square) as PNG, or null when it isn't readable.</summary>
    public static byte[]? ConvertPicture(byte[] data, int maxPixels, bool square)
    {
        if (Logo(data) is not { } src) return null;
        var scale = Math.Min(1.0, maxPixels / Math.Max(src.Size.Width, src.Size.Height));
        var (w, h) = (Math.Max(1, (int)(src.Size.Width * scale)), Math.Max(1, (int)(src.Size.Height * scale)));
        var size = square ? new PixelSize(Math.Max(w, h), Math.Max(w, h)) : new PixelSize(w, h);
        using var bmp = new RenderTargetBitmap(size);
        using (var ctx = bmp.CreateDrawingContext())
            ctx.DrawImage(src, new Rect((size.Width - w) / 2.0, (size.Height - h) / 2.0, w, h));
        var png = new MemoryStream();
        bmp.Save(png);
        return png.ToArray();
    }

    const string WarnPath = "M13,14H11V10H13M13,18H11V16H13M1,21H23L12,2L1,21Z";
    const string BinPath = "M6,19A2,2 0 0,0 8,21H16A2,2 0 0,0 18,19V7H6V19M8,9H16V19H8V9M15.5,4L14.5,3H9.5L8.5,4H5V6H19V4H15.5Z";
    const string PushPath = "M2,21L23,12L2,3V10L17,12L2,14V21Z";
}
