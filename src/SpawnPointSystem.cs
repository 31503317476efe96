/*
 * Keeps one saved spawn spot per level, keyed by the level barcode, in a tab-separated text file,
 * and moves the player there. Initialize loads the file once, then Update runs every frame: it
 * spots level changes, new rigs and dead-to-alive transitions, and calls ScheduleTeleport for
 * each, which starts a delayed, retrying TeleportRoutine. Every half second Update also writes the
 * saved spot into the rig's checkpoint fields. The menu actions (set, teleport, clear, info) all
 * resolve the level through CurrentBarcode and the entry through Find, and any change is written
 * back at once by Save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BoneLib;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using LabFusion.Scene;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace SpawnPointMod
{
    /// <summary>
    /// One saved spot: the level barcode, a world position, and a facing stored as quaternion
    /// components with rw as the scalar part.
    /// </summary>
    [Serializable]
    public class SpawnPointEntry
    {
        public string barcode;
        public float x, y, z;
        public float rx, ry, rz, rw;
    }

    /// <summary>
    /// Holds every saved spot in memory; Find, SaveAt and ClearSpawn keep at most one entry per
    /// barcode.
    /// </summary>
    [Serializable]
    public class SpawnPointFile
    {
        public List<SpawnPointEntry> points = new List<SpawnPointEntry>();
    }

    public static class SpawnPointManager
    {
        /// <summary>
        /// The file is one line per level: the barcode followed by seven tab-separated floats (x,
        /// y, z, rx, ry, rz, rw).
        /// </summary>
        private static readonly string _path = Path.Combine(MelonEnvironment.UserDataDirectory, "SydaTorMenu", "spawnpoints.json");
        private static SpawnPointFile _file = new SpawnPointFile();

        private static bool _initialized;
        /// <summary>
        /// Real time of the last automatic teleport that was started, used by ScheduleTeleport to
        /// ignore triggers less than a second apart.
        /// </summary>
        private static float _lastScheduledTeleport;
        private static string _lastBarcode;
        private static RigManager _lastRig;

        private static Player_Health _health;
        /// <summary>
        /// Starts true so that a freshly found health component that is already alive is not taken
        /// for a respawn.
        /// </summary>
        private static bool _wasAlive = true;
        private static float _nextHealthLookup;
        private static float _nextCheckpointSync;
        /// <summary>
        /// Only gates ScheduleTeleport; manual teleport and the checkpoint sync still work when
        /// this is false.
        /// </summary>
        private static bool _autoTeleport = true;

        public static void Initialize()
        {
            // Guards against a second call reloading the file and re-running the assembly scan.
            if (_initialized) return;
            _initialized = true;

            Load();
            // Seeds the level tracker so the first Update does not treat the starting level as a
            // level change.
            _lastBarcode = CurrentBarcode;

            _autoTeleport = !IsMainModLoaded();
            if (!_autoTeleport)
                MelonLogger.Warning("SydaTor Spawn: main SydaTor menu detected, auto-teleport disabled");
        }

        private static bool IsMainModLoaded()
        {
            // Scans the assemblies already loaded into the domain for either of two names; an
            // assembly loaded after Initialize runs is not seen.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string n = asm.GetName().Name;
                if (n == "SydaTorMenu" || n == "Pavelmenu")
                    return true;
            }
            return false;
        }

        public static void Update()
        {
            string barcode = CurrentBarcode;
            // Checked before the rig test so a level change is recorded even while no rig exists;
            // the scheduled teleport retries until the rig appears.
            if (barcode != _lastBarcode)
            {
                _lastBarcode = barcode;
                _health = null;
                _wasAlive = true;
                ScheduleTeleport();
            }

            // Without a rig, clearing _lastRig makes the next rig that appears count as new and
            // schedule a teleport.
            if (Player.RigManager == null)
            {
                _health = null;
                _lastRig = null;
                return;
            }

            if (Player.RigManager != _lastRig)
            {
                _lastRig = Player.RigManager;
                _health = null;
                _wasAlive = true;
                ScheduleTeleport();
            }

            // The health component is looked up at most once per real-time second while missing,
            // first anywhere under the rig, then under the physics rig.
            if (_health == null && Time.unscaledTime >= _nextHealthLookup)
            {
                _nextHealthLookup = Time.unscaledTime + 1f;
                _health = Player.RigManager.GetComponentInChildren<Player_Health>(true);
                if (_health == null && Player.RigManager.physicsRig != null)
                    _health = Player.RigManager.physicsRig.GetComponentInChildren<Player_Health>(true);
            }

            if (_health == null) return;

            bool alive = _health.alive;
            // Only a dead-to-alive change schedules a teleport, so staying alive or staying dead
            // triggers nothing.
            if (alive && !_wasAlive)
                ScheduleTeleport();
            _wasAlive = alive;

            // Every 0.5 s the saved spot is copied into the rig's checkpoint fields.
            if (Time.unscaledTime >= _nextCheckpointSync)
            {
                _nextCheckpointSync = Time.unscaledTime + 0.5f;
                SyncCheckpoint();
            }
        }

        private static void SyncCheckpoint()
        {
            if (Player.RigManager == null) return;

            string barcode = CurrentBarcode;
            if (string.IsNullOrEmpty(barcode)) return;

            SpawnPointEntry e = Find(barcode);
            if (e == null) return;

            Vector3 pos = new Vector3(e.x, e.y, e.z);
            // Turning the stored rotation onto Vector3.forward gives the facing direction the
            // checkpoint fields take.
            Vector3 fwd = new Quaternion(e.rx, e.ry, e.rz, e.rw) * Vector3.forward;

            Player.RigManager.checkpointPosition = pos;
            Player.RigManager.checkpointFwd = fwd;
        }

        private static string CurrentBarcode
        {
            get
            {
                // Any exception or null becomes an empty string, which every caller treats as no
                // level available.
                try { return FusionSceneManager.Barcode ?? ""; }
                catch { return ""; }
            }
        }

        private static void Load()
        {
            try
            {
                if (!File.Exists(_path)) return;

                // The in-memory list is replaced only when the file exists; without one the empty
                // list from the field initializer stays.
                _file = new SpawnPointFile();
                string[] lines = File.ReadAllLines(_path);
                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string[] p = line.Split('\t');
                    // Lines with fewer than eight fields, or with any field that does not parse as
                    // an invariant-culture float, are skipped; fields past the eighth are ignored.
                    if (p.Length < 8) continue;

                    float x, y, z, rx, ry, rz, rw;
                    if (!float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) continue;
                    if (!float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) continue;
                    if (!float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) continue;
                    if (!float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out rx)) continue;
                    if (!float.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out ry)) continue;
                    if (!float.TryParse(p[6], NumberStyles.Float, CultureInfo.InvariantCulture, out rz)) continue;
                    if (!float.TryParse(p[7], NumberStyles.Float, CultureInfo.InvariantCulture, out rw)) continue;

                    _file.points.Add(new SpawnPointEntry
                    {
                        barcode = p[0],
                        x = x, y = y, z = z,
                        rx = rx, ry = ry, rz = rz, rw = rw
                    });
                }
            }
            catch (Exception ex)
            {
                // An I/O failure is only logged, leaving whatever entries were read before it.
                MelonLogger.Error("[SydaTor] SpawnPoint load failed: " + ex);
            }
        }

        private static void Save()
        {
            try
            {
                // Creates the folder on first save, since Load may have found no file.
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                List<string> lines = new List<string>();
                foreach (SpawnPointEntry e in _file.points)
                {
                    // The round-trip "R" format with invariant culture lets Load read back the
                    // exact same float whatever the system locale.
                    lines.Add(string.Join("\t", new string[] {
                        e.barcode,
                        e.x.ToString("R", CultureInfo.InvariantCulture),
                        e.y.ToString("R", CultureInfo.InvariantCulture),
                        e.z.ToString("R", CultureInfo.InvariantCulture),
                        e.rx.ToString("R", CultureInfo.InvariantCulture),
                        e.ry.ToString("R", CultureInfo.InvariantCulture),
                        e.rz.ToString("R", CultureInfo.InvariantCulture),
                        e.rw.ToString("R", CultureInfo.InvariantCulture)
                    }));
                }
                // The whole file is rewritten from the list on every change.
                File.WriteAllLines(_path, lines);
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[SydaTor] SpawnPoint save failed: " + ex);
            }
        }

        /// <summary>
        /// Linear search returning the first entry whose barcode matches exactly, or null.
        /// </summary>
        private static SpawnPointEntry Find(string barcode)
        {
            foreach (SpawnPointEntry e in _file.points)
                if (e.barcode == barcode)
                    return e;
            return null;
        }

        public static bool HasSpawnForCurrentLevel()
        {
            string barcode = CurrentBarcode;
            return !string.IsNullOrEmpty(barcode) && Find(barcode) != null;
        }

        public static void SetSpawnHere()
        {
            if (Player.RigManager == null || Player.Head == null)
            {
                Notify("Spawn Point", "Player is not ready");
                return;
            }

            string barcode = CurrentBarcode;
            if (string.IsNullOrEmpty(barcode))
            {
                Notify("Spawn Point", "Level barcode is not available");
                return;
            }

            RaycastHit hit;
            // The ray starts 0.1 above the head and points straight down, so ground directly under
            // the player is found within the 50 m range of FindSurface.
            if (!FindSurface(new Ray(Player.Head.position + Vector3.up * 0.1f, Vector3.down), out hit))
            {
                Notify("Spawn Point", "No ground below");
                return;
            }

            // The 0.05 lift keeps the saved spot just above the hit surface.
            SaveAt(barcode, hit.point + Vector3.up * 0.05f, GetFlatRotation());
        }

        public static void SetSpawnAtLook()
        {
            if (Player.RigManager == null || Player.Head == null)
            {
                Notify("Spawn Point", "Player is not ready");
                return;
            }

            string barcode = CurrentBarcode;
            if (string.IsNullOrEmpty(barcode))
            {
                Notify("Spawn Point", "Level barcode is not available");
                return;
            }

            RaycastHit hit;
            if (!FindSurface(new Ray(Player.Head.position, Player.Head.forward), out hit))
            {
                Notify("Spawn Point", "No surface in sight");
                return;
            }

            SaveAt(barcode, hit.point + Vector3.up * 0.05f, GetFlatRotation());
        }

        /// <summary>
        /// RaycastAll returns hits in no set order, so the loop keeps the nearest one, skipping
        /// triggers and any collider under the player's own rig; it returns false when nothing is
        /// left.
        /// </summary>
        private static bool FindSurface(Ray ray, out RaycastHit best)
        {
            best = new RaycastHit();
            float bestDist = float.MaxValue;
            RaycastHit[] hits = Physics.RaycastAll(ray, 50f, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits)
            {
                if (h.collider == null) continue;
                if (h.distance >= bestDist) continue;
                if (Player.RigManager != null && h.collider.transform.IsChildOf(Player.RigManager.transform)) continue;
                best = h;
                bestDist = h.distance;
            }
            return best.collider != null;
        }

        private static Quaternion GetFlatRotation()
        {
            // Flattening the gaze keeps the saved facing level; if the player looks almost
            // straight up or down, e.g. forward (0.05, 0.99, 0) flattens to (0.05, 0, 0) with
            // squared length 0.0025 < 0.01, the raw gaze is used instead.
            Vector3 flat = Vector3.ProjectOnPlane(Player.Head.forward, Vector3.up);
            if (flat.sqrMagnitude < 0.01f)
                flat = Player.Head.forward;
            flat.Normalize();
            return Quaternion.LookRotation(flat, Vector3.up);
        }

        private static void SaveAt(string barcode, Vector3 position, Quaternion rotation)
        {
            // Updates the level's existing entry in place or appends a new one, so each barcode is
            // stored once.
            SpawnPointEntry e = Find(barcode);
            if (e == null)
            {
                e = new SpawnPointEntry { barcode = barcode };
                _file.points.Add(e);
            }

            e.x = position.x;
            e.y = position.y;
            e.z = position.z;
            e.rx = rotation.x;
            e.ry = rotation.y;
            e.rz = rotation.z;
            e.rw = rotation.w;

            Save();
            MelonLogger.Msg(string.Format("[SydaTor] Spawn saved: {0} -> {1:F1},{2:F1},{3:F1}", barcode, position.x, position.y, position.z));
            Notify("Spawn Point", string.Format("Saved: {0:F1}, {1:F1}, {2:F1}", position.x, position.y, position.z));
        }

        public static void TeleportToSpawn()
        {
            if (TeleportToSaved())
            {
                Notify("Spawn Point", "Teleported to spawn");
            }
            else
            {
                Notify("Spawn Point", "No spawn point for this level");
            }
        }

        public static bool TeleportToSaved()
        {
            string barcode = CurrentBarcode;
            if (string.IsNullOrEmpty(barcode)) return false;

            SpawnPointEntry e = Find(barcode);
            if (e == null) return false;
            // Fails with no saved spot, no rig or no physics rig, which lets TeleportRoutine retry
            // while the rig is still loading.
            if (Player.RigManager == null || Player.RigManager.physicsRig == null) return false;

            Vector3 pos = new Vector3(e.x, e.y, e.z);
            Vector3 fwd = new Quaternion(e.rx, e.ry, e.rz, e.rw) * Vector3.forward;

            RigManager rigManager = Player.RigManager;
            // The checkpoint is set before teleporting, so it already points at the saved spot.
            rigManager.checkpointPosition = pos;
            rigManager.checkpointFwd = fwd;

            bool ok = rigManager.Teleport(pos, fwd, true);
            MelonLogger.Msg(string.Format("[SydaTor] TP spawn: {0} -> {1:F1},{2:F1},{3:F1} ok={4}", barcode, pos.x, pos.y, pos.z, ok));
            // On success a coroutine logs where the physics rig actually is one real-time second
            // later, next to the target.
            if (ok)
                MelonCoroutines.Start(LogTeleportResult(pos));
            return ok;
        }

        private static IEnumerator LogTeleportResult(Vector3 expected)
        {
            yield return new WaitForSecondsRealtime(1f);
            if (Player.RigManager != null)
            {
                Vector3 actual = Player.RigManager.physicsRig.transform.position;
                MelonLogger.Msg(string.Format("[SydaTor] TP result: expected {0:F1},{1:F1},{2:F1} actual {3:F1},{4:F1},{5:F1}",
                    expected.x, expected.y, expected.z, actual.x, actual.y, actual.z));
            }
        }

        public static void ClearSpawn()
        {
            string barcode = CurrentBarcode;
            if (string.IsNullOrEmpty(barcode))
            {
                Notify("Spawn Point", "Level barcode is not available");
                return;
            }

            SpawnPointEntry e = Find(barcode);
            if (e == null)
            {
                Notify("Spawn Point", "Nothing to clear");
                return;
            }

            // Removes the entry and rewrites the file at once, so the spot is also gone after a
            // restart.
            _file.points.Remove(e);
            Save();
            Notify("Spawn Point", "Spawn point cleared");
        }

        public static string GetInfoText()
        {
            string barcode = CurrentBarcode;
            if (string.IsNullOrEmpty(barcode))
                return "Level barcode is not available";

            SpawnPointEntry e = Find(barcode);
            if (e == null)
                return "No spawn point for this level";

            return "Level: " + barcode + "\nPosition: " + e.x.ToString("F1") + ", " + e.y.ToString("F1") + ", " + e.z.ToString("F1");
        }

        private static void Notify(string title, string message)
        {
            // Notification errors are swallowed so a menu action never fails just because the
            // popup could not be shown.
            try
            {
                Notifier.Send(new Notification
                {
                    Title = title,
                    Message = message,
                    Type = NotificationType.Information,
                    ShowTitleOnPopup = true,
                    PopupLength = 3f
                });
            }
            catch
            {
            }
        }

        private static void ScheduleTeleport()
        {
            if (!_autoTeleport) return;
            if (!HasSpawnForCurrentLevel()) return;
            // Triggers less than one real-time second after the last started teleport are dropped;
            // e.g. after a start at 10.0, a call at 10.4 is ignored and one at 11.0 starts a new
            // routine.
            if (Time.unscaledTime - _lastScheduledTeleport < 1f) return;

            _lastScheduledTeleport = Time.unscaledTime;
            MelonCoroutines.Start(TeleportRoutine(0.5f));
        }

        /// <summary>
        /// Waits for the delay, then tries up to 15 times at 0.2 s intervals, so with the 0.5 s
        /// delay the last try comes 3.3 s after scheduling; it stops at the first success.
        /// </summary>
        private static IEnumerator TeleportRoutine(float delay)
        {
            if (delay > 0f)
                yield return new WaitForSecondsRealtime(delay);

            for (int i = 0; i < 15; i++)
            {
                if (TeleportToSaved())
                    yield break;
                yield return new WaitForSecondsRealtime(0.2f);
            }
        }
    }
}
