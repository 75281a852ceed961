// Members that the given files call and .NET Framework 4.8 lacks, compiled into both programs.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace System.Diagnostics
{
    internal static class NetFxCompat
    {
        // One list per ProcessStartInfo; Arguments is rebuilt from it on every Add.
        private static readonly ConditionalWeakTable<ProcessStartInfo, Collection<string>> Lists = new();

        extension(ProcessStartInfo psi)
        {
            public Collection<string> ArgumentList => Lists.GetValue(psi, p => new ArgumentCollection(p));
        }

        extension(Process p)
        {
            /// <summary>With entireProcessTree, the children (listed in /proc) are killed first.</summary>
            public void Kill(bool entireProcessTree)
            {
                if (entireProcessTree)
                    foreach (var child in ChildrenOf(p.Id))
                        try { using var c = Process.GetProcessById(child); c.Kill(true); } catch { }
                p.Kill();
            }
        }

        private static IEnumerable<int> ChildrenOf(int pid)
        {
            var path = $"/proc/{pid}/task/{pid}/children";
            if (!File.Exists(path)) return Array.Empty<int>();
            return File.ReadAllText(path).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        }

        /// <summary>Quotes each argument as .NET's ArgumentList does (the MSVC command-line rules).</summary>
        private sealed class ArgumentCollection(ProcessStartInfo psi) : Collection<string>
        {
            protected override void InsertItem(int index, string item) { base.InsertItem(index, item); Sync(); }
            protected override void SetItem(int index, string item) { base.SetItem(index, item); Sync(); }
            protected override void RemoveItem(int index) { base.RemoveItem(index); Sync(); }
            protected override void ClearItems() { base.ClearItems(); Sync(); }

            private void Sync() => psi.Arguments = string.Join(" ", this.Select(Quote));

            private static string Quote(string a)
            {
                if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return a;
                var sb = new StringBuilder("\"");
                for (int i = 0; i < a.Length; i++)
                {
                    int slashes = 0;
                    while (i < a.Length && a[i] == '\\') { slashes++; i++; }
                    if (i == a.Length) { sb.Append('\\', slashes * 2); break; }
                    if (a[i] == '"') sb.Append('\\', slashes * 2 + 1).Append('"');
                    else sb.Append('\\', slashes).Append(a[i]);
                }
                return sb.Append('"').ToString();
            }
        }
    }
}

namespace System
{
    internal static class NetFxCompatSystem
    {
        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }

        extension(Environment)
        {
            /// <summary>The entry assembly's file: under Mono the process itself is mono.</summary>
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
        }
    }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal static class NetFxCompatForms
    {
        extension(Application)
        {
            /// <summary>.NET Framework takes its DPI mode from the manifest, so there is nothing to set at run time.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
    }
}
