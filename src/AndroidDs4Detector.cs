/*
 * Works out which Unity joystick slots on Android belong to DualShock 4 controllers by pairing the
 * names Unity reports with the devices listed by Android's InputDevice API. The constructor fills
 * a pool and runs a first scan that lets exceptions escape; RefreshDevices later marks stale
 * entries disconnected and rescans without throwing. Each scan copies qualifying Android devices
 * into pooled DeviceEntry objects. It then updates existing entries that match on device id, then
 * any that match on identity alone, and finally gives the remaining devices the lowest free
 * DS4-named Unity indices. Scratch lists are reused across calls, and leftover scanned entries go
 * back to the pool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

internal class AndroidDs4Detector : Rewired.Interfaces.IAndroidFallbackDS4Helper {
    private const int SonyVendorId = 1356;
    private const int PoolSize = 10;
    /// <summary>
    /// Key codes passed to InputDevice.hasKeys; the per-code answers decide DeviceEntry.HasKeys.
    /// </summary>
    private static readonly int[] KeyCodesToProbe = new int[]{98, 101};
    private AndroidJavaClass inputDeviceClass;
    /// <summary>
    /// Known devices, each bound to a Unity joystick index; lookups return the first connected
    /// entry with that index.
    /// </summary>
    private List<DeviceEntry> entries;
    /// <summary>
    /// Scratch list of Unity indices whose joystick name is a DS4 product name, in ascending order;
    /// matching consumes indices from it.
    /// </summary>
    private List<int> ds4JoystickIndices;
    /// <summary>
    /// Scratch list of existing entries already claimed during the current rebuild, so that no
    /// entry is matched twice.
    /// </summary>
    private List<DeviceEntry> matchedEntries;
    /// <summary>
    /// Scratch list holding this scan's Android devices until they are matched, assigned or
    /// returned to the pool.
    /// </summary>
    private List<DeviceEntry> scannedEntries;
    /// <summary>
    /// Recycled DeviceEntry objects; when the pool is empty, a fresh one is allocated, so the pool
    /// can grow beyond PoolSize.
    /// </summary>
    private Queue<DeviceEntry> entryPool;

    public AndroidDs4Detector() {
        entries = new List<DeviceEntry>();
        ds4JoystickIndices = new List<int>();
        matchedEntries = new List<DeviceEntry>();
        scannedEntries = new List<DeviceEntry>();
        entryPool = new Queue<DeviceEntry>(PoolSize);
        for (int i = 0; i < PoolSize; i++) {
            entryPool.Enqueue(new DeviceEntry());
        }
        // Java class handle used for the static getDeviceIds and getDevice calls; scanning needs
        // it until ReleaseDeviceClass disposes it.
        inputDeviceClass = new AndroidJavaClass("android.view.InputDevice");
        // First scan passes throwOnError true, so an Android call failure here escapes the
        // constructor.
        InitializeDevices();
    }

    /// <summary>
    /// Rescans using Unity's current joystick names, swallowing Android call failures.
    /// </summary>
    public void RefreshDevices() {
        UpdateDevices(Input.GetJoystickNames());
    }

    [Rewired.CustomObfuscation(rename = false)]
    bool Rewired.Interfaces.IAndroidFallbackDS4Helper.IsDS4(string name) {
        return IsDs4ProductName(name);
    }

    [Rewired.CustomObfuscation(rename = false)]
    bool Rewired.Interfaces.IAndroidFallbackDS4Helper.IsDS4KeyMapped(int unityJoystickArrayIndex) {
        return IsMappedToDs4(unityJoystickArrayIndex);
    }

    /// <summary>
    /// Returns HasKeys of the first connected entry with this Unity index, or false when none
    /// exists.
    /// </summary>
    public bool IsMappedToDs4(int unityJoystickIndex) {
        for (int i = 0; i < entries.Count; i++) {
            if (entries[i].IsConnected && entries[i].UnityIndex == unityJoystickIndex) {
                return entries[i].HasKeys;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first entry with this Unity index, skipping disconnected ones unless
    /// includeDisconnected is set; null if none.
    /// </summary>
    public DeviceEntry FindEntry(int unityJoystickIndex, bool includeDisconnected) {
        for (int i = 0; i < entries.Count; i++) {
            if (!includeDisconnected && !entries[i].IsConnected) {
                continue;
            }
            if (entries[i].UnityIndex == unityJoystickIndex) {
                return entries[i];
            }
        }
        return null;
    }

    public void ReleaseDeviceClass() {
        if (inputDeviceClass != null) {
            inputDeviceClass.Dispose();
            inputDeviceClass = null;
        }
    }

    private void InitializeDevices() {
        RebuildEntries(Input.GetJoystickNames(), true);
    }

    /// <summary>
    /// An entry is marked disconnected when its Unity index is now past the end of the name array
    /// or its slot no longer carries a DS4 name. It stays in the list, so matching can still reuse
    /// it.
    /// </summary>
    private void UpdateDevices(string[] joystickNames) {
        int count = entries.Count;
        for (int i = 0; i < count; i++) {
            DeviceEntry entry = entries[i];
            if (!entry.IsConnected) {
                continue;
            }
            if (joystickNames.Length <= entry.UnityIndex || !IsDs4ProductName(joystickNames[entry.UnityIndex])) {
                entry.IsConnected = false;
            }
        }
        RebuildEntries(joystickNames, false);
    }

    /// <summary>
    /// Matching runs only while every previous step succeeds: a failed scan, or running out of DS4
    /// indices in either matching pass, skips the later steps.
    /// </summary>
    private void RebuildEntries(string[] joystickNames, bool throwOnError) {
        matchedEntries.Clear();
        ds4JoystickIndices.Clear();
        for (int i = 0; i < joystickNames.Length; i++) {
            if (IsDs4ProductName(joystickNames[i])) {
                ds4JoystickIndices.Add(i);
            }
        }
        // First pass accepts only same-device-id matches, second pass any identity match, then
        // leftovers get new indices. For example, with DS4 names at indices 0 and 2, one known
        // device reconnecting under its old id, and one new device, the first keeps its index and
        // the new one takes the other index.
        if (ScanAndroidDevices(scannedEntries, throwOnError)
            && MatchScannedEntries(true, entries, scannedEntries, ds4JoystickIndices, matchedEntries, entryPool)
            && MatchScannedEntries(false, entries, scannedEntries, ds4JoystickIndices, matchedEntries, entryPool)) {
            AssignNewEntries(entries, scannedEntries, ds4JoystickIndices, entryPool);
        }
        // Whatever is still in the scanned list was neither matched nor assigned, so it is reset
        // and recycled.
        for (int i = 0; i < scannedEntries.Count; i++) {
            scannedEntries[i].Reset();
            entryPool.Enqueue(scannedEntries[i]);
        }
        scannedEntries.Clear();
    }

    /// <summary>
    /// Fills results with Sony-vendor devices whose vendor/product pair or name is a known DS4 one;
    /// returns false if any Android call threw and throwOnError is false.
    /// </summary>
    private bool ScanAndroidDevices(List<DeviceEntry> results, bool throwOnError) {
        results.Clear();
        bool failed = false;
        try {
            int[] deviceIds = null;
            using (AndroidJavaObject idArray = inputDeviceClass.CallStatic<AndroidJavaObject>("getDeviceIds")) {
                if (idArray != null) {
                    deviceIds = AndroidJNIHelper.ConvertFromJNIArray<int[]>(idArray.GetRawObject());
                }
            }
            if (deviceIds != null) {
                for (int i = 0; i < deviceIds.Length; i++) {
                    int deviceId = deviceIds[i];
                    try {
                        using (AndroidJavaObject device = inputDeviceClass.CallStatic<AndroidJavaObject>("getDevice", deviceId)) {
                            if (device == null) {
                                continue;
                            }
                            int vendorId = device.Call<int>("getVendorId");
                            if (vendorId != SonyVendorId) {
                                continue;
                            }
                            int productId = device.Call<int>("getProductId");
                            string name = device.Call<string>("getName");
                            // A device qualifies by either its vendor/product pair or its name.
                            if (!IsDs4VendorProduct((ushort)vendorId, (ushort)productId) && !IsDs4ProductName(name)) {
                                continue;
                            }
                            string descriptor = device.Call<string>("getDescriptor");
                            bool[] keyResults = device.Call<bool[]>("hasKeys", new object[] { KeyCodesToProbe });
                            // HasKeys ends true only when hasKeys reports none of the probed codes
                            // present; an empty result also leaves it true.
                            bool hasKeys = true;
                            for (int k = 0; k < keyResults.Length; k++) {
                                if (keyResults[k]) {
                                    hasKeys = false;
                                    break;
                                }
                            }
                            DeviceEntry entry = entryPool.Count > 0 ? entryPool.Dequeue() : new DeviceEntry();
                            entry.DeviceId = deviceId;
                            entry.VendorId = vendorId;
                            entry.ProductId = productId;
                            entry.Name = name;
                            entry.Descriptor = descriptor;
                            entry.HasKeys = hasKeys;
                            entry.IsConnected = true;
                            results.Add(entry);
                        }
                    } catch (Exception) {
                        // A failure on one device either rethrows or is recorded, and the loop
                        // moves on to the next id.
                        if (throwOnError) {
                            throw;
                        }
                        failed = true;
                    }
                }
            }
        } catch (Exception) {
            if (throwOnError) {
                throw;
            }
            failed = true;
        }
        return !failed;
    }

    /// <summary>
    /// Walks backward so that RemoveAt does not shift entries that are still to be visited.
    /// </summary>
    private static void RemoveEntriesWithUnityIndex(int unityIndex, List<DeviceEntry> entries, Queue<DeviceEntry> pool) {
        for (int i = entries.Count - 1; i >= 0; i--) {
            DeviceEntry entry = entries[i];
            if (entry.UnityIndex == unityIndex) {
                entries.RemoveAt(i);
                entry.Reset();
                pool.Enqueue(entry);
            }
        }
    }

    /// <summary>
    /// For each scanned device, finds an existing entry with the same vendor, product, name and
    /// descriptor. A match whose Unity index is no longer DS4-named is evicted and the search
    /// continues; otherwise the existing entry takes the scanned data and claims its index. Returns
    /// false once no DS4 indices remain.
    /// </summary>
    private static bool MatchScannedEntries(bool requireSameDeviceId, List<DeviceEntry> entries, List<DeviceEntry> scanned, List<int> ds4Indices, List<DeviceEntry> matched, Queue<DeviceEntry> pool) {
        for (int j = 0; j < scanned.Count; j++) {
            if (ds4Indices.Count == 0) {
                return false;
            }
            DeviceEntry scannedEntry = scanned[j];
            for (int m = 0; m < entries.Count; m++) {
                bool sameDeviceId;
                int matchIndex;
                // The search starts at m, so candidates before the current position are not
                // reconsidered after an eviction.
                if (!FindBestMatch(entries, matched, scannedEntry, true, m, out sameDeviceId, out matchIndex)) {
                    continue;
                }
                if (requireSameDeviceId && !sameDeviceId) {
                    continue;
                }
                DeviceEntry existing = entries[matchIndex];
                int indexPosition = ds4Indices.IndexOf(existing.UnityIndex);
                // Unity no longer shows a DS4 at this entry's index, so it is dropped and m is
                // stepped back to match the shifted list.
                if (indexPosition < 0) {
                    entries.RemoveAt(matchIndex);
                    m--;
                    existing.Reset();
                    pool.Enqueue(existing);
                    continue;
                }
                ds4Indices.RemoveAt(indexPosition);
                scannedEntry.UnityIndex = existing.UnityIndex;
                matched.Add(existing);
                // The scanned copy now carries the existing Unity index, so CopyFrom keeps the
                // slot while refreshing the device id, HasKeys and connected state.
                existing.CopyFrom(scannedEntry);
                scanned.RemoveAt(j);
                j--;
                scannedEntry.Reset();
                pool.Enqueue(scannedEntry);
                break;
            }
        }
        return true;
    }

    /// <summary>
    /// Each leftover scanned device takes the lowest remaining DS4 index, evicts any entry already
    /// holding it, and moves into the entries list, so it is not recycled. Returns false when
    /// indices run out.
    /// </summary>
    private static bool AssignNewEntries(List<DeviceEntry> entries, List<DeviceEntry> scanned, List<int> ds4Indices, Queue<DeviceEntry> pool) {
        for (int i = 0; i < scanned.Count; i++) {
            if (ds4Indices.Count == 0) {
                return false;
            }
            DeviceEntry entry = scanned[i];
            entry.UnityIndex = ds4Indices[0];
            ds4Indices.RemoveAt(0);
            RemoveEntriesWithUnityIndex(entry.UnityIndex, entries, pool);
            entries.Add(entry);
            scanned.RemoveAt(i);
            i--;
        }
        return true;
    }

    /// <summary>
    /// Scores each unclaimed candidate that has identical identity fields: 2 as a base, plus 4 for
    /// the same device id, plus 1 when its connected state equals connectedState. A same id but
    /// disconnected candidate scores 6 and beats a connected one with a different id, which scores
    /// 3.
    /// </summary>
    private static bool FindBestMatch(List<DeviceEntry> entries, List<DeviceEntry> matched, DeviceEntry target, bool connectedState, int startIndex, out bool sameDeviceId, out int index) {
        int bestScore = 0;
        int bestIndex = -1;
        for (int m = startIndex; m < entries.Count; m++) {
            DeviceEntry candidate = entries[m];
            if (matched.Contains(candidate)
                || candidate.VendorId != target.VendorId
                || candidate.ProductId != target.ProductId
                || !string.Equals(candidate.Name, target.Name, StringComparison.Ordinal)
                || !string.Equals(candidate.Descriptor, target.Descriptor, StringComparison.Ordinal)) {
                continue;
            }
            int score = 2;
            if (candidate.DeviceId == target.DeviceId) {
                score |= 4;
            }
            if (connectedState == candidate.IsConnected) {
                score |= 1;
            }
            // Strictly greater, so on a tie the earliest candidate wins.
            if (score > bestScore) {
                bestScore = score;
                bestIndex = m;
            }
        }
        if (bestIndex < 0) {
            sameDeviceId = false;
            index = -1;
            return false;
        }
        sameDeviceId = (bestScore & 4) != 0;
        index = bestIndex;
        return true;
    }

    private static bool IsDs4VendorProduct(ushort vendorId, ushort productId) {
        for (int i = 0; i < ((ICollection<Rewired.PidVid>)Rewired.Consts.pidVids_sony_dualShock4).Count; i++) {
            if (vendorId == Rewired.Consts.pidVids_sony_dualShock4[i].vendorId && productId == Rewired.Consts.pidVids_sony_dualShock4[i].productId) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive comparison against the known DS4 product names; null never equals a listed
    /// name.
    /// </summary>
    public static bool IsDs4ProductName(string name) {
        for (int i = 0; i < ((ICollection<string>)Rewired.Consts.productNames_sony_dualShock4).Count; i++) {
            if (string.Equals(name, Rewired.Consts.productNames_sony_dualShock4[i], StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }
        return false;
    }

    public class DeviceEntry {
        public int DeviceId;
        public string Descriptor;
        public string Name;
        public int VendorId;
        public int ProductId;
        public bool HasKeys;
        /// <summary>
        /// Position in Unity's joystick name array, or -1 after Reset.
        /// </summary>
        public int UnityIndex;
        public bool IsConnected;

        public DeviceEntry() {
            Reset();
        }

        /// <summary>
        /// Copies every field, including UnityIndex and IsConnected.
        /// </summary>
        public void CopyFrom(DeviceEntry other) {
            DeviceId = other.DeviceId;
            VendorId = other.VendorId;
            ProductId = other.ProductId;
            Name = other.Name;
            Descriptor = other.Descriptor;
            HasKeys = other.HasKeys;
            UnityIndex = other.UnityIndex;
            IsConnected = other.IsConnected;
        }

        /// <summary>
        /// Sets ids and UnityIndex to -1, strings to null and flags to false before the entry is
        /// reused from the pool.
        /// </summary>
        public void Reset() {
            DeviceId = -1;
            VendorId = -1;
            ProductId = -1;
            Name = null;
            Descriptor = null;
            HasKeys = false;
            UnityIndex = -1;
            IsConnected = false;
        }
    }
}
