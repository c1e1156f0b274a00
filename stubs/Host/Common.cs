// Stand-in for the host program's colour, time, threading, reporting and COM helpers: each does the
// plain real thing. Not the real host.
using System.Globalization;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T>? items) => items == null || !items.Any();
    }

    public static class DateTimeFormatHelper
    {
        public static string FormatIso8601(this DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    /// <summary>Colours as 0xAARRGGBB integers.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte red, byte green, byte blue) => ToArgb(255, red, green, blue);

        /// <summary>"#RRGGBB" as an opaque colour.</summary>
        public static int ToRgb(string color) => ToArgb(255, Hex(color, 0), Hex(color, 2), Hex(color, 4));

        /// <summary>"#RRGGBB" or "#AARRGGBB" as a colour.</summary>
        public static int ToArgb(string color) =>
            color.TrimStart('#').Length == 8 ? ToArgb(Hex(color, 0), Hex(color, 2), Hex(color, 4), Hex(color, 6)) : ToRgb(color);

        private static byte Hex(string color, int index) => byte.Parse(color.TrimStart('#').AsSpan(index, 2), NumberStyles.HexNumber);

        private static int ToArgb(byte alpha, byte red, byte green, byte blue) => alpha << 24 | red << 16 | green << 8 | blue;
    }
}

namespace Finkit.ManicTime.Common
{
    using Finkit.ManicTime.Shared.Helpers;

    public static class DateTimeHelper
    {
        /// <summary>The day of a time that carries no day-start shift (such as an all-day item's start).</summary>
        public static DateTime FromUnshiftedDateTime(DateTime time) => time.Date;
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the text: the same text always gets the same colour.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = 2166136261;
            foreach (var c in text)
                hash = (hash ^ c) * 16777619;
            return ColorHelper.RgbValuesToColor((byte)(64 + hash % 160), (byte)(64 + (hash >> 8) % 160), (byte)(64 + (hash >> 16) % 160));
        }
    }
}

namespace Finkit.ManicTime.Client
{
    public static class ClientColorHelper
    {
        public static System.Drawing.Color FromArgb(int argb) => System.Drawing.Color.FromArgb(argb);
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public class TimeProvider
    {
        public virtual DateTime GetUtcDateTimeNow(DateTimeKind kind) => DateTime.SpecifyKind(DateTime.UtcNow, kind);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        /// <summary>The activity's name, then its text on the next line when there is one.</summary>
        public static string GetPluginTooltipDescription(this string displayName, string? text) =>
            string.IsNullOrEmpty(text) || text == displayName ? displayName : displayName + Environment.NewLine + text;

        public static string GetPluginDetailsDescription(this string displayName, string? text) => GetPluginTooltipDescription(displayName, text);
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>The running COM server registered under the ProgID (Windows only).</summary>
        public static object GetActiveObject(string progId)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException($"COM ({progId}) is available on Windows only.");
            Marshal.ThrowExceptionForHR(CLSIDFromProgID(progId, out var clsid));
            Marshal.ThrowExceptionForHR(GetActiveObject(ref clsid, IntPtr.Zero, out var server));
            return server;
        }

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int CLSIDFromProgID(string progId, out Guid clsid);

        [DllImport("oleaut32.dll")]
        private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object server);
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    /// <summary>
    /// Stands in for the host's password protection (Windows DPAPI, which does not exist here): Protect
    /// writes Base64, Unprotect reads what Protect wrote. It does not keep a password secret.
    /// </summary>
    public static class PasswordProtection
    {
        public static string Protect(string password) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password));

        public static string Unprotect(string protectedPassword) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(protectedPassword));
    }

    public static class ClockTimeHelper
    {
        /// <summary>A time on this machine's clock: UTC times are turned into local times.</summary>
        public static DateTime ToClockLocalTime(this DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
    }
}
