/*
 * Runs the plugin's licence manager singleton through reflection against the test host's licence
 * server. The constructor snapshots the manager's private state and timer fields, resets them to
 * an unchecked start and moves any key cache file aside. Dispose disposes timers a test created,
 * writes every snapshot back and restores the cache file or removes a cache folder the test made.
 * Tests either call manager methods directly or run the FacetActivate command, answer dialogs
 * through EtoPlatform.DialogAnswer, and compare the server's request count before and after. The
 * cache reader and hardware id are checked through their static methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Eto.Forms;
using Facet.Tests.Support;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.UI;
using Xunit;

namespace Facet.Tests.Licensing
{
    // Each test starts with LicenseManager unchecked (no key, no process, a fresh wave) and no cache file; the
    // manager's state, its timers, the cache file and the dialog answer are put back as they were afterwards.
    public class LicenceTests : IDisposable
    {
        /// <summary>
        /// One flag set that finds public and private, instance and static members, so every lookup
        /// in this class, whether field, property or method, goes through the same mask.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Each name here is read in the constructor and written back in Dispose; a name with no
        /// matching field makes GetField return null, and the helper call then throws before any
        /// test body runs.
        /// </summary>
        private static readonly string[] StateFields = { "_state", "_licenseKey", "_machineId", "_processId", "_lastProcessId", "_shuttingDown",
            "_machineHeartbeatRequired", "_sessionStartUtc", "_lastAttemptUtc", "_promptedThisWave" };
        /// <summary>
        /// Saved with the state, but Dispose also uses these names to dispose any timer the test
        /// created, so no timer keeps ticking into later tests.
        /// </summary>
        private static readonly string[] TimerFields = { "_heartbeatTimer", "_recoveryTimer", "_releaseTimer" };
        /// <summary>
        /// GetType with throwOnError true, so a missing internal type fails the class's static
        /// initialisation at once rather than yielding null.
        /// </summary>
        private static readonly Type ManagerType = Internal("LicenseManager");
        // The host starts first: it points the licence client (read once, when LicenseManager is made) at the stand-in.
        private static readonly object Manager = TestHost.Core != null ? ManagerType.GetField("Instance").GetValue(null) : null;
        /// <summary>
        /// The real per-user application data folder, so the tests touch the same cache file a
        /// user's install would, hence the backup and restore.
        /// </summary>
        private static readonly string CacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Facet");
        private static readonly string CachePath = Path.Combine(CacheFolder, "license.key");

        /// <summary>
        /// Field name to the value it had before the test, including timer objects, which are kept
        /// by reference.
        /// </summary>
        private readonly Dictionary<string, object> _saved = new Dictionary<string, object>();
        /// <summary>
        /// Null when no cache file existed at construction; Dispose uses that to choose between
        /// restoring and tidying the folder.
        /// </summary>
        private readonly byte[] _cacheBackup;
        /// <summary>
        /// A field initialiser, so it runs before the constructor body and records the folder as it
        /// was before any WriteCache call.
        /// </summary>
        private readonly bool _folderExisted = Directory.Exists(CacheFolder);

        /// <summary>
        /// Snapshot comes first so the values restored in Dispose are the pre-test ones, not the
        /// reset ones written just after.
        /// </summary>
        public LicenceTests()
        {
            foreach (var f in StateFields.Concat(TimerFields)) _saved[f] = Get(f);
            // The enum type is taken from the field itself, so the test needs no compile-time
            // reference to the internal enum.
            Set("_state", Enum.Parse(ManagerType.GetField("_state", All).FieldType, "Unchecked"));
            foreach (var f in new[] { "_licenseKey", "_machineId", "_processId", "_lastProcessId", "_sessionStartUtc" }) Set(f, null);
            Set("_shuttingDown", false);
            Set("_promptedThisWave", false);
            // MinValue puts the last attempt far in the past, so any cooldown has already run out
            // and the first prompt is not held back.
            Set("_lastAttemptUtc", DateTime.MinValue);
            // The file is read into memory and then deleted, so the manager starts with no cached
            // key on disk.
            if (File.Exists(CachePath))
            {
                _cacheBackup = File.ReadAllBytes(CachePath);
                File.Delete(CachePath);
            }
        }

        public void Dispose()
        {
            // Cleared first so no test's handler answers dialogs raised while the state is being
            // restored.
            EtoPlatform.DialogAnswer = null;
            // A timer whose reference still matches the saved one is left alone; only timers
            // created during the test are disposed, and the null-conditional skips a field cleared
            // to null.
            foreach (var f in TimerFields)
                if (!ReferenceEquals(Get(f), _saved[f])) ((IDisposable)Get(f))?.Dispose();
            // Timers are written back after the disposal above, so the reinstated saved timers are
            // never the ones just disposed.
            foreach (var kv in _saved) Set(kv.Key, kv.Value);
            // Any cache the test wrote is removed before the backup bytes, if any, are written
            // back in its place.
            if (File.Exists(CachePath)) File.Delete(CachePath);
            if (_cacheBackup != null) File.WriteAllBytes(CachePath, _cacheBackup);
            else if (!_folderExisted && Directory.Exists(CacheFolder) && !Directory.EnumerateFileSystemEntries(CacheFolder).Any())
                Directory.Delete(CacheFolder);
        }

        /// <summary>
        /// Internal types are reached through the assembly of a public plugin type, by full name
        /// under the RhinoPropertySync.Licensing namespace.
        /// </summary>
        private static Type Internal(string name) => typeof(RhinoPropertySync.FacetActivateCommand).Assembly.GetType("RhinoPropertySync.Licensing." + name, true);
        private static object Get(string field) => ManagerType.GetField(field, All).GetValue(Manager);
        private static void Set(string field, object value) => ManagerType.GetField(field, All).SetValue(Manager, value);
        /// <summary>
        /// GetMethod by name alone, so an overloaded name throws AmbiguousMatchException;
        /// exceptions raised inside arrive wrapped in TargetInvocationException.
        /// </summary>
        private static object Call(Type type, object target, string method, params object[] args) => type.GetMethod(method, All).Invoke(target, args);
        private static object CallManager(string method, params object[] args) => Call(ManagerType, Manager, method, args);
        /// <summary>
        /// The state as its enum name, so tests compare plain strings such as "Locked".
        /// </summary>
        private static string State => Get("_state").ToString();
        /// <summary>
        /// A running total across all tests; each test reads it first and asserts only on the
        /// difference.
        /// </summary>
        private static int Requests => TestHost.LicenseServer.Requests;

        /// <summary>
        /// Line one is the key and line two the timestamp, the layout the cache tests below feed to
        /// the reader.
        /// </summary>
        private static void WriteCache(params string[] lines)
        {
            // CreateDirectory does nothing when the folder exists and creates it otherwise, so the
            // write below cannot fail for a missing folder.
            Directory.CreateDirectory(CacheFolder);
            File.WriteAllLines(CachePath, lines);
        }

        [Fact]
        public void FacetActivate_TypedKeyIsRefused_DenialShown_LockedWithNoKeyCached()
        {
            var titles = new List<string>();
            var denialText = new List<string>();
            // The first dialog gets a key typed into its only text box and submitted; every later
            // dialog has its labels and button texts collected and is cancelled.
            EtoPlatform.DialogAnswer = w =>
            {
                var dialog = (Dialog)w;
                titles.Add(dialog.Title);
                if (titles.Count == 1)
                {
                    // Single throws unless the activation dialog holds exactly one TextBox.
                    dialog.Children.OfType<TextBox>().Single().Text = "  FACET-TEST-REFUSED-KEY  ";
                    dialog.DefaultButton.PerformClick();
                    return DialogResult.Ok;
                }
                denialText.AddRange(dialog.Children.OfType<Label>().Select(l => l.Text));
                denialText.AddRange(dialog.Children.OfType<Button>().Select(b => b.Text));
                return DialogResult.Cancel;
            };
            // Baseline taken after the handler is set and before the command, so the delta counts
            // only requests the command makes.
            int before = Requests;

            // Runs the command by name as typed at the command line; the false argument keeps the
            // command from being echoed.
            Assert.True(RhinoApp.RunScript("FacetActivate", false));

            // The stand-in answers validate-key with NOT_FOUND: not an acceptable code, so the one request
            // ends in InvalidKey (its denial text, "Enter New Key"); cancelling it locks with recovery running.
            Assert.Equal(new[] { "Facet - Activate Facet", "Facet - Access Denied" }, titles);
            Assert.Contains("The license key is invalid or inactive. Please ensure you copied it correctly.", denialText);
            Assert.Contains("Enter New Key", denialText);
            Assert.Equal(before + 1, Requests);
            Assert.Equal("Locked", State);
            Assert.NotNull(Get("_recoveryTimer"));
            // A refused key must be kept nowhere: not in the field, not in the cache file, and not
            // through the CurrentOrCachedKey property.
            Assert.Null(Get("_licenseKey"));
            Assert.False(File.Exists(CachePath));
            Assert.Null(ManagerType.GetProperty("CurrentOrCachedKey").GetValue(Manager));
        }

        [Fact]
        public void EnsureAuthorized_NoPromptOutsideSession_OnePromptPerWave_CooldownWhileLocked()
        {
            int prompts = 0;
            // Every prompt is cancelled; the counter shows whether EnsureAuthorized chose to
            // prompt.
            EtoPlatform.DialogAnswer = w => { prompts++; return DialogResult.Cancel; };
            int before = Requests;
            // The boolean is passed through as EnsureAuthorized's only argument; the calls below
            // pass false for outside a session and true for inside.
            Func<bool, bool> ensure = live => (bool)CallManager("EnsureAuthorized", live);

            // Outside a session the call fails without prompting and leaves the state unchecked.
            Assert.False(ensure(false));
            Assert.Equal(0, prompts);
            Assert.Equal("Unchecked", State);

            Assert.False(ensure(true));         // no key anywhere: the prompt, cancelled, locks
            Assert.Equal(1, prompts);
            Assert.Equal("Locked", State);
            Assert.False(ensure(true));         // same wave
            Assert.Equal(1, prompts);

            // The handler is invoked with null sender and arguments, which is enough for it to
            // start a new wave here.
            CallManager("OnRootDocumentSolutionStart", null, null);   // a new wave, but inside the 15 s cooldown
            Assert.False(ensure(true));
            Assert.Equal(1, prompts);

            // Backdated 16 s, one second past the 15 s cooldown, so only the wave decides whether
            // the next call prompts.
            Set("_lastAttemptUtc", DateTime.UtcNow - TimeSpan.FromSeconds(16));
            Assert.False(ensure(true));         // new wave, cooldown passed: prompts again
            Assert.Equal(2, prompts);
            // Backdating again after the second prompt shows the once-per-wave rule alone now
            // holds the prompt back.
            Set("_lastAttemptUtc", DateTime.UtcNow - TimeSpan.FromSeconds(16));
            Assert.False(ensure(true));         // same wave even with the cooldown passed
            Assert.Equal(2, prompts);
            Assert.Equal(before, Requests);     // a cancelled prompt asks the server nothing
        }

        [Fact]
        public void UnlicensedComponent_OnlyWarns_ComputesNothing()
        {
            int prompts = 0;
            EtoPlatform.DialogAnswer = w => { prompts++; return DialogResult.Cancel; };
            // A fresh document from the test host, removed in the finally block so later tests
            // don't see it.
            var doc = TestHost.NewDocument();
            var component = new RhinoPropertySync.DocNameComponent();
            try
            {
                doc.AddObject(component, false);
                // Solving the document runs the component, which asks for a licence: one prompt,
                // cancelled, then the warning.
                doc.NewSolution(false);

                Assert.Equal(1, prompts);
                Assert.Equal(new[] { "Facet license required. Click the canvas to re-run and enter or check your license key." },
                    component.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
                Assert.Empty(component.RuntimeMessages(GH_RuntimeMessageLevel.Error));
                Assert.Empty(component.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
                // Nothing is written to the first output when unlicensed.
                Assert.Equal(0, component.Params.Output[0].VolatileDataCount);
            }
            finally
            {
                doc.RemoveObject(component, false);
                Instances.DocumentServer.RemoveDocument(doc);
                // The canvas may still show the removed document, so it is detached to leave no
                // dangling reference.
                if (Instances.ActiveCanvas?.Document == doc) Instances.ActiveCanvas.Document = null;
            }
        }

        [Fact]
        public void Heartbeat_SeatGone_RefusedReactivation_Relocks_RecoveryRetriesUntilKeyRemoved()
        {
            // Every dialog is cancelled, so no re-activation prompt can succeed during the
            // heartbeat.
            EtoPlatform.DialogAnswer = w => DialogResult.Cancel;
            using (new Licensed())
            {
                // Key and process id are seeded as if an activation had already run.
                Set("_licenseKey", "FACET-TEST-REFUSED-KEY");
                Set("_processId", "test-process");
                int before = Requests;

                // Process ping answered 404 (seat gone), then re-activation refused (InvalidKey): cache cleared, relocked.
                CallManager("HeartbeatTick");
                // Two requests: the process ping and the re-activation attempt that follows it.
                Assert.Equal(before + 2, Requests);
                Assert.Equal("Locked", State);
                Assert.False(File.Exists(CachePath));
                // Relocking drops the heartbeat timer and starts the recovery timer.
                Assert.Null(Get("_heartbeatTimer"));
                Assert.NotNull(Get("_recoveryTimer"));

                // A refused recovery with a cached key stays locked and keeps its timer; with no key it stops.
                WriteCache("FACET-TEST-REFUSED-KEY", DateTime.UtcNow.ToString("o"));
                CallManager("RecoveryTick");
                Assert.Equal(before + 3, Requests);
                Assert.Equal("Locked", State);
                Assert.NotNull(Get("_recoveryTimer"));
                // With the cache gone there is no key to retry with, so the next tick makes no
                // request and clears the recovery timer.
                File.Delete(CachePath);
                CallManager("RecoveryTick");
                Assert.Equal(before + 3, Requests);
                Assert.Null(Get("_recoveryTimer"));
            }
        }

        [Fact]
        public void ReleaseOnShutdown_NothingActivated_NoRequest_AfterRelock_DeletesLastProcess()
        {
            // Nothing activated: no key, no process, so shutdown asks the server nothing.
            int before = Requests;
            CallManager("ReleaseOnShutdown");
            Assert.Equal(before, Requests);
            Assert.Equal("Unchecked", State);

            // A relock cleared _processId; the last known process is still deleted (one request, waited for).
            Set("_state", Enum.Parse(Get("_state").GetType(), "Locked"));
            Set("_licenseKey", "FACET-TEST-REFUSED-KEY");
            Set("_lastProcessId", "test-process");
            CallManager("ReleaseOnShutdown");
            Assert.Equal(before + 1, Requests);
            Assert.Equal("Unchecked", State);
            // The last process id is cleared once its deletion is sent, and the state goes back to
            // Unchecked.
            Assert.Null(Get("_lastProcessId"));
        }

        [Fact]
        public void LicenseCache_TryReadWithinGrace_OnlyAFreshStampedKeyPasses()
        {
            var cache = Internal("LicenseCache");
            var grace = TimeSpan.FromHours(24);
            // Returns the key from the out parameter on success, or "<false>", a string no test
            // key can equal, when the reader returns false.
            Func<string> read = () =>
            {
                // The null second slot is the out parameter; Invoke writes the method's result
                // into args[1].
                var args = new object[] { grace, null };
                return (bool)Call(cache, null, "TryReadWithinGrace", args) ? (string)args[1] : "<false>";
            };

            Assert.Equal("<false>", read());                               // no file
            // 23 hours is inside the 24-hour grace; the surrounding spaces are trimmed, so the
            // read yields "KEY-1".
            WriteCache("  KEY-1  ", DateTime.UtcNow.AddHours(-23).ToString("o"));
            Assert.Equal("KEY-1", read());
            // 25 hours is past the 24-hour grace, so the same key is refused.
            WriteCache("KEY-1", DateTime.UtcNow.AddHours(-25).ToString("o"));
            Assert.Equal("<false>", read());                               // older than the grace
            WriteCache("KEY-1");
            Assert.Equal("<false>", read());                               // no stamp
            WriteCache("KEY-1", "yesterday");
            Assert.Equal("<false>", read());                               // unparsable stamp
            WriteCache("   ", DateTime.UtcNow.ToString("o"));
            Assert.Equal("<false>", read());                               // blank key
        }

        [Fact]
        public void HardwareId_StableAcrossCalls_HashOfThisMachine()
        {
            var hardware = Internal("HardwareId");
            // Static cache of the computed id; saved here and restored in finally so other code
            // keeps its value.
            var cached = hardware.GetField("_cached", All);
            object saved = cached.GetValue(null);
            try
            {
                string first = (string)Call(hardware, null, "Get");
                // Clearing the cache forces a recompute, so equality with the first call shows the
                // value is deterministic, not merely remembered.
                cached.SetValue(null, null);
                string second = (string)Call(hardware, null, "Get");
                Assert.Equal(first, second);
                // A third call with the cache refilled returns the same string.
                Assert.Equal(first, (string)Call(hardware, null, "Get"));

                // Not macOS, no registry MachineGuid here: SHA-256 of "win:" + machine name, URL-safe Base64, no padding.
                string raw = "win:" + Environment.MachineName;
                byte[] hash;
                using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                // Standard Base64 made URL-safe: trailing '=' removed, '+' to '-', '/' to '_'.
                Assert.Equal(Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_'), first);
                // SHA-256 gives 32 bytes; Base64 encodes them as 44 characters ending in one '=',
                // which is trimmed, leaving 43.
                Assert.Equal(43, first.Length);
            }
            finally
            {
                cached.SetValue(null, saved);
            }
        }
    }
}
