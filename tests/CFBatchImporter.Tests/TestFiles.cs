/*
 * Helpers for tests that write throwaway zone folders, prepare them into a state, and look up
 * controls by name. Tests in this assembly run one at a time, and the window synchronization
 * context is switched off as soon as the module loads.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CFBatchImporter.Preparation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CFBatchImporter.Tests
{
    internal static class TestFiles
    {
        // The tests await the windows' async methods without a message loop: their continuations run on the pool.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void WithoutWindowsSynchronizationContext() { WindowsFormsSynchronizationContext.AutoInstall = false; }

        /// <summary>
        /// Each call makes a fresh GUID-named temp folder with one UTF-8 domain.zone file per
        /// domain, written without a byte order mark.
        /// </summary>
        public static string Folder(params string[] domains)
        {
            string folder = Path.Combine(Path.GetTempPath(), "cfbatch-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string domain in domains) File.WriteAllText(Path.Combine(folder, domain + ".zone"), Zone(domain), new UTF8Encoding(false));
            return folder;
        }

        public static string PreparedState(params string[] domains)
        {
            var session = PreparationSession.Open(Folder(domains), System.Threading.CancellationToken.None);
            return session.Prepare();
        }

        /// <summary>
        /// The search covers nested controls too. Single throws when the name is missing or matches
        /// more than one control.
        /// </summary>
        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        public static string Zone(string domain)
        {
            return "$ORIGIN " + domain + ".\n$TTL 3600\n@ IN SOA ns1 admin 1 7200 3600 1209600 300\n@ 300 IN A 192.0.2.1\nwww IN CNAME @\n";
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler recognises module initializers by this attribute's full name, so this
    /// declaration is enough to run the marked method at load.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
