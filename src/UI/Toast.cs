/*
 * Shows borderless, always-on-top corner popups that don't take focus, each with a title and body,
 * and runs the caller's action when the card is clicked. Every shown toast goes into a shared
 * list, which Place walks to stack the windows upward from the bottom-right of the working area.
 * Opening or closing any toast re-stacks the rest, and each toast closes itself after a delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Fenroria.UI
{
    /// <summary>A small non-modal popup in the corner.</summary>
    public static class Toast
    {
        /// <summary>
        /// Open toasts in the order shown; the first is placed lowest, and a closed window is
        /// removed so it is no longer positioned.
        /// </summary>
        private static readonly List<Window> open = new();

        /// <summary>The most recently shown toast.</summary>
        public static Window? Last => open.LastOrDefault();

        public static void Show(string title, string body, Action click)
        {
            var win = new Window
            {
                SystemDecorations = SystemDecorations.None, Topmost = true, ShowActivated = false, ShowInTaskbar = false,
                CanResize = false, Width = 360, SizeToContent = SizeToContent.Height,
                Background = Brushes.Transparent,
                TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent }
            };

            var card = new Border
            {
                Background = Kit.CardBack,
                BorderBrush = Kit.Accent, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12),
                Cursor = new Cursor(StandardCursorType.Hand),
                BoxShadow = BoxShadows.Parse("0 4 16 0 #80000000"),
                Margin = new Thickness(8)
            };
            var close = Kit.IconButton("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z", "Close", () => win.Close(), 12);
            close.VerticalAlignment = VerticalAlignment.Top;
            var icon = new Image { Source = Kit.AppIcon(0), Width = 34, Height = 34, VerticalAlignment = VerticalAlignment.Top };
            var text = Kit.Column(3, Kit.Text(title, 13.5, FontWeight.SemiBold, Kit.Primary, true), Kit.Text(body, 12.5, color: Kit.Secondary, wrap: true));
            text.Margin = new Thickness(12, 0, 6, 0);
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            grid.Children.Add(icon);
            Grid.SetColumn(text, 1); grid.Children.Add(text);
            Grid.SetColumn(close, 2); grid.Children.Add(close);
            card.Child = grid;
            win.Content = card;

            // Clicks on a Button or inside one, such as the close X, are ignored so closing never
            // runs the action; otherwise the toast closes before the action runs.
            win.PointerPressed += (_, e) =>
            {   // a click on the card (but not on its X button) opens the result
                var source = (e.Source as Visual);
                if (source is Button || source?.FindAncestorOfType<Button>() != null) return;
                win.Close(); click();
            };
            // Placing waits for Opened so Place reads the window's size once it is shown; on close
            // the toast leaves the list first, so the ones above it slide down.
            win.Opened += (_, _) => Place();
            win.Closed += (_, _) => { open.Remove(win); Place(); };
            open.Add(win);
            win.Show();

            // The Contains check skips a toast the user already closed.
            MainThread.After(10, () => { if (open.Contains(win)) win.Close(); });
        }

        /// <summary>Stack toasts from the bottom-right, above the taskbar.</summary>
        private static void Place()
        {
            // The offset is in device-independent units and grows by each toast's height plus a
            // 4-unit gap before being scaled to pixels. For example, at scale 1 with two 80-high
            // toasts, the first gets y = Bottom − 92 and the second y = Bottom − 176.
            double offset = 0;
            // This loops over a copy of the list.
            foreach (var win in open.ToList())
            {
                var screen = win.Screens.Primary ?? win.Screens.All.FirstOrDefault();
                // A window with no screen is skipped without adding to the offset.
                if (screen is null) continue;
                var area = screen.WorkingArea;
                double scale = screen.Scaling;
                var size = win.Bounds.Size;
                int x = area.Right - (int)((size.Width + 12) * scale);
                int y = area.Bottom - (int)((size.Height + 12 + offset) * scale);
                win.Position = new PixelPoint(x, y);
                offset += size.Height + 4;
            }
        }
    }
}
