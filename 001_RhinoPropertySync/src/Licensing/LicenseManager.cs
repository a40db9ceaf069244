using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino;

namespace RhinoPropertySync.Licensing
{
    /// <summary>
    /// Facet licensing owner. Activates the license key on this machine, keeps the seat alive
    /// with a periodic machine/process heartbeat while Facet components are open, shows ONE
    /// activation prompt per session wave, re-checks in the background while locked, and
    /// releases the seat when no Facet script is open any more or Rhino closes.
    /// </summary>
    internal sealed class LicenseManager
    {
        public static readonly LicenseManager Instance = new LicenseManager();

        /// <summary>
        /// Heartbeat cadence while the seat is confirmed; a failed transport ping shortens the next
        /// one to HeartbeatRetryInterval until a ping succeeds again.
        /// </summary>
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(50);
        private static readonly TimeSpan HeartbeatRetryInterval = TimeSpan.FromMinutes(3);
        private static readonly TimeSpan ReleaseSettleDelay = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan RetryCooldown = TimeSpan.FromSeconds(15);
        /// <summary>
        /// A transport outage is ridden out only while the cached key's last successful stamp is
        /// younger than this; after that the heartbeat relocks.
        /// </summary>
        private static readonly TimeSpan MaxContinuousOutage = TimeSpan.FromHours(24);
        private static readonly TimeSpan RecoveryInterval = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Guards all mutable state below; timer callbacks run on pool threads and take this lock
        /// before reading or writing fields.
        /// </summary>
        private readonly object _gate = new object();
        private LicenseState _state = LicenseState.Unchecked;
        private string _licenseKey;
        private string _machineId;
        private string _processId;
        /// <summary>
        /// Kept across relocks so the shutdown path can still delete the last known process after
        /// _processId was cleared.
        /// </summary>
        private string _lastProcessId;
        private volatile bool _shuttingDown;
        private bool _machineHeartbeatRequired;
        private DateTime? _sessionStartUtc;
        private Timer _heartbeatTimer;
        private Timer _releaseTimer;
        private Timer _recoveryTimer;
        private bool _closingHooked;
        private bool _documentServerHooked;
        private readonly HashSet<GH_Component> _activeComponents = new HashSet<GH_Component>();
        private readonly HashSet<GH_Document> _hookedDocuments = new HashSet<GH_Document>();
        private readonly KeygenClient _keygen = new KeygenClient();
        private DateTime _lastAttemptUtc = DateTime.MinValue;
        private bool _promptedThisWave;            // ONE activation prompt per session wave
        private readonly HashSet<string> _loggedProducts = new HashSet<string>();

        private LicenseManager() { }

        /// <summary>
        /// Returns true only when Licensed. With liveSession false it never prompts, so callers
        /// outside a live session only read the state. While locked, another prompt needs a new
        /// wave and at least RetryCooldown since the last attempt.
        /// </summary>
        public bool EnsureAuthorized(bool liveSession = true)
        {
            lock (_gate)
            {
                if (_state == LicenseState.Licensed) return true;
                if (!liveSession) return false;

                // Checked before the cooldown, so within one wave a second call returns false even
                // once the cooldown has passed.
                if (_promptedThisWave) return false;            // one prompt per wave
                if (_state == LicenseState.Locked && DateTime.UtcNow - _lastAttemptUtc < RetryCooldown)
                    return false;                               // anti-spam

                return RunActivationFlow();
            }
        }

        /// <summary>A license key exists in memory or in the local cache (Updates UI wording).</summary>
        public bool HasKnownLicense
        {
            get
            {
                // May read the cache file while holding the lock.
                lock (_gate) return _state == LicenseState.Licensed
                    || !string.IsNullOrEmpty(_licenseKey) || !string.IsNullOrEmpty(LicenseCache.ReadKey());
            }
        }

        /// <summary>The stored/in-memory key (masked by the caller) — or null.</summary>
        public string CurrentOrCachedKey
        {
            get { lock (_gate) return !string.IsNullOrEmpty(_licenseKey) ? _licenseKey : LicenseCache.ReadKey(); }
        }

        /// <summary>
        /// Changes the license key for this machine. The old seat is released and the new key is
        /// activated on this same machine. Returns true on success.
        /// </summary>
        public bool PromptForNewLicense()
        {
            lock (_gate)
            {
                // Passing null leaves no in-memory key, and the cache is cleared, so
                // RunActivationFlow always shows the popup.
                ResetForNewKeyLocked(null); // release old seat, clear state/cache; this machine is re-activated below
                return RunActivationFlow();
            }
        }

        /// <summary>
        /// Activates this machine with a license key the user provided (validate and transfer to
        /// this machine), instead of the stored one. Returns true on success.
        /// </summary>
        public bool ActivateWithProvidedKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            lock (_gate)
            {
                // Trimmed so pasted keys with surrounding whitespace are activated as typed.
                ResetForNewKeyLocked(key.Trim());
                return RunActivationFlow();
            }
        }

        /// <summary>Releases the old seat and drops all state so <paramref name="newKey"/> (or
        /// nothing, if null) is decided by the caller — used to transfer a key to this machine.</summary>
        private void ResetForNewKeyLocked(string newKey)
        {
            // Captured before the fields are cleared, because the background delete runs after
            // this method returns.
            string oldKey = _licenseKey;
            string oldProcessId = _processId;
            _heartbeatTimer?.Dispose(); _heartbeatTimer = null;
            _recoveryTimer?.Dispose(); _recoveryTimer = null;
            _machineId = null;
            _processId = null;
            _licenseKey = newKey;
            _state = LicenseState.Unchecked;
            LicenseCache.Clear();
            // The old process is deleted off the lock and its failure is ignored; an offline
            // delete leaves the old seat until the service expires it.
            if (!string.IsNullOrEmpty(oldProcessId) && !string.IsNullOrEmpty(oldKey))
                System.Threading.Tasks.Task.Run(() =>
                {
                    try { _keygen.DeleteProcessAsync(oldKey, oldProcessId).GetAwaiter().GetResult(); }
                    catch { }
                });
        }

        /// <summary>Records a product activation (SCRIPT_LOAD) — once per product per session.</summary>
        public void NoteProductInUse(string productId)
        {
            string key;
            bool log;
            lock (_gate)
            {
                key = _licenseKey;
                // The set add runs only when the other conditions hold, so a product seen while
                // unlicensed is still logged once the license is granted.
                log = _state == LicenseState.Licensed && !string.IsNullOrEmpty(productId) && _loggedProducts.Add(productId);
            }
            if (log) Telemetry.Log("SCRIPT_LOAD", key, productId);
        }

        /// <summary>Called at the top of every Facet solve: registers the component and hooks its document.</summary>
        public void RegisterComponent(GH_Component component, GH_Document rootDocument)
        {
            if (rootDocument == null) return;
            lock (_gate)
            {
                // An empty set means a new checkout wave, so the one-prompt limit is reset here.
                if (_activeComponents.Count == 0)
                {
                    _promptedThisWave = false;
                    LicenseLog("first Facet component registered (checkout wave begins)");
                }
                _activeComponents.Add(component);
                // Any component registering cancels a pending release, which keeps the seat while
                // a script is still open.
                if (_releaseTimer != null)
                {
                    LicenseLog("pending release cancelled - a Facet component is present");
                    _releaseTimer?.Dispose(); _releaseTimer = null;
                }
            }
            // Both hooks are taken outside the lock because they subscribe to host events.
            EnsureClosingHooked();
            EnsureDocumentHooked(rootDocument);
        }

        /// <summary>Hooks a document's SolutionStart (re-arms the wave each run) and -
        /// once - the global DocumentServer, so every open script is tracked forever.</summary>
        private void EnsureDocumentHooked(GH_Document doc)
        {
            lock (_gate)
            {
                // The HashSet stops the same document from being subscribed twice.
                if (doc != null && _hookedDocuments.Add(doc))
                    doc.SolutionStart += OnRootDocumentSolutionStart;
                if (_documentServerHooked) return;
                _documentServerHooked = true;
            }

            // Reached only once, since the flag is set under the lock before subscribing.
            var server = Grasshopper.Instances.DocumentServer;
            server.DocumentRemoved += OnDocumentRemoved;
            server.DocumentAdded += OnDocumentAdded;
        }

        private void OnDocumentAdded(GH_DocumentServer sender, GH_Document doc) => EnsureDocumentHooked(doc);

        /// <summary>Re-arms the activation prompt for a new run on this script.</summary>
        private void OnRootDocumentSolutionStart(object sender, GH_SolutionEventArgs e)
        {
            lock (_gate) _promptedThisWave = false;
        }

        /// <summary>Unhooks the closed document and (re-)arms the settle timer; the timer is
        /// cancelled by RegisterComponent while any Facet component is present, so the seat is
        /// only released when no Facet component exists in any open document.</summary>
        private void OnDocumentRemoved(GH_DocumentServer sender, GH_Document doc)
        {
            lock (_gate)
            {
                if (_hookedDocuments.Remove(doc))
                    doc.SolutionStart -= OnRootDocumentSolutionStart;
                // During shutdown ReleaseSeatBlocking owns the release, so no settle timer is
                // armed.
                if (_shuttingDown) return;
                _releaseTimer?.Dispose();
                // A one-shot timer; each closure replaces the previous one, so several closures in
                // quick succession cause a single check ReleaseSettleDelay after the last.
                _releaseTimer = new Timer(_ => ReleaseIfNoFacetScriptOpen(), null, ReleaseSettleDelay, System.Threading.Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>Settle-timer callback: releases the seat only if no Facet component
        /// exists anywhere; otherwise keeps it and lets the next document closure retry.</summary>
        private void ReleaseIfNoFacetScriptOpen()
        {
            lock (_gate)
            {
                // Disposed first so a RegisterComponent racing this callback finds no timer left
                // to cancel.
                _releaseTimer?.Dispose(); _releaseTimer = null;
                if (_shuttingDown) return;
                // Components that never unregistered would otherwise hold the seat forever.
                PruneClosedComponents();
                if (_activeComponents.Count > 0)
                {
                    LicenseLog($"document closed, but {_activeComponents.Count} Facet component(s) still open elsewhere - seat kept");
                    return; // script still open elsewhere (tab switched away)
                }
                LicenseLog($"no Facet script open in any document - releasing seat (process {_processId ?? "null"})");
                ReleaseSeatLocked();
            }
        }

        /// <summary>Drops tracked components whose document is no longer open in
        /// DocumentServer — catches documents that close without a DocumentRemoved
        /// event reaching us.</summary>
        private void PruneClosedComponents()
        {
            var server = Grasshopper.Instances.DocumentServer;
            _activeComponents.RemoveWhere(c =>
            {
                try
                {
                    GH_Document doc = ((GH_DocumentObject)c)?.OnPingDocument();
                    // Walks up through owner documents (clusters) for at most 10 levels; the
                    // component is kept if any ancestor is still open on the server.
                    for (int hops = 0; doc != null && hops++ < 10;
                         doc = ((doc.Owner as IGH_DocumentObject)?.OnPingDocument()))
                        if (server != null && server.Contains(doc)) return false;
                    return true;
                }
                catch { return true; }
            });
        }

        public void UnregisterComponent(GH_Component component)
        {
            lock (_gate) _activeComponents.Remove(component);
        }

        private bool RunActivationFlow()
        {
            // Must be called with _gate held; stamping the attempt time here also feeds the
            // locked-state cooldown in EnsureAuthorized.
            _lastAttemptUtc = DateTime.UtcNow;
            _promptedThisWave = true;

            // Tries the in-memory key first, then the cached one; the popup is shown only when
            // neither exists.
            string key = _licenseKey ?? LicenseCache.ReadKey();
            while (true)
            {
                bool fromPopup = false;
                if (string.IsNullOrEmpty(key))
                {
                    key = LicenseDialogs.ShowLicensePopup();
                    // Set only for a key typed now, so the success popup is not shown for a silent
                    // activation with a stored key.
                    fromPopup = !string.IsNullOrEmpty(key);
                    if (string.IsNullOrEmpty(key))
                    {
                        _state = LicenseState.Locked;
                        return false;              // canceled
                    }
                }

                ActivationOutcome outcome;
                try
                {
                    // Blocks the caller, holding _gate, until the service answers; any exception
                    // is treated as a connection failure.
                    outcome = _keygen.ActivateAsync(key, HardwareId.Get()).GetAwaiter().GetResult();
                }
                catch
                {
                    outcome = new ActivationOutcome { Result = ActivationResult.ConnectionError };
                }

                if (outcome.Result == ActivationResult.Approved)
                {
                    _licenseKey = key;
                    _machineId = outcome.MachineId;
                    _processId = outcome.ProcessId;
                    if (!string.IsNullOrEmpty(outcome.ProcessId)) _lastProcessId = outcome.ProcessId;
                    _machineHeartbeatRequired = outcome.MachineNeedsHeartbeat;
                    _state = LicenseState.Licensed;
                    // sessionStart survives relock/re-lock cycles: one Telemetry row per
                    // Grasshopper session, duration = validity spell (outages included).
                    if (_sessionStartUtc == null) _sessionStartUtc = DateTime.UtcNow;
                    LicenseCache.Write(key);       // stamps the cache with this success
                    StartHeartbeat();
                    if (fromPopup) LicenseDialogs.ShowSuccessPopup();
                    return true;
                }

                // Seat limits and transport or server errors do not mean the key is bad, so the
                // cache is kept and the same key is retried.
                bool keyMightBeFine = outcome.Result == ActivationResult.DeniedSeats
                    || outcome.Result == ActivationResult.ConnectionError
                    || outcome.Result == ActivationResult.UnknownError;
                if (!keyMightBeFine) LicenseCache.Clear();

                if (!LicenseDialogs.ShowRetryPopup(outcome))
                {
                    _state = LicenseState.Locked;
                    // Declining the retry leaves the user locked, with background recovery
                    // retrying every RecoveryInterval.
                    StartRecoveryTimer();
                    return false;
                }
                key = keyMightBeFine ? key : null;     // retry same key (transient) or ask again
            }
        }

        // ------------------------------------------------------- heartbeat

        private void StartHeartbeat()
        {
            // A live heartbeat cancels any pending background recovery.
            _recoveryTimer?.Dispose(); _recoveryTimer = null;
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = new Timer(_ => HeartbeatTick(), null, HeartbeatInterval, HeartbeatInterval);
        }

        /// <summary>Moves the next heartbeat to <paramref name="due"/> (shorter while an outage
        /// is being ridden out, back to normal once the seat is confirmed).</summary>
        private void RescheduleHeartbeatLocked(TimeSpan due)
        {
            // Does nothing once relocked or released; the catch covers a timer disposed between
            // the check and Change.
            if (_state != LicenseState.Licensed || _heartbeatTimer == null) return;
            try { _heartbeatTimer.Change(due, HeartbeatInterval); }
            catch (ObjectDisposedException) { /* re-locked concurrently */ }
        }

        private void HeartbeatTick()
        {
            string key; string machineId; string processId; bool machineHb;
            lock (_gate)
            {
                // Only the fields are copied under the lock; the network calls below run without
                // it, so other callers are not blocked.
                if (_state != LicenseState.Licensed) return;
                key = _licenseKey; machineId = _machineId; processId = _processId;
                machineHb = _machineHeartbeatRequired;
            }
            if (string.IsNullOrEmpty(key)) return;

            try
            {
                bool noSeat = false;
                bool anyHeartbeat = false;
                if (machineHb && !string.IsNullOrEmpty(machineId))
                {
                    int code = _keygen.PingMachineAsync(key, machineId).GetAwaiter().GetResult().Item1;
                    anyHeartbeat = true;
                    // These codes mean the service no longer knows the seat; other codes, such as
                    // 5xx, still count as a heartbeat that was sent.
                    noSeat = code == 404 || code == 401 || code == 403 || code == 422;
                }
                if (!noSeat && !string.IsNullOrEmpty(processId))
                {
                    int code = _keygen.PingProcessAsync(key, processId).GetAwaiter().GetResult().Item1;
                    anyHeartbeat = true;
                    noSeat = code == 404 || code == 401 || code == 403 || code == 422;
                }
                // Each answered ping refreshes the stamp that MaxContinuousOutage is measured
                // from.
                if (anyHeartbeat) LicenseCache.Write(key); // re-stamps the cached key

                if (!noSeat && anyHeartbeat)
                {
                    // seat confirmed: back to the normal heartbeat cadence
                    lock (_gate) RescheduleHeartbeatLocked(HeartbeatInterval);
                    return;
                }

                // our machine/process is gone (or nothing could be pinged) → re-activate
                ActivationOutcome re = _keygen.ActivateAsync(key, HardwareId.Get()).GetAwaiter().GetResult();
                lock (_gate)
                {
                    // Re-checked after the call, since a key change, release or relock may have
                    // happened while the lock was not held.
                    if (_state != LicenseState.Licensed || _licenseKey != key)
                    {
                        // the user switched keys (or the session ended) while this re-activation ran against
                        // the stale key: discard the result and release the orphan seat
                        if (re.Result == ActivationResult.Approved && !string.IsNullOrEmpty(re.ProcessId))
                        {
                            string orphanId = re.ProcessId;
                            System.Threading.Tasks.Task.Run(() =>
                            {
                                try { _keygen.DeleteProcessAsync(key, orphanId).GetAwaiter().GetResult(); }
                                catch { }
                            });
                        }
                        return;
                    }
                    if (re.Result == ActivationResult.Approved)
                    {
                        // The replaced process id is deleted so the old and new process do not
                        // both hold seats.
                        if (!string.IsNullOrEmpty(processId) && processId != re.ProcessId)
                        {
                            string staleId = processId;
                            System.Threading.Tasks.Task.Run(() =>
                            {
                                try { _keygen.DeleteProcessAsync(key, staleId).GetAwaiter().GetResult(); }
                                catch { }
                            });
                        }
                        _machineId = re.MachineId;
                        _processId = re.ProcessId;
                        _machineHeartbeatRequired = re.MachineNeedsHeartbeat;
                        LicenseCache.Write(key);
                        RescheduleHeartbeatLocked(HeartbeatInterval);
                    }
                    else
                    {
                        // As in RunActivationFlow, only definite rejections clear the cached key.
                        if (re.Result != ActivationResult.ConnectionError
                            && re.Result != ActivationResult.DeniedSeats
                            && re.Result != ActivationResult.UnknownError)
                            LicenseCache.Clear();
                        RelockLocked();
                    }
                }
            }
            catch
            {
                // transport outage: ride it out only while the cached key is still within
                // MaxContinuousOutage of its last successful stamp; otherwise detach.
                string currentKey;
                // Also relocks if the cached key changed or was cleared, because continuing would
                // ping with a key no longer in use.
                if (!LicenseCache.TryReadWithinGrace(MaxContinuousOutage, out currentKey) || currentKey != key)
                {
                    lock (_gate)
                        if (_state == LicenseState.Licensed) RelockLocked();
                    return;
                }
                lock (_gate)
                    RescheduleHeartbeatLocked(HeartbeatRetryInterval);
            }
        }

        /// <summary>
        /// Detaches: locks the license, stops the heartbeat, starts the background recovery
        /// and re-solves the active components so they show the locked state.
        /// </summary>
        private void RelockLocked()
        {
            // Must be called with _gate held. The cached key is left alone so RecoveryTick can
            // re-activate it.
            _state = LicenseState.Locked;
            _lastAttemptUtc = DateTime.UtcNow;
            _heartbeatTimer?.Dispose(); _heartbeatTimer = null;
            StartRecoveryTimer();
            // The re-solve is scheduled on each document, so it does not run while _gate is held.
            ReSolveActiveComponents();
        }

        private static void LicenseLog(string msg)
        {
            try
            {
                string p = Path.Combine(Path.GetTempPath(), "facet_license.log");
                File.AppendAllText(p, $"{DateTime.UtcNow:o}  {msg}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// Background re-check while Locked. A failed background check revokes nothing;
        /// a successful one relicenses and re-solves the components.
        /// </summary>
        private void StartRecoveryTimer()
        {
            _recoveryTimer?.Dispose();
            _recoveryTimer = new Timer(_ => RecoveryTick(), null, RecoveryInterval, RecoveryInterval);
        }

        /// <summary>Schedules a re-solve of every tracked Facet component.</summary>
        private void ReSolveActiveComponents()
        {
            foreach (GH_Component component in _activeComponents)
            {
                GH_Component comp = component;
                GH_Document doc = ((GH_DocumentObject)comp).OnPingDocument();
                // The 5 ms delay makes each component expire on the next solution rather than
                // inside the current call.
                doc?.ScheduleSolution(5, _ => ((GH_DocumentObject)comp).ExpireSolution(true));
            }
        }

        private void RecoveryTick()
        {
            string key; ActivationOutcome outcome;
            lock (_gate)
            {
                // The timer stops itself once anything else has relicensed or released the state.
                if (_state != LicenseState.Locked)
                {
                    _recoveryTimer?.Dispose(); _recoveryTimer = null;
                    return;
                }
                // Re-check the CURRENT cached key, not the one captured at detach: the user may have
                // switched keys while this component was locked.
                string currentKey = LicenseCache.ReadKey();
                if (string.IsNullOrEmpty(currentKey))          // license removed entirely → stop retrying
                {
                    _recoveryTimer?.Dispose(); _recoveryTimer = null;
                    return;
                }
                key = currentKey;
            }

            try
            {
                outcome = _keygen.ActivateAsync(key, HardwareId.Get()).GetAwaiter().GetResult();
            }
            catch { return; }   // still offline — retry next tick

            lock (_gate)
            {
                // If an explicit activation or release won the race, the seat this check opened is
                // an orphan and is deleted.
                if (_state != LicenseState.Locked)
                {
                    // the state changed while this check ran: discard the result but release
                    // any seat a successful activation opened
                    if (outcome.Result == ActivationResult.Approved && !string.IsNullOrEmpty(outcome.ProcessId))
                    {
                        string k = key, pid = outcome.ProcessId;
                        System.Threading.Tasks.Task.Run(() =>
                        {
                            try { _keygen.DeleteProcessAsync(k, pid).GetAwaiter().GetResult(); } catch { }
                        });
                    }
                    _recoveryTimer?.Dispose(); _recoveryTimer = null;     // already re-licensed by an explicit activation
                    return;
                }
                // Denials keep the timer running; it stops only on approval, a state change or a
                // removed cached key.
                if (outcome.Result != ActivationResult.Approved) return;   // still cancelled/denied, etc.

                _licenseKey = key;
                _machineId = outcome.MachineId;
                _processId = outcome.ProcessId;
                if (!string.IsNullOrEmpty(outcome.ProcessId)) _lastProcessId = outcome.ProcessId;
                _machineHeartbeatRequired = outcome.MachineNeedsHeartbeat;
                _state = LicenseState.Licensed;
                if (_sessionStartUtc == null) _sessionStartUtc = DateTime.UtcNow;
                LicenseCache.Write(key);
                _recoveryTimer?.Dispose(); _recoveryTimer = null;
                StartHeartbeat();
                ReSolveActiveComponents();
            }
        }

        // ------------------------------------------------------- shutdown

        /// <summary>Subscribes once to Rhino's Closing event so the seat is released on exit.</summary>
        private void EnsureClosingHooked()
        {
            lock (_gate)
            {
                if (_closingHooked) return;
                _closingHooked = true;
            }
            // The lambda is never removed; it is subscribed at most once, guarded by
            // _closingHooked.
            RhinoApp.Closing += (s, e) => ReleaseOnShutdown();
        }

        /// <summary>
        /// Releases the seat when no Facet script is open any more: logs the session end,
        /// resets the license state and deletes the process in the background.
        /// </summary>
        private void ReleaseSeatLocked()
        {
            string key = _licenseKey;
            string processId = _processId;
            // Read before the state is reset; it also clears the session start and the product
            // log, so the next license begins a new telemetry session.
            string dur = SessionDurationMinutes();
            _state = LicenseState.Unchecked;
            _heartbeatTimer?.Dispose(); _heartbeatTimer = null;
            _recoveryTimer?.Dispose(); _recoveryTimer = null;
            _machineId = null;
            _processId = null;
            // Logged before the delete is queued; with no session start nothing is logged.
            if (dur != null) Telemetry.Log("SESSION_END", key, dur);
            // Release in Keygen the moment the script is gone so re-opening Rhino (or
            // moving on) doesn't hit DENY_SEATS. Fire-and-forget; cached key stays for
            // the next re-license.
            if (!string.IsNullOrEmpty(processId) && !string.IsNullOrEmpty(key))
                System.Threading.Tasks.Task.Run(() =>
                {
                    try { _keygen.DeleteProcessAsync(key, processId).GetAwaiter().GetResult(); }
                    catch { /* offline at close → seat stays until Keygen hears from us again */ }
                });
        }

        public void ReleaseOnShutdown()
        {
            // The volatile flag is set before any lock is taken, so document removals fired during
            // teardown do not arm a release timer.
            _shuttingDown = true;   // dispose path must never re-enter solutions expiry
            ReleaseSeatBlocking();
        }

        /// <summary>Rhino shutdown path: resets the license state first, then waits up to ~5s
        /// for the seat release request.</summary>
        private void ReleaseSeatBlocking()
        {
            string key; string processId; string dur;
            lock (_gate)
            {
                key = _licenseKey;
                // Falls back to the last id, since a relock or release may have cleared _processId
                // while the seat still exists on the service.
                processId = _processId ?? _lastProcessId; // a relock may have cleared _processId before the final release
                dur = SessionDurationMinutes();   // SESSION_END logged below, before the seat release
                _state = LicenseState.Unchecked;
                _processId = null;
                _lastProcessId = null;
                _heartbeatTimer?.Dispose(); _heartbeatTimer = null;
                _recoveryTimer?.Dispose(); _recoveryTimer = null;
            }
            // Sent synchronously, because the process may end as soon as this returns.
            if (dur != null) Telemetry.Log("SESSION_END", key, dur, forceSync: true);
            if (string.IsNullOrEmpty(processId) || string.IsNullOrEmpty(key)) return;
            try
            {
                // Waits at most 5 seconds so Rhino's exit is not held up by a slow or offline
                // service.
                Task.Run(() => _keygen.DeleteProcessAsync(key, processId).GetAwaiter().GetResult())
                    .Wait(TimeSpan.FromSeconds(5));
            }
            catch { /* shutting down - Keygen TTL reclaims the seat regardless */ }
        }

        /// <summary>Session length in minutes; clears it and the product log.
        /// Duration runs from the first activation to the release - outages included.</summary>
        private string SessionDurationMinutes()
        {
            if (_sessionStartUtc == null) return null;
            // Rounded down, with a floor of 1: a session of 30 seconds reports "1", and one of
            // 125.9 minutes reports "125".
            int minutes = Math.Max(1,
                (int)(DateTime.UtcNow - _sessionStartUtc.Value).TotalMinutes);
            _sessionStartUtc = null;                   // clear whenever reported (re-license → fresh baseline)
            _loggedProducts.Clear();
            return minutes.ToString();
        }
    }

    /// <summary>
    /// Human-readable usage log – Telemetry Sheet rows per Grasshopper session:
    /// SCRIPT_LOAD (per product) and SESSION_END (duration in minutes) when the
    /// last live Facet script gets released or Rhino closes.
    /// Duration runs from the first successful activation to the final release
    /// (outages included); sessions that never successfully activate leave nothing.
    /// Fire-and-forget GETs to the same Apps Script web app; each failure is swallowed.
    /// </summary>
    internal static class Telemetry
    {
        private const string WebAppUrl = "https://script.google.com/macros/s/YOUR_GOOGLE_SCRIPT_ID/exec";

        /// <summary>
        /// Shared instance with a 10-second timeout, so the synchronous send at shutdown waits at
        /// most that long.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static void Log(string eventType, string licenseKey, string detail, bool forceSync = false)
        {
            string url = BuildUrl(eventType, licenseKey, detail);
            if (url == null) return;
            if (forceSync)
            {
                // session end (SESSION_END): send synchronously - the process
                // can end right after Rhino closes, killing any fire-and-forget Task.
                try { Http.GetAsync(url).GetAwaiter().GetResult(); }
                catch { /* offline / not configured */ }
                return;
            }
            Task.Run(async () =>
            {
                try { await Http.GetAsync(url).ConfigureAwait(false); }
                catch { /* offline / not configured */ }
            });
        }

        private static string BuildUrl(string eventType, string licenseKey, string detail)
        {
            // The placeholder URL turns every log into a no-op.
            if (string.IsNullOrEmpty(WebAppUrl) || WebAppUrl.Contains("YOUR_GOOGLE"))
                return null;
            return $"{WebAppUrl}?action=log" +
                   $"&key={Uri.EscapeDataString(licenseKey ?? "")}&event={Uri.EscapeDataString(eventType ?? "")}" +
                   $"&script={Uri.EscapeDataString(detail ?? "")}";
        }
    }
}
