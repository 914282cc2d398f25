/*
 * Keeps the application's license and trial state in static fields guarded by SyncRoot, loads it
 * once, re-evaluates it against the clock, and saves it to a JSON file with a backup and to two
 * timestamps under the current user's registry key. Initialize reads the file, or its backup, and
 * merges the first-run and last-seen times from file and registry so that the earliest first run
 * and the latest last-seen win. It then decrypts the stored key with DPAPI and derives the status
 * through RefreshSnapshot and EvaluateSnapshot. ObserveClock, Shutdown, MarkTrialExpiryNotified
 * and the async operations change _data under SyncRoot, and OperationLock lets only one activate,
 * deactivate or refresh call reach LicenseService at a time. Changed is raised outside the lock
 * once state has changed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using torviria.Util;

namespace torviria.Licensing
{
    internal static class LicenseState
    {
        /// <summary>
        /// Raised by RaiseChanged with a null sender and EventArgs.Empty, always outside SyncRoot:
        /// after ObserveClock sees a status or day-count change, after each successful activation
        /// or deactivation, after every refresh that reaches the service, and from SetMessage.
        /// </summary>
        public static event EventHandler Changed;

        /// <summary>
        /// These getters only read the values cached by the last RefreshSnapshot and never look at
        /// the clock themselves. They change only when Initialize, ObserveClock or an operation
        /// recomputes the snapshot. Before Initialize they return the field defaults.
        /// </summary>
        public static LicenseStatus Status { get { lock (SyncRoot) return _status; } }
        public static bool IsAllowed { get { lock (SyncRoot) return _isAllowed; } }
        public static bool IsLicensed { get { lock (SyncRoot) return _status == LicenseStatus.Licensed; } }
        /// <summary>
        /// Requires a decrypted key and an instance id together. A stored protected key that failed
        /// to decrypt leaves _licenseKey null, so this reports false in that case.
        /// </summary>
        public static bool HasActivatedLicense { get { lock (SyncRoot) return !string.IsNullOrWhiteSpace(_licenseKey) && _data != null && !string.IsNullOrWhiteSpace(_data.InstanceId); } }
        public static bool TrialExpiryNotified { get { lock (SyncRoot) return _data != null && _data.TrialExpiryNotified; } }
        public static bool ProviderConfigured { get { return LicenseService.IsConfigured; } }
        /// <summary>
        /// Reads no lock and no cached data, only whether either file is on disk. Initialize uses
        /// it to tell a first run apart from state that exists but cannot be read.
        /// </summary>
        public static bool HasLocalState { get { return File.Exists(LicensePath) || File.Exists(BackupPath); } }

        /// <summary>
        /// Denies only while starting and only when the current snapshot disallows use. With
        /// isStarting false it never denies, whatever the status.
        /// </summary>
        public static bool IsActivationDenied(bool isStarting)
        {
            return ShouldDenyActivation(isStarting, IsAllowed);
        }

        /// <summary>
        /// Maps only a non-null successful result to 0. Null, Error, Invalid and Unavailable
        /// results all give 2, as the debug self-check confirms for Unavailable.
        /// </summary>
        public static int GetDeactivationExitCode(LicenseOperationResult result)
        {
            return result != null && result.IsSuccess ? 0 : 2;
        }
        
        /// <summary>
        /// Holds the last user-facing text. It is set by Initialize warnings, by operation results
        /// through SetMessage, and by RefreshSnapshot when an expired license has no message yet.
        /// </summary>
        public static string Message
        {
            get
            {
                lock (SyncRoot)
                    return _message;
            }
        }

        /// <summary>
        /// Empty unless a key was decrypted and data is loaded. For example, a stored plan of
        /// "yearly" parses case-insensitively to Yearly, giving "Yearly subscription · Last checked
        /// " followed by the local short date. A missing or unparseable LastValidatedUtc gives the
        /// plan text alone.
        /// </summary>
        public static string EntitlementDetailsText
        {
            get
            {
                lock (SyncRoot)
                {
                    if (string.IsNullOrWhiteSpace(_licenseKey) || _data == null)
                        return string.Empty;
                    DateTime checkedAt;
                    string plan = PlanText(ParsePlan(_data.PlanKind));
                    return TryParseUtc(_data.LastValidatedUtc, out checkedAt)
                        ? plan + " · Last checked " + checkedAt.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)
                        : plan;
                }
            }
        }

        /// <summary>
        /// Builds its text from the cached status. For Trial, 1 day gives "Trial — 1 day remaining"
        /// and 5 gives "Trial — 5 days remaining". The default branch covers Expired: it asks for a
        /// refresh when a key is present and otherwise reports the trial as expired.
        /// </summary>
        public static string StatusText
        {
            get
            {
                lock (SyncRoot)
                {
                    switch (_status)
                    {
                        case LicenseStatus.Licensed:
                            return PlanText(_data == null ? LicensePlanKind.Unknown : ParsePlan(_data.PlanKind));
                        case LicenseStatus.Trial:
                            return "Trial — " + _trialDaysRemaining + (_trialDaysRemaining == 1 ? " day remaining" : " days remaining");
                        case LicenseStatus.StorageError:
                            return "License data needs attention";
                        default:
                            return !string.IsNullOrWhiteSpace(_licenseKey) ? "License refresh required" : "Trial expired — activate torviria";
                    }
                }
            }
        }

        /// <summary>
        /// Runs once; later calls return at once because _initialized is set first. Every method
        /// that calls EnsureInitialized throws until this has run.
        /// </summary>
        public static void Initialize()
        {
            lock (SyncRoot)
            {
                if (_initialized)
                    return;
                _initialized = true;

                var now = DateTime.UtcNow;
                string warning = string.Empty;
                // Captured before LoadData because LoadData may rename damaged files aside. With
                // the files gone, damaged state would otherwise look like a first run and start a
                // fresh trial instead of a storage error.
                bool hadLocalState = HasLocalState;
                var loaded = LoadData(ref warning);
                // When nothing could be loaded, a fresh record with a new install id is used.
                // StorageError is chosen only if files existed. It then survives RefreshSnapshot,
                // which passes _status == StorageError through to EvaluateSnapshot.
                _data = loaded ?? new LicenseData { SchemaVersion = SchemaVersionCurrent, InstallId = Guid.NewGuid().ToString("D") };
                if (hadLocalState && loaded == null)
                    _status = LicenseStatus.StorageError;

                Guid install;
                // Normalizes the install id to the "D" GUID format. An id that cannot be parsed is
                // replaced, which changes the id later sent to LicenseService on activation.
                if (!Guid.TryParse(_data.InstallId, out install))
                    _data.InstallId = Guid.NewGuid().ToString("D");
                else
                    _data.InstallId = install.ToString("D");

                DateTime dataFirstRun;
                // A failed parse leaves DateTime.MinValue, which Earliest and Latest treat as a
                // missing value.
                TryParseUtc(_data.FirstRunUtc, out dataFirstRun);
                DateTime dataLastSeen;
                TryParseUtc(_data.LastSeenUtc, out dataLastSeen);

                DateTime registryFirstRun;
                DateTime registryLastSeen;
                ReadRegistryTimes(out registryFirstRun, out registryLastSeen);

                // The earliest first run and the latest last-seen win, and last-seen is never
                // earlier than now. For example, a file first run on day 3 and a registry first
                // run on day 1 give day 1, so clearing one store does not restart the trial while
                // the other remains. The clamp below matters only when a stored first run lies
                // after now.
                _firstRunUtc = Earliest(dataFirstRun, registryFirstRun, now);
                _lastSeenUtc = Latest(dataLastSeen, registryLastSeen, now);
                if (_firstRunUtc > _lastSeenUtc)
                    _firstRunUtc = _lastSeenUtc;

                // The original schema is kept before it is overwritten so that the migration check
                // below can still see a version 1 record.
                int originalSchema = _data.SchemaVersion;
                _data.SchemaVersion = SchemaVersionCurrent;
                _data.FirstRunUtc = FormatUtc(_firstRunUtc);
                _data.LastSeenUtc = FormatUtc(_lastSeenUtc);
                // Counts the hourly save interval of ObserveClock from here, since the save at the
                // end of Initialize writes the state.
                _lastPersistedUtc = now;
                _message = warning;

                // Either field being present means a license was stored. Both fields must then be
                // present, within their length limits, and decrypt to a non-blank key of at most
                // 256 characters. Any failure sets StorageError, which blocks activation and
                // deactivation instead of falling back to the trial.
                bool hasEncryptedLicense = !string.IsNullOrWhiteSpace(_data.ProtectedLicenseKey) || !string.IsNullOrWhiteSpace(_data.InstanceId);
                if (hasEncryptedLicense)
                {
                    if (string.IsNullOrWhiteSpace(_data.ProtectedLicenseKey) || string.IsNullOrWhiteSpace(_data.InstanceId)
                        || _data.ProtectedLicenseKey.Length > MaxProtectedKeyLength || _data.InstanceId.Length > MaxInstanceIdLength
                        || !TryUnprotect(_data.ProtectedLicenseKey, out _licenseKey)
                        || _licenseKey.Length > MaxLicenseKeyLength)
                    {
                        _status = LicenseStatus.StorageError;
                        _message = "The saved license could not be read. Contact support before activating again.";
                    }
                }

                // v1 licenses are deliberately migrated by starting their 10-day refresh window now.
                if (originalSchema < SchemaVersionCurrent && !string.IsNullOrWhiteSpace(_licenseKey) && !string.IsNullOrWhiteSpace(_data.InstanceId))
                {
                    // With LastValidatedUtc set to now, EvaluateSnapshot reports Licensed for up
                    // to RequireAfter, and ShouldRefresh becomes due after RefreshAfter. An
                    // Unknown plan shows as "Licensed" until a refresh reports the real plan.
                    _data.LastValidatedUtc = FormatUtc(now);
                    _data.PlanKind = LicensePlanKind.Unknown.ToString();
                    _data.EntitlementInvalid = false;
                }

                // State in StorageError is not saved. A successful run saves the merged timestamps
                // to the file and the registry. If saving fails, the status becomes StorageError
                // and the snapshot is recomputed so that IsAllowed turns false.
                RefreshSnapshot(now);
                if (_status != LicenseStatus.StorageError && !TryPersistLocked())
                {
                    _status = LicenseStatus.StorageError;
                    _message = "torviria could not save the local license state.";
                    RefreshSnapshot(now);
                }
            }
        }

        /// <summary>
        /// Call it periodically. It moves last-seen only forward, so setting the system clock back
        /// cannot extend the trial, because EvaluateTrial uses the later of now and last-seen. It
        /// recomputes the snapshot and raises Changed only when the status or the day count
        /// changed.
        /// </summary>
        public static void ObserveClock()
        {
            bool statusChanged;
            lock (SyncRoot)
            {
                EnsureInitialized();
                var previousStatus = _status;
                var previousDays = _trialDaysRemaining;
                var now = DateTime.UtcNow;
                if (now > _lastSeenUtc)
                {
                    _lastSeenUtc = now;
                    _data.LastSeenUtc = FormatUtc(now);
                }
                RefreshSnapshot(now);
                statusChanged = previousStatus != _status || previousDays != _trialDaysRemaining;
                // Writes at most once per PersistInterval, and _lastPersistedUtc advances only on
                // a successful write, so a failed save is retried on the next call. For example,
                // with the last save at 10:00, a call at 10:59 does not write and a call at 11:00
                // does.
                if (_status != LicenseStatus.StorageError && now - _lastPersistedUtc >= PersistInterval && TryPersistLocked())
                    _lastPersistedUtc = now;
            }
            if (statusChanged) RaiseChanged();
        }

        /// <summary>
        /// Does nothing if Initialize never ran or the state is in StorageError. Otherwise it saves
        /// last-seen at once, ignoring the hourly interval, and ignores any failure to save.
        /// </summary>
        public static void Shutdown()
        {
            lock (SyncRoot)
            {
                if (!_initialized || _status == LicenseStatus.StorageError)
                    return;
                var now = DateTime.UtcNow;
                if (now > _lastSeenUtc)
                {
                    _lastSeenUtc = now;
                    _data.LastSeenUtc = FormatUtc(now);
                }
                TryPersistLocked();
            }
        }

        /// <summary>
        /// OperationLock is held across the awaits, which SyncRoot cannot be. Under the lock the
        /// method reads the install id, refuses to run in StorageError, and sends the trimmed key.
        /// It then encrypts the key and saves a candidate record. If encryption or saving fails, it
        /// deactivates the new instance online and returns an error.
        /// </summary>
        public static async Task<LicenseOperationResult> ActivateAsync(string licenseKey)
        {
            await OperationLock.WaitAsync().ConfigureAwait(false);
            try
            {
                string installId;
                string storageError;
                lock (SyncRoot)
                {
                    EnsureInitialized();
                    storageError = _status == LicenseStatus.StorageError ? _message : null;
                    installId = _data.InstallId;
                }
                // SetMessage stores the result's message and raises Changed before the result is
                // returned.
                if (storageError != null) return SetMessage(new LicenseOperationResult(LicenseOperationStatus.Error, storageError, null, LicensePlanKind.Unknown, 0));

                string trimmedKey = (licenseKey ?? string.Empty).Trim();
                var result = await LicenseService.ActivateAsync(trimmedKey, installId).ConfigureAwait(false);
                if (!result.IsSuccess)
                    return SetMessage(result);
                String protectedKey;
                try
                {
                    // Encrypted with DPAPI in CurrentUser scope with the fixed entropy, so
                    // TryUnprotect can read it back only for the same Windows user.
                    protectedKey = Convert.ToBase64String(
                        ProtectedData.Protect(Encoding.UTF8.GetBytes(trimmedKey), ProtectionEntropy, DataProtectionScope.CurrentUser));
                }
                catch (CryptographicException)
                {
                    // The outcome of this deactivation is ignored; the protection error is
                    // returned either way.
                    await LicenseService.DeactivateAsync(trimmedKey, result.InstanceId).ConfigureAwait(false);
                    return SetMessage(new LicenseOperationResult(LicenseOperationStatus.Error, "Windows could not protect the license key.", null, LicensePlanKind.Unknown, 0));
                }

                lock (SyncRoot)
                {
                    // Changes are made on a clone so that _data stays as it was if the write
                    // fails. _data is replaced only after both the registry write and the file
                    // write succeed.
                    var updated = _data.Clone();
                    updated.ProtectedLicenseKey = protectedKey;
                    updated.InstanceId = result.InstanceId;
                    updated.PlanKind = result.PlanKind.ToString();
                    updated.VariantId = result.VariantId;
                    updated.LastValidatedUtc = FormatUtc(DateTime.UtcNow);
                    updated.LastValidationAttemptUtc = updated.LastValidatedUtc;
                    updated.EntitlementInvalid = false;
                    updated.ValidationWarningNotified = false;
                    if (!TryWriteCandidateLocked(updated))
                    {
                        // The new error result keeps the InstanceId so that the online
                        // deactivation below can release that instance.
                        result = new LicenseOperationResult(LicenseOperationStatus.Error, "The license activated online but could not be saved locally.", result.InstanceId, LicensePlanKind.Unknown, 0);
                    }
                    else
                    {
                        _data = updated;
                        _licenseKey = trimmedKey;
                        _message = result.Message;
                        RefreshSnapshot(DateTime.UtcNow);
                    }
                }
                // Reached only when the local save failed. The instance that was just activated is
                // deactivated online, using the instance id carried in the result.
                if (!result.IsSuccess)
                {
                    await LicenseService.DeactivateAsync(trimmedKey, result.InstanceId).ConfigureAwait(false);
                    return SetMessage(result);
                }
                RaiseChanged();
                return result;
            }
            finally
            {
                OperationLock.Release();
            }
        }

        /// <summary>
        /// Refuses to run in StorageError. Without a local activation it returns Success ("No
        /// active license.") without calling the network. Only a successful online deactivation
        /// clears the local license fields. FirstRunUtc, LastSeenUtc and TrialExpiryNotified are
        /// kept, so the status falls back to a trial measured from the original first run rather
        /// than a fresh one.
        /// </summary>
        public static async Task<LicenseOperationResult> DeactivateAsync()
        {
            await OperationLock.WaitAsync().ConfigureAwait(false);
            try
            {
                string licenseKey;
                string instanceId;
                string storageError;
                lock (SyncRoot)
                {
                    EnsureInitialized();
                    storageError = _status == LicenseStatus.StorageError ? _message : null;
                    licenseKey = _licenseKey;
                    instanceId = _data.InstanceId;
                }
                if (storageError != null) return SetMessage(new LicenseOperationResult(LicenseOperationStatus.Error, storageError, null, LicensePlanKind.Unknown, 0));
                if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(instanceId))
                    return SetMessage(new LicenseOperationResult(LicenseOperationStatus.Success, "No active license.", null, LicensePlanKind.Unknown, 0));

                var result = await LicenseService.DeactivateAsync(licenseKey, instanceId).ConfigureAwait(false);
                // A null or unsuccessful result leaves the local activation in place and is
                // returned as-is, so the user can retry later.
                if (ShouldRetainLocalActivation(result))
                    return SetMessage(result);

                bool changed = false;
                lock (SyncRoot)
                {
                    var updated = _data.Clone();
                    updated.ProtectedLicenseKey = null;
                    updated.InstanceId = null;
                    updated.PlanKind = null;
                    updated.VariantId = 0;
                    updated.LastValidatedUtc = null;
                    updated.LastValidationAttemptUtc = null;
                    updated.EntitlementInvalid = false;
                    updated.ValidationWarningNotified = false;
                    if (TryWriteCandidateLocked(updated))
                    {
                        _data = updated;
                        _licenseKey = null;
                        _message = result.Message;
                        RefreshSnapshot(DateTime.UtcNow);
                        changed = true;
                    }
                }
                // The instance is already released online at this point, but the local record
                // still holds it. The error message reports that mismatch.
                if (!changed)
                    return SetMessage(new LicenseOperationResult(LicenseOperationStatus.Error, "The license was deactivated online but local state could not be updated.", null, LicensePlanKind.Unknown, 0));

                RaiseChanged();
                return result;
            }
            finally
            {
                OperationLock.Release();
            }
        }

        /// <summary>
        /// An active trial is allowed without a network call. Expired or StorageError status
        /// returns Invalid. A Licensed status forces an online refresh, and SyncRoot is released
        /// before that await.
        /// </summary>
        public static async Task<LicenseOperationResult> ValidateForUpdateAsync()
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                RefreshSnapshot(DateTime.UtcNow);
                if (_isTrialActive)
                    return new LicenseOperationResult(LicenseOperationStatus.Success, "Trial update allowed.", null, LicensePlanKind.Unknown, 0);
                if (_status != LicenseStatus.Licensed)
                    return new LicenseOperationResult(LicenseOperationStatus.Invalid, "Activate torviria to download updates.", null, LicensePlanKind.Unknown, 0);
            }
            return await RefreshLicenseAsync(true).ConfigureAwait(false);
        }

        /// <summary>
        /// force skips the ShouldRefresh schedule. The attempt time is saved before the network
        /// call, so a failed or interrupted call still limits retries to one per RefreshRetry. A
        /// success updates the plan and validation time and clears the flags. Invalid marks the
        /// entitlement invalid, which EvaluateSnapshot treats as Expired. Other failures keep the
        /// old validation time and may trigger a one-time warning.
        /// </summary>
        public static async Task<LicenseOperationResult> RefreshLicenseAsync(bool force)
        {
            await OperationLock.WaitAsync().ConfigureAwait(false);
            try
            {
                DateTime now = DateTime.UtcNow;
                string licenseKey;
                string instanceId;
                DateTime lastValidatedUtc;
                DateTime lastAttempt;
                lock (SyncRoot)
                {
                    EnsureInitialized();
                    licenseKey = _licenseKey;
                    instanceId = _data.InstanceId;
                    TryParseUtc(_data.LastValidatedUtc, out lastValidatedUtc);
                    TryParseUtc(_data.LastValidationAttemptUtc, out lastAttempt);
                    if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(instanceId))
                        return new LicenseOperationResult(LicenseOperationStatus.Invalid, "No active license.", null, LicensePlanKind.Unknown, 0);
                    // A refresh that is not due returns Success without changing anything or
                    // raising Changed.
                    if (!force && !ShouldRefresh(lastValidatedUtc, lastAttempt, now))
                        return new LicenseOperationResult(LicenseOperationStatus.Success, "License refresh is not due.", null, LicensePlanKind.Unknown, 0);
                    _data.LastValidationAttemptUtc = FormatUtc(now);
                    // The result of this save is ignored; the save after the network call decides
                    // whether StorageError is set.
                    TryPersistLocked();
                }

                var result = await LicenseService.ValidateAsync(licenseKey, instanceId).ConfigureAwait(false);
                bool warnNow = false;
                lock (SyncRoot)
                {
                    if (result.IsSuccess)
                    {
                        _data.PlanKind = result.PlanKind.ToString();
                        _data.VariantId = result.VariantId;
                        _data.LastValidatedUtc = FormatUtc(now);
                        _data.EntitlementInvalid = false;
                        _data.ValidationWarningNotified = false;
                        _message = result.Message;
                    }
                    else if (result.Status == LicenseOperationStatus.Invalid)
                    {
                        _data.EntitlementInvalid = true;
                        _message = result.Message;
                    }
                    else if (ShouldWarn(lastValidatedUtc, now) && !_data.ValidationWarningNotified)
                    {
                        _data.ValidationWarningNotified = true;
                        _message = "Connect to the internet to refresh your license before offline access ends.";
                        warnNow = true;
                    }

                    // Recomputes with the same now used for LastValidatedUtc. A failed save turns
                    // into StorageError and replaces the result with an Error result.
                    RefreshSnapshot(now);
                    if (!TryPersistLocked())
                    {
                        _status = LicenseStatus.StorageError;
                        _message = "torviria could not save the local license state.";
                        RefreshSnapshot(now);
                        result = new LicenseOperationResult(LicenseOperationStatus.Error, _message, null, LicensePlanKind.Unknown, 0);
                    }
                }

                RaiseChanged();
                // When a warning was issued, the caller gets an Unavailable result carrying the
                // warning text instead of the service's own result.
                return warnNow
                    ? new LicenseOperationResult(LicenseOperationStatus.Unavailable, _message, null, LicensePlanKind.Unknown, 0)
                    : result;
            }
            finally
            {
                OperationLock.Release();
            }
        }

        /// <summary>
        /// Sets the flag only once. A failed save is ignored, so the flag may hold only in memory
        /// for this session.
        /// </summary>
        public static void MarkTrialExpiryNotified()
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                if (_data.TrialExpiryNotified)
                    return;
                _data.TrialExpiryNotified = true;
                TryPersistLocked();
            }
        }

        /// <summary>
        /// Calls to this method are compiled out of non-DEBUG builds. It checks the pure rules
        /// against fixed timestamps, a DPAPI round trip, backup recovery and the file size cap in a
        /// temporary folder, and a registry write to a unique subkey. It throws
        /// InvalidOperationException on the first mismatch.
        /// </summary>
        [Conditional("DEBUG")]
        public static void RunDebugSelfCheck()
        {
            var first = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Traces: with first run F, last-seen F+2 and now F+1, the effective now is F+2,
            // leaving 12 days. Swapping last-seen and now gives the same 12. Last-seen at F+14
            // leaves no time, so the trial is inactive with 0 days.
            var active = EvaluateTrial(first, first.AddDays(2), first.AddDays(1));
            var reopened = EvaluateTrial(first, first.AddDays(1), first.AddDays(2));
            var expired = EvaluateTrial(first, first.AddDays(14), first.AddDays(1));
            DateTime parsed;
            if (!active.IsActive || active.DaysRemaining != 12 || !reopened.IsActive || reopened.DaysRemaining != 12
                || expired.IsActive || expired.DaysRemaining != 0 || !TryParseUtc(FormatUtc(first), out parsed) || parsed != first)
            {
                throw new InvalidOperationException("License state self-check failed: trial clock.");
            }

            // trial has no key at F+1, so it is Trial. fresh was validated at F and checked at
            // F+8, under 30 days, so it is Licensed. staleLicense at F+30 reaches RequireAfter, so
            // it is Expired. invalidLicense is Expired because of its flag, and storage always
            // gives StorageError.
            var trial = EvaluateSnapshot(false, false, false, first, first, first.AddDays(1), DateTime.MinValue, false);
            var fresh = EvaluateSnapshot(false, true, true, first, first, first.AddDays(8), first, false);
            var stale = EvaluateSnapshot(false, false, false, first, first, first.AddDays(14), DateTime.MinValue, false);
            var staleLicense = EvaluateSnapshot(false, true, true, first, first, first.AddDays(30), first, false);
            var invalidLicense = EvaluateSnapshot(false, true, true, first, first, first.AddDays(1), first, true);
            var storage = EvaluateSnapshot(true, true, true, first, first, first, first, false);
            if (trial.Status != LicenseStatus.Trial || !trial.IsAllowed || !trial.IsTrialActive
                || fresh.Status != LicenseStatus.Licensed || !fresh.IsAllowed || fresh.IsTrialActive
                || stale.Status != LicenseStatus.Expired || stale.IsAllowed
                || staleLicense.Status != LicenseStatus.Expired || staleLicense.IsAllowed
                || invalidLicense.Status != LicenseStatus.Expired || invalidLicense.IsAllowed
                || storage.Status != LicenseStatus.StorageError || storage.IsAllowed
                || ShouldRefresh(first, first.AddDays(9), first.AddDays(9))
                || !ShouldRefresh(first, first.AddDays(9), first.AddDays(10))
                || ShouldRefresh(first, first.AddDays(10), first.AddDays(10.5))
                || !ShouldRefresh(first, first.AddDays(10), first.AddDays(11))
                || ShouldWarn(first, first.AddDays(19.99))
                || !ShouldWarn(first, first.AddDays(20))
                || !ShouldDenyActivation(true, false)
                || ShouldDenyActivation(false, false)
                || GetDeactivationExitCode(new LicenseOperationResult(LicenseOperationStatus.Success, string.Empty, null, LicensePlanKind.Unknown, 0)) != 0
                || GetDeactivationExitCode(new LicenseOperationResult(LicenseOperationStatus.Unavailable, string.Empty, null, LicensePlanKind.Unknown, 0)) != 2
                || !ShouldRetainLocalActivation(new LicenseOperationResult(LicenseOperationStatus.Unavailable, string.Empty, null, LicensePlanKind.Unknown, 0)))
            {
                throw new InvalidOperationException("License state self-check failed: state transitions.");
            }

            string protectedKey = Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes("test-key"), ProtectionEntropy, DataProtectionScope.CurrentUser));
            string clearKey;
            if (!TryUnprotect(protectedKey, out clearKey) || clearKey != "test-key")
                throw new InvalidOperationException("License state self-check failed: DPAPI.");

            string root = Path.Combine(Path.GetTempPath(), "torviria-license-self-check-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(root, "license.json");
            string backup = path + ".bak";
            Directory.CreateDirectory(root);
            try
            {
                var data = new LicenseData
                {
                    SchemaVersion = SchemaVersionCurrent,
                    InstallId = "install-1",
                    ProtectedLicenseKey = protectedKey,
                    InstanceId = "instance-1",
                    FirstRunUtc = FormatUtc(first),
                    LastSeenUtc = FormatUtc(first)
                };
                WriteData(path, backup, data);
                // A copy is needed because the first WriteData uses File.Move, which leaves no
                // backup. The main file is then corrupted: reading it must fail and reading the
                // backup must recover the data.
                File.Copy(path, backup);
                File.WriteAllText(path, "broken");
                LicenseData recovered;
                if (TryReadData(path, out recovered) || !TryReadData(backup, out recovered)
                    || recovered.InstallId != "install-1" || recovered.InstanceId != "instance-1"
                    || !TryUnprotect(recovered.ProtectedLicenseKey, out clearKey) || clearKey != "test-key")
                {
                    throw new InvalidOperationException("License state self-check failed: backup recovery.");
                }
                string oversized = Path.Combine(root, "oversized.json");
                // 65537 bytes is one byte over MaxStateBytes, so TryReadData must reject the file
                // before deserializing it.
                File.WriteAllBytes(oversized, new byte[65537]);
                if (TryReadData(oversized, out recovered))
                    throw new InvalidOperationException("License state self-check failed: oversized state accepted.");
            }
            finally
            {
                try { Directory.Delete(root, true); } catch { }
            }

            // A unique subkey keeps the real timestamps under RegistryPath untouched; the subkey
            // is deleted afterward.
            string registryPath = "Software\\torviria\\License-self-check-" + Guid.NewGuid().ToString("N");
            try
            {
                if (!WriteRegistryTimes(registryPath, first, first.AddDays(1)))
                    throw new InvalidOperationException("License state self-check failed: registry persistence.");
            }
            finally
            {
                try { Registry.CurrentUser.DeleteSubKeyTree(registryPath, false); } catch { }
            }
        }

        /// <summary>
        /// Takes SyncRoot only for the assignment and raises Changed outside it. The result must
        /// not be null.
        /// </summary>
        private static LicenseOperationResult SetMessage(LicenseOperationResult result)
        {
            lock (SyncRoot) _message = result.Message;
            RaiseChanged();
            return result;
        }

        /// <summary>
        /// Callers must hold SyncRoot, and _data must be loaded. The expiry message fills _message
        /// only when it is empty, so a message already set, such as one from the service, is kept.
        /// </summary>
        private static void RefreshSnapshot(DateTime nowUtc)
        {
            DateTime lastValidatedUtc;
            TryParseUtc(_data.LastValidatedUtc, out lastValidatedUtc);
            var snapshot = EvaluateSnapshot(
                _status == LicenseStatus.StorageError,
                !string.IsNullOrWhiteSpace(_licenseKey),
                !string.IsNullOrWhiteSpace(_data.InstanceId),
                _firstRunUtc,
                _lastSeenUtc,
                nowUtc,
                lastValidatedUtc,
                _data.EntitlementInvalid);
            _status = snapshot.Status;
            _isAllowed = snapshot.IsAllowed;
            _isTrialActive = snapshot.IsTrialActive;
            _trialDaysRemaining = snapshot.TrialDaysRemaining;
            if (snapshot.Status == LicenseStatus.Expired && !string.IsNullOrWhiteSpace(_licenseKey) && string.IsNullOrWhiteSpace(_message))
                _message = _data.EntitlementInvalid
                    ? "This license is no longer valid. Refresh it or contact support."
                    : "Connect to the internet and refresh your license to continue.";
        }

        /// <summary>
        /// Has no side effects. Order of checks: a storage error first, then a license (key and
        /// instance together), then the trial. A license expires when it is flagged invalid, was
        /// never validated, or was last validated at least RequireAfter ago. For example, validated
        /// at F gives Licensed at F+29.9 and Expired at F+30. A key without an instance falls
        /// through to the trial.
        /// </summary>
        private static LicenseSnapshot EvaluateSnapshot(
            bool hasStorageError,
            bool hasLicenseKey,
            bool hasInstanceId,
            DateTime firstRunUtc,
            DateTime lastSeenUtc,
            DateTime nowUtc,
            DateTime lastValidatedUtc,
            bool entitlementInvalid)
        {
            if (hasStorageError)
                return new LicenseSnapshot(LicenseStatus.StorageError, false, false, 0);
            var trial = EvaluateTrial(firstRunUtc, lastSeenUtc, nowUtc);
            if (hasLicenseKey && hasInstanceId)
            {
                // Trial days are still reported for a license, but IsTrialActive stays false, so
                // ValidateForUpdateAsync takes the licensed path.
                bool expired = entitlementInvalid
                    || lastValidatedUtc == DateTime.MinValue
                    || nowUtc - lastValidatedUtc >= RequireAfter;
                return expired
                    ? new LicenseSnapshot(LicenseStatus.Expired, false, false, trial.DaysRemaining)
                    : new LicenseSnapshot(LicenseStatus.Licensed, true, false, trial.DaysRemaining);
            }
            return new LicenseSnapshot(
                trial.IsActive ? LicenseStatus.Trial : LicenseStatus.Expired,
                trial.IsActive,
                trial.IsActive,
                trial.DaysRemaining);
        }

        private static bool ShouldDenyActivation(bool isStarting, bool isAllowed)
        {
            return isStarting && !isAllowed;
        }

        /// <summary>
        /// Only an explicit success allows the local license data to be cleared; null or any other
        /// status keeps it.
        /// </summary>
        private static bool ShouldRetainLocalActivation(LicenseOperationResult result)
        {
            return result == null || !result.IsSuccess;
        }

        /// <summary>
        /// A record never validated is always due, even right after an attempt. Otherwise a refresh
        /// is due after RefreshAfter, with attempts limited to one per RefreshRetry.
        /// </summary>
        private static bool ShouldRefresh(DateTime lastValidatedUtc, DateTime lastAttemptUtc, DateTime nowUtc)
        {
            if (lastValidatedUtc == DateTime.MinValue)
                return true;
            return nowUtc - lastValidatedUtc >= RefreshAfter
                && (lastAttemptUtc == DateTime.MinValue || nowUtc - lastAttemptUtc >= RefreshRetry);
        }

        /// <summary>
        /// Counts from the last successful validation. For example, 19.99 days gives false and 20
        /// days gives true; a record never validated always warns.
        /// </summary>
        private static bool ShouldWarn(DateTime lastValidatedUtc, DateTime nowUtc)
        {
            return lastValidatedUtc == DateTime.MinValue || nowUtc - lastValidatedUtc >= WarnAfter;
        }

        private static LicensePlanKind ParsePlan(string value)
        {
            LicensePlanKind parsed;
            // Parsing ignores case; null, empty or unknown names fall back to Unknown.
            return Enum.TryParse(value, true, out parsed) ? parsed : LicensePlanKind.Unknown;
        }

        private static string PlanText(LicensePlanKind plan)
        {
            switch (plan)
            {
                case LicensePlanKind.Monthly: return "Monthly subscription";
                case LicensePlanKind.Yearly: return "Yearly subscription";
                case LicensePlanKind.Lifetime: return "Lifetime license";
                default: return "Licensed";
            }
        }

        /// <summary>
        /// Uses the later of now and last-seen, so moving the clock back gains no time. Days are
        /// rounded up, with at least 1 while any time remains. For example, 0.2 days left shows 1,
        /// and 11.5 days shows 12.
        /// </summary>
        private static TrialSnapshot EvaluateTrial(DateTime firstRunUtc, DateTime lastSeenUtc, DateTime nowUtc)
        {
            DateTime effectiveNow = nowUtc > lastSeenUtc ? nowUtc : lastSeenUtc;
            TimeSpan remaining = firstRunUtc + TrialLength - effectiveNow;
            if (remaining <= TimeSpan.Zero)
                return new TrialSnapshot(false, 0);
            return new TrialSnapshot(true, Math.Max(1, (int)Math.Ceiling(remaining.TotalDays)));
        }

        /// <summary>
        /// Tries the main file first, then the backup. If the backup is read, a damaged main file
        /// is renamed aside and the backup is copied back, ignoring a failed copy. This also
        /// happens when the main file is simply missing. If neither can be read, any file present
        /// is renamed to .corrupt-&lt;timestamp&gt; and null is returned with a warning.
        /// </summary>
        private static LicenseData LoadData(ref string warning)
        {
            string path = LicensePath;
            string backup = BackupPath;
            LicenseData data;
            if (TryReadData(path, out data))
                return data;
            if (TryReadData(backup, out data))
            {
                PreserveCorruptFile(path);
                try { File.Copy(backup, path, true); } catch { }
                warning = "The local license state was recovered from backup.";
                return data;
            }
            if (File.Exists(path) || File.Exists(backup))
            {
                PreserveCorruptFile(path);
                PreserveCorruptFile(backup);
                warning = "The local license state was damaged. Contact support if activation reaches its device limit.";
            }
            return null;
        }

        /// <summary>
        /// Callers must hold SyncRoot. The timestamp strings are refreshed from the in-memory
        /// values first. The registry is written only after the file write succeeds.
        /// </summary>
        private static bool TryPersistLocked()
        {
            _data.FirstRunUtc = FormatUtc(_firstRunUtc);
            _data.LastSeenUtc = FormatUtc(_lastSeenUtc);
            if (!TryWriteData(_data))
                return false;
            return WriteRegistryTimes(RegistryPath, _firstRunUtc, _lastSeenUtc);
        }

        private static bool TryWriteCandidateLocked(LicenseData candidate)
        {
            // Writes in the reverse order: registry first, then the candidate file. The candidate
            // keeps the timestamp strings copied from _data when it was cloned.
            return WriteRegistryTimes(RegistryPath, _firstRunUtc, _lastSeenUtc) && TryWriteData(candidate);
        }

        private static bool TryWriteData(LicenseData data)
        {
            // Only these four exception types become false; any other exception propagates to the
            // caller.
            try
            {
                WriteData(LicensePath, BackupPath, data);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SerializationException || ex is CryptographicException)
            {
                DebugLog.WriteException("License state save failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Serializes to a uniquely named temporary file and flushes it to disk. File.Replace then
        /// swaps it in and moves the previous file to backupPath. When no file exists yet,
        /// File.Move is used and no backup is made. The temporary file is removed if serialization
        /// or the swap fails.
        /// </summary>
        private static void WriteData(string path, string backupPath, LicenseData data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(LicenseData));
                using (var output = File.Create(temporary))
                {
                    serializer.WriteObject(output, data);
                    output.Flush(true);
                }
                if (File.Exists(path))
                    File.Replace(temporary, path, backupPath);
                else
                    File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }

        /// <summary>
        /// Rejects files over MaxStateBytes before deserializing. Only schema 1 or the current
        /// schema is accepted; anything else counts as unreadable and sends LoadData to the backup.
        /// A missing file returns false without logging.
        /// </summary>
        private static bool TryReadData(string path, out LicenseData data)
        {
            data = null;
            if (!File.Exists(path)) return false;
            try
            {
                if (new FileInfo(path).Length > MaxStateBytes)
                    return false;
                var serializer = new DataContractJsonSerializer(typeof(LicenseData));
                using (var input = File.OpenRead(path))
                    data = serializer.ReadObject(input) as LicenseData;
                return data != null && (data.SchemaVersion == 1 || data.SchemaVersion == SchemaVersionCurrent);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SerializationException)
            {
                DebugLog.WriteException("License state read failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Decodes base64, then unprotects with the same entropy and CurrentUser scope. A value
        /// protected by another user, or malformed base64, returns false, and so does a
        /// whitespace-only key.
        /// </summary>
        private static bool TryUnprotect(string protectedValue, out string clearValue)
        {
            clearValue = null;
            try
            {
                byte[] clear = ProtectedData.Unprotect(
                    Convert.FromBase64String(protectedValue),
                    ProtectionEntropy,
                    DataProtectionScope.CurrentUser);
                clearValue = Encoding.UTF8.GetString(clear);
                return !string.IsNullOrWhiteSpace(clearValue);
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Both times stay MinValue when the key is missing, a value is absent or unparseable, or
        /// access is denied. The last case is logged.
        /// </summary>
        private static void ReadRegistryTimes(out DateTime firstRunUtc, out DateTime lastSeenUtc)
        {
            firstRunUtc = DateTime.MinValue;
            lastSeenUtc = DateTime.MinValue;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath, false))
                {
                    if (key == null) return;
                    TryParseUtc(key.GetValue(FirstRunValueName) as string, out firstRunUtc);
                    TryParseUtc(key.GetValue(LastSeenValueName) as string, out lastSeenUtc);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException)
            {
                DebugLog.WriteException("License registry read failed", ex);
            }
        }

        /// <summary>
        /// CreateSubKey opens or creates the key. Both values are written as round-trip UTC
        /// strings, in the same format as the file.
        /// </summary>
        private static bool WriteRegistryTimes(string registryPath, DateTime firstRunUtc, DateTime lastSeenUtc)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(registryPath))
                {
                    if (key == null) return false;
                    key.SetValue(FirstRunValueName, FormatUtc(firstRunUtc), RegistryValueKind.String);
                    key.SetValue(LastSeenValueName, FormatUtc(lastSeenUtc), RegistryValueKind.String);
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
            {
                DebugLog.WriteException("License registry write failed", ex);
                return false;
            }
        }

        /// <summary>
        /// MinValue counts as missing. For example, MinValue and day D give D, two MinValues give
        /// the fallback, and two real values give the earlier one.
        /// </summary>
        private static DateTime Earliest(DateTime first, DateTime second, DateTime fallback)
        {
            if (first == DateTime.MinValue) return second == DateTime.MinValue ? fallback : second;
            if (second == DateTime.MinValue) return first;
            return first < second ? first : second;
        }

        /// <summary>
        /// MinValue loses every comparison, and the result is never earlier than the fallback,
        /// which Initialize passes as now.
        /// </summary>
        private static DateTime Latest(DateTime first, DateTime second, DateTime fallback)
        {
            DateTime value = first > second ? first : second;
            return value > fallback ? value : fallback;
        }

        private static bool TryParseUtc(string value, out DateTime result)
        {
            // RoundtripKind keeps the kind implied by a "Z" or an offset; ToUniversalTime then
            // converts local times to UTC. Null or unparseable text returns false with MinValue.
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result))
                return false;
            result = result.ToUniversalTime();
            return true;
        }

        private static string FormatUtc(DateTime value)
        {
            // The "O" format keeps full precision and the UTC marker, so TryParseUtc restores the
            // exact value, as the self-check confirms.
            return value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        }

        private static void PreserveCorruptFile(string path)
        {
            if (!File.Exists(path)) return;
            try
            {
                // The name includes a UTC timestamp to the second. Any failure, such as a name
                // already taken within the same second, is ignored.
                File.Move(path, path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
            }
            catch { }
        }

        private static void EnsureInitialized()
        {
            if (!_initialized) throw new InvalidOperationException("License state is not initialized.");
        }

        private static void RaiseChanged()
        {
            // The delegate is copied first so that a handler removed between the check and the
            // call cannot cause a null call.
            var changed = Changed;
            if (changed != null) changed(null, EventArgs.Empty);
        }

        private static string LicensePath { get { return Path.Combine(AppPaths.LocalRoot(), "license.json"); } }
        private static string BackupPath { get { return LicensePath + ".bak"; } }

        /// <summary>
        /// Schema 1 records are still read and upgraded to 2 in Initialize. The length limits are
        /// checked in Initialize before and after decryption.
        /// </summary>
        private const int SchemaVersionCurrent = 2;
        private const int MaxStateBytes = 65536;
        private const int MaxProtectedKeyLength = 4096;
        private const int MaxLicenseKeyLength = 256;
        private const int MaxInstanceIdLength = 256;
        private const string RegistryPath = "Software\\torviria\\License";
        private const string FirstRunValueName = "FirstRunUtc";
        private const string LastSeenValueName = "LastSeenUtc";

        /// <summary>
        /// A trial lasts 14 days. A refresh is due after 10 days, offline warnings start at 20, and
        /// a license expires 30 days after its last successful validation. Retries are limited to
        /// one per day, and the clock is saved hourly.
        /// </summary>
        private static readonly TimeSpan TrialLength = TimeSpan.FromDays(14);
        private static readonly TimeSpan RefreshAfter = TimeSpan.FromDays(10);
        private static readonly TimeSpan WarnAfter = TimeSpan.FromDays(20);
        private static readonly TimeSpan RequireAfter = TimeSpan.FromDays(30);
        private static readonly TimeSpan RefreshRetry = TimeSpan.FromDays(1);
        private static readonly TimeSpan PersistInterval = TimeSpan.FromHours(1);
        /// <summary>
        /// The same bytes are used to protect and unprotect the key; changing them would make
        /// stored keys unreadable and put the state in StorageError.
        /// </summary>
        private static readonly byte[] ProtectionEntropy = Encoding.UTF8.GetBytes("torviria-license-v1");
        /// <summary>
        /// SyncRoot guards every static field for short synchronous sections. OperationLock gives
        /// async mutual exclusion across the network awaits.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static readonly SemaphoreSlim OperationLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// _data is the in-memory copy of the saved record. It is mutated in place by ObserveClock
        /// and refresh, and replaced whole by activation and deactivation.
        /// </summary>
        private static LicenseData _data;
        /// <summary>
        /// The decrypted key lives only in memory; the file stores it DPAPI-protected.
        /// </summary>
        private static string _licenseKey;
        /// <summary>
        /// These two times are the authoritative clock values and are copied into _data before each
        /// save.
        /// </summary>
        private static DateTime _firstRunUtc;
        private static DateTime _lastSeenUtc;
        private static DateTime _lastPersistedUtc;
        /// <summary>
        /// Cached by RefreshSnapshot and read by the public getters.
        /// </summary>
        private static LicenseStatus _status;
        private static bool _isAllowed;
        private static bool _isTrialActive;
        private static int _trialDaysRemaining;
        private static bool _initialized;
        private static string _message = string.Empty;

        /// <summary>
        /// Immutable result of EvaluateTrial.
        /// </summary>
        private sealed class TrialSnapshot
        {
            public TrialSnapshot(bool isActive, int daysRemaining)
            {
                IsActive = isActive;
                DaysRemaining = daysRemaining;
            }

            public bool IsActive { get; private set; }
            public int DaysRemaining { get; private set; }
        }

        /// <summary>
        /// Immutable result of EvaluateSnapshot, copied field by field into the cached state.
        /// </summary>
        private sealed class LicenseSnapshot
        {
            public LicenseSnapshot(LicenseStatus status, bool isAllowed, bool isTrialActive, int trialDaysRemaining)
            {
                Status = status;
                IsAllowed = isAllowed;
                IsTrialActive = isTrialActive;
                TrialDaysRemaining = trialDaysRemaining;
            }

            public LicenseStatus Status { get; private set; }
            public bool IsAllowed { get; private set; }
            public bool IsTrialActive { get; private set; }
            public int TrialDaysRemaining { get; private set; }
        }

        /// <summary>
        /// The JSON names are fixed by the DataMember names, so renaming a property does not change
        /// the file. "licenseKey" holds the protected base64 value, not the clear key.
        /// EmitDefaultValue = false drops null, zero and false values, so cleared license fields
        /// are omitted from the file.
        /// </summary>
        [DataContract]
        private sealed class LicenseData
        {
            [DataMember(Name = "schemaVersion")]
            public int SchemaVersion { get; set; }

            [DataMember(Name = "licenseKey", EmitDefaultValue = false)]
            public string ProtectedLicenseKey { get; set; }

            [DataMember(Name = "instanceId", EmitDefaultValue = false)]
            public string InstanceId { get; set; }

            [DataMember(Name = "installId")]
            public string InstallId { get; set; }

            [DataMember(Name = "firstRunUtc")]
            public string FirstRunUtc { get; set; }

            [DataMember(Name = "lastSeenUtc")]
            public string LastSeenUtc { get; set; }

            [DataMember(Name = "trialExpiryNotified")]
            public bool TrialExpiryNotified { get; set; }

            [DataMember(Name = "planKind", EmitDefaultValue = false)]
            public string PlanKind { get; set; }

            [DataMember(Name = "variantId", EmitDefaultValue = false)]
            public long VariantId { get; set; }

            [DataMember(Name = "lastValidatedUtc", EmitDefaultValue = false)]
            public string LastValidatedUtc { get; set; }

            [DataMember(Name = "lastValidationAttemptUtc", EmitDefaultValue = false)]
            public string LastValidationAttemptUtc { get; set; }

            [DataMember(Name = "entitlementInvalid", EmitDefaultValue = false)]
            public bool EntitlementInvalid { get; set; }

            [DataMember(Name = "validationWarningNotified", EmitDefaultValue = false)]
            public bool ValidationWarningNotified { get; set; }

            /// <summary>
            /// Every member is a string or a value type, so this member-by-member copy is
            /// independent of the original.
            /// </summary>
            public LicenseData Clone()
            {
                return new LicenseData
                {
                    SchemaVersion = SchemaVersion,
                    ProtectedLicenseKey = ProtectedLicenseKey,
                    InstanceId = InstanceId,
                    InstallId = InstallId,
                    FirstRunUtc = FirstRunUtc,
                    LastSeenUtc = LastSeenUtc,
                    TrialExpiryNotified = TrialExpiryNotified,
                    PlanKind = PlanKind,
                    VariantId = VariantId,
                    LastValidatedUtc = LastValidatedUtc,
                    LastValidationAttemptUtc = LastValidationAttemptUtc,
                    EntitlementInvalid = EntitlementInvalid,
                    ValidationWarningNotified = ValidationWarningNotified
                };
            }
        }
    }
}
