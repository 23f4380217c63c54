using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenroria
{
    /// <summary>
    /// Client logos. The sender puts their logo on a drop; the receiver sees it on what arrives.
    /// </summary>
    public static class Branding
    {
        /// <summary>
        /// Resize and flatten a logo to PNG bytes, or null when it's not a readable
        /// picture. Set by the platform build. The only fallback here is passing PNG
        /// through untouched.
        /// </summary>
        public static Func<byte[] /*data*/, int /*maxPixels*/, bool /*square*/, byte[] /*png*/> Convert;

        /// <summary>
        /// Reading this property creates the folder every time, so callers can write into it
        /// without checking first.
        /// </summary>
        public static string Dir
        {
            get
            {
                var dir = Path.Combine(Paths.Data, "Logos");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>The logo shown on everything sent from here.</summary>
        public static string OwnPath => Path.Combine(Dir, "my-logo.png");

        /// <summary>
        /// Null both when no logo is set and when reading fails, so callers can't tell the two
        /// apart.
        /// </summary>
        public static byte[] OwnData
        {
            get { try { return File.Exists(OwnPath) ? File.ReadAllBytes(OwnPath) : null; } catch { return null; } }
        }

        public static void SetOwn(string file)
        {
            var data = File.ReadAllBytes(file);
            var png = Png(data);
            // The check comes before any write, so a rejected file leaves the current logo in
            // place.
            if (png == null) throw new FenroriaException("That file isn’t a picture Fenroria can read.");
            File.WriteAllBytes(OwnPath, png);
        }

        public static void RemoveOwn()
        {
            try { File.Delete(OwnPath); } catch { }
        }

        /// <summary>The sender's logo for one transfer — empty until a logo arrives.</summary>
        public static string PathFor(Guid transfer) => Path.Combine(Dir, Time.Upper(transfer) + ".png");

        /// <summary>
        /// This checks the length and the first four signature bytes only, so it does not prove the
        /// rest is a valid image.
        /// </summary>
        static bool IsPng(byte[] b) => b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47;

        /// <summary>
        /// A logo as PNG, or null. An installed Convert alone decides, fitting it to 256 pixels;
        /// with none, only data that passes IsPng is kept, at its original size.
        /// </summary>
        static byte[] Png(byte[] data) => Convert is { } convert ? convert(data, 256, false) : IsPng(data) ? data : null;

        /// <summary>Keep the logo a sender sent.</summary>
        public static bool Store(byte[] data, Guid transfer)
        {
            // The size cap is applied before conversion: 2,000,000 bytes or more is refused
            // without being decoded.
            if (data.Length >= 2_000_000) return false;
            var png = Png(data);
            if (png == null) return false;
            // This overwrites any earlier logo for the same transfer; a failed write reports false
            // rather than throwing.
            try { File.WriteAllBytes(PathFor(transfer), png); return true; }
            catch { return false; }
        }

        /// <summary>A sender's logo, ready to tell a receiving app about.</summary>
        public static byte[] LogoFor(Guid transfer)
        {
            try
            {
                var path = PathFor(transfer);
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            catch { return null; }
        }

        public static void Forget(Guid transfer)
        {
            try { File.Delete(PathFor(transfer)); } catch { }
        }

        /// <summary>
        /// Show the logo on the folder itself (Windows only).
        /// </summary>
        public static void ApplyFolderIcon(string folder, Guid transfer)
        {
            if (!OperatingSystem.IsWindows()) return;
            var png = LogoFor(transfer);
            if (png == null) return;
            try
            {
                // Unlike SetOwn and Store, this has no pass-through fallback: without Convert no
                // icon is made.
                var ico = Convert?.Invoke(png, 256, true);
                if (ico == null) return;
                var icoPath = Path.Combine(folder, "folder-logo.ico");
                using (var s = File.Create(icoPath))
                using (var w = new BinaryWriter(s))
                {
                    // One PNG-compressed image: a 6-byte header, then a 16-byte entry.
                    w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)1);
                    // Width and height bytes of 0 stand for 256 in the icon format, matching the
                    // 256-pixel size asked of Convert.
                    w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0);
                    w.Write((ushort)1); w.Write((ushort)32);
                    // Offset 22 is the 6-byte header plus the 16-byte entry, so the image bytes
                    // follow directly.
                    w.Write(ico.Length); w.Write(22);
                    w.Write(ico);
                }
                var ini = Path.Combine(folder, "desktop.ini");
                // A hidden or system desktop.ini from an earlier run can't be overwritten until
                // its attributes are cleared.
                if (File.Exists(ini)) File.SetAttributes(ini, FileAttributes.Normal);
                File.WriteAllText(ini, "[.ShellClassInfo]\r\nIconResource=folder-logo.ico,0\r\n");
                File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);
                File.SetAttributes(icoPath, FileAttributes.Hidden | FileAttributes.System);
                var info = new DirectoryInfo(folder);
                // Windows only reads desktop.ini for a folder marked read-only or system, so the
                // icon does not show without this.
                info.Attributes |= FileAttributes.ReadOnly;
            }
            catch (Exception e) { Log.Debug("folder icon: " + e.Message); }
        }
    }
}
