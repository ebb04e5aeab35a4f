/*
 * Replaces a game's weapon firing sounds with audio files placed in a Sounds folder next to the
 * plugin. On startup the plugin binds its settings, loads each supported file in that folder as an
 * AudioClip keyed by file name, and patches both AudioSource.PlayOneShot overloads with prefixes
 * that pass the clip through Registry.Swap. Swap links the playing source to its parent Weapon, or
 * failing that links the clip to any known weapon that fires it, and returns the custom clip whose
 * name matches that weapon. Weapons are found lazily during play and on each scene load, and new
 * finds rewrite weapons.txt with the names a user can give their files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;

namespace GunSounds
{
    [BepInPlugin("talbevik.straftat.gunsounds", "GunSounds", "2.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Applied only in PrefixTwo, so clips played through the single-argument overload keep
        /// their file's own level.
        /// </summary>
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<bool> LogDiscovery;

        internal static string PluginDir;
        internal static string SoundsDir;

        void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true, "Turn the mod on or off.");
            Volume = Config.Bind("General", "Volume", 1f, new ConfigDescription("Volume of the custom sounds (1 = original file volume, 2 = twice as loud).", new AcceptableValueRange<float>(0f, 3f)));
            LogDiscovery = Config.Bind("Debug", "LogDiscovery", true, "Log each weapon the first time the game finds it.");

            PluginDir = Path.GetDirectoryName(Info.Location);
            SoundsDir = Path.Combine(PluginDir, "Sounds");
            // Creating the folder up front keeps GetFiles in LoadCustomSounds from throwing on
            // first run; it does nothing if the folder exists.
            Directory.CreateDirectory(SoundsDir);

            // Loaded before the patches go in, so the custom table is filled before any Swap can
            // run.
            Registry.LoadCustomSounds();

            try
            {
                var harmony = new Harmony("talbevik.straftat.gunsounds");
                // Each overload is a separate method and must be patched on its own; exact
                // parameter types pick the intended one.
                var m1 = AccessTools.Method(typeof(AudioSource), "PlayOneShot", new Type[] { typeof(AudioClip) });
                var m2 = AccessTools.Method(typeof(AudioSource), "PlayOneShot", new Type[] { typeof(AudioClip), typeof(float) });
                harmony.Patch(m1, prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PrefixOne)));
                harmony.Patch(m2, prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PrefixTwo)));

                // Registered inside the try, so scene-load scanning only happens if both patches
                // succeeded.
                SceneManager.sceneLoaded += (s, m) => Registry.Scan();
                Log.LogInfo("GunSounds by talbevik ready. Sounds folder: " + SoundsDir);
            }
            catch (Exception e)
            {
                Log.LogError("Could not hook AudioSource.PlayOneShot, mod disabled: " + e);
            }
        }
    }

    internal static class Patches
    {
        /// <summary>
        /// Changing the ref clip before the original runs makes Unity play the substitute instead.
        /// </summary>
        public static void PrefixOne(AudioSource __instance, ref AudioClip clip)
        {
            clip = Registry.Swap(__instance, clip);
        }

        public static void PrefixTwo(AudioSource __instance, ref AudioClip clip, ref float volumeScale)
        {
            clip = Registry.Swap(__instance, clip);
            // Volume scales only clips that ended up custom, e.g. a volumeScale of 0.8 with Volume
            // 1.5 plays at 1.2; the null check covers Swap returning a null input unchanged.
            if (clip != null && Registry.IsCustom(clip))
                volumeScale *= Plugin.Volume.Value;
        }
    }

    /// <summary>
    /// Loads custom sound files from the "Sounds" folder and writes the list of known weapons.
    /// </summary>
    internal static class Registry
    {
        /// <summary>
        /// Keyed by file name without extension, ignoring case, so ak-k.wav matches a weapon named
        /// AK-K; a second file with the same name but another extension overwrites the first here.
        /// </summary>
        static readonly Dictionary<string, AudioClip> custom = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Instance ids of loaded clips, letting Swap pass them through untouched and PrefixTwo
        /// recognise them.
        /// </summary>
        static readonly HashSet<int> customIds = new HashSet<int>();

        /// <summary>
        /// Per Weapon instance id; a null value marks melee weapons or weapons without a fire clip,
        /// so they are not examined again.
        /// </summary>
        static readonly Dictionary<int, WInfo> infos = new Dictionary<int, WInfo>();
        /// <summary>
        /// AudioSource id to Weapon id, with 0 meaning no parent Weapon, so GetComponentInParent
        /// runs once per source.
        /// </summary>
        static readonly Dictionary<int, int> sourceWeapon = new Dictionary<int, int>();
        static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Fire clip id to the names of every weapon using that clip, in discovery order; used when
        /// the source is not under a Weapon.
        /// </summary>
        static readonly Dictionary<int, List<string>> clipKeys = new Dictionary<int, List<string>>();
        static readonly Dictionary<int, AudioClip> hits = new Dictionary<int, AudioClip>();
        /// <summary>
        /// Holds the time a fallback lookup failed, so the same clip is not searched again for a
        /// while.
        /// </summary>
        static readonly Dictionary<int, float> misses = new Dictionary<int, float>();
        static bool dirty;
        /// <summary>
        /// Starts far in the past so the first fallback miss may scan at once.
        /// </summary>
        static float lastScan = -100f;

        class WInfo
        {
            public string[] names;
            public int fireClipId;
        }

        class Entry
        {
            public string primary;
            public int fireClipId;
            public HashSet<string> aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        internal static bool IsCustom(AudioClip c)
        {
            return customIds.Contains(c.GetInstanceID());
        }

        internal static void LoadCustomSounds()
        {
            string[] exts = { ".wav", ".ogg", ".mp3" };
            DirectoryInfo di = new DirectoryInfo(Plugin.SoundsDir);
            foreach (FileInfo fi in di.GetFiles())
            {
                string ext = Path.GetExtension(fi.Name).ToLowerInvariant();
                if (!exts.Contains(ext)) continue;
                string name = Path.GetFileNameWithoutExtension(fi.Name);
                try
                {
                    AudioClip clip = LoadClip(fi.FullName, ext);
                    if (clip == null) continue;
                    clip.name = "custom_" + name;
                    clip.hideFlags = HideFlags.HideAndDontSave;
                    custom[name] = clip;
                    customIds.Add(clip.GetInstanceID());
                    Plugin.Log.LogInfo("Loaded: " + fi.Name);
                }
                catch (Exception e) { Plugin.Log.LogError("Could not load " + fi.FullName + ": " + e.Message); }
            }
        }

        static AudioClip LoadClip(string path, string ext)
        {
            // Any extension other than .ogg or .mp3 is read as WAV; the caller only passes the
            // three listed ones.
            AudioType t = ext == ".ogg" ? AudioType.OGGVORBIS : ext == ".mp3" ? AudioType.MPEG : AudioType.WAV;
            string uri = new Uri(path).AbsoluteUri;
            using (var req = UnityWebRequestMultimedia.GetAudioClip(uri, t))
            {
                // Waits in place until the request finishes so the clip can be returned directly,
                // stalling Awake for each file.
                var op = req.SendWebRequest();
                while (!op.isDone) System.Threading.Thread.Sleep(1);
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogError("Error reading " + path + ": " + req.error);
                    return null;
                }
                return DownloadHandlerAudioClip.GetContent(req);
            }
        }

        /// <summary>
        /// Removes the "(Clone)" suffix Unity adds to instantiated objects and any character not
        /// allowed in file names, so names can match files; e.g. "AK-K(Clone)" becomes "AK-K".
        /// </summary>
        static string Clean(string n)
        {
            if (n == null) return "";
            n = n.Replace("(Clone)", "").Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c.ToString(), "");
            return n;
        }

        static WInfo GetInfo(Weapon w)
        {
            int id = w.GetInstanceID();
            WInfo info;
            if (infos.TryGetValue(id, out info)) return info;
            if (w is MeleeWeapon || w.fireClip == null) { infos[id] = null; return null; }

            string weaponName = "";
            // Any exception here leaves weaponName empty, so the object name becomes the primary
            // name.
            try { if (w.behaviour != null) weaponName = Clean(w.behaviour.weaponName); } catch { }
            string objectName = Clean(w.gameObject.name);

            // Names hold the primary first, then the object name if it differs ignoring case; e.g.
            // "AK-K" and "AKK_Prefab" give ["AK-K", "AKK_Prefab"].
            string primary = weaponName.Length > 0 ? weaponName : objectName;
            info = new WInfo();
            List<string> names = new List<string>();
            names.Add(primary);
            if (objectName.Length > 0 && !String.Equals(objectName, primary, StringComparison.OrdinalIgnoreCase)) names.Add(objectName);
            info.names = names.ToArray();
            info.fireClipId = w.fireClip.GetInstanceID();
            infos[id] = info;

            Entry e;
            bool newEntry = false;
            // The first weapon seen with a given primary name fixes the entry's fire clip; later
            // ones with that name only add aliases.
            if (!entries.TryGetValue(primary, out e))
            {
                e = new Entry { primary = primary, fireClipId = info.fireClipId };
                entries[primary] = e;
                newEntry = true;
            }
            for (int i = 1; i < info.names.Length; i++) e.aliases.Add(info.names[i]);

            List<string> keys;
            if (!clipKeys.TryGetValue(info.fireClipId, out keys))
            {
                keys = new List<string>();
                clipKeys[info.fireClipId] = keys;
            }
            foreach (string n in info.names)
                if (!keys.Contains(n)) keys.Add(n);

            // Clears cached fallback results for this clip so the next lookup uses the new names
            // instead of waiting out a miss.
            hits.Remove(info.fireClipId);
            misses.Remove(info.fireClipId);
            dirty = true;
            if (newEntry && Plugin.LogDiscovery.Value) Plugin.Log.LogInfo("[discovered] weapon '" + primary + "'");
            return info;
        }

        internal static void Scan()
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and prefab assets, so weapons
                // can be listed before they are spawned.
                foreach (Weapon w in Resources.FindObjectsOfTypeAll<Weapon>()) GetInfo(w);
                WriteList();
            }
            catch (Exception e) { Plugin.Log.LogError("Scan error: " + e); }
        }

        static void WriteList()
        {
            // Skips the write unless GetInfo recorded a weapon since the last one.
            if (!dirty) return;
            dirty = false;
            try
            {
                var firearms = new List<Entry>();
                var byClip = new Dictionary<int, Entry>();
                // Sorted by name; entries sharing a fire clip fold into the first alphabetically,
                // e.g. "Pistol" and "Revolver" on one clip give "Pistol (also: Revolver)". Copies
                // keep the stored entries unchanged.
                foreach (Entry e in entries.Values.OrderBy(x => x.primary, StringComparer.OrdinalIgnoreCase))
                {
                    Entry into;
                    if (byClip.TryGetValue(e.fireClipId, out into))
                    {
                        into.aliases.Add(e.primary);
                        foreach (string a in e.aliases) into.aliases.Add(a);
                        continue;
                    }
                    var n = new Entry { primary = e.primary, fireClipId = e.fireClipId };
                    foreach (string a in e.aliases) n.aliases.Add(a);
                    firearms.Add(n);
                    byClip[e.fireClipId] = n;
                }

                var lines = new List<string>();
                lines.Add("GunSounds - weapon list");
                lines.Add("=======================");
                lines.Add("To change a weapon's gun sound, put a .wav / .ogg / .mp3 file in the \"Sounds\" folder");
                lines.Add("named after the weapon (upper/lower case does not matter), e.g.  AK-K.wav");
                lines.Add("Restart the game after adding or changing files.");
                lines.Add("The list grows as the game loads weapons - visit a few maps to fill it.");
                lines.Add("");
                foreach (Entry e in firearms)
                {
                    string line = e.primary;
                    if (e.aliases.Count > 0) line += "   (also: " + String.Join(", ", e.aliases.ToArray()) + ")";
                    lines.Add(line);
                }
                // The whole file is rewritten each time, and I/O errors are ignored.
                File.WriteAllLines(Path.Combine(Plugin.PluginDir, "weapons.txt"), lines.ToArray());
            }
            catch { }
        }

        internal static AudioClip Swap(AudioSource src, AudioClip clip)
        {
            if (clip == null || !Plugin.Enabled.Value) return clip;
            try
            {
                int clipId = clip.GetInstanceID();
                // A clip already substituted is returned as is, so it is never remapped.
                if (customIds.Contains(clipId)) return clip;

                // When the source sits under a Weapon, only that weapon's fire clip is replaced;
                // its other sounds pass through unchanged.
                if (src != null)
                {
                    int sid = src.GetInstanceID();
                    int wid;
                    if (!sourceWeapon.TryGetValue(sid, out wid))
                    {
                        Weapon w = src.GetComponentInParent<Weapon>();
                        wid = 0;
                        if (w != null)
                        {
                            GetInfo(w);
                            wid = w.GetInstanceID();
                            // Writes the list here so a weapon first met through playback appears
                            // in weapons.txt right away.
                            WriteList();
                        }
                        sourceWeapon[sid] = wid;
                    }
                    if (wid != 0)
                    {
                        WInfo info;
                        if (infos.TryGetValue(wid, out info) && info != null && info.fireClipId == clipId)
                        {
                            foreach (string n in info.names)
                            {
                                AudioClip c;
                                if (custom.TryGetValue(n, out c)) return c;
                            }
                        }
                        // A source tied to a weapon never reaches the clip-based fallback, even
                        // when no file matched.
                        return clip;
                    }
                }

                // Fallback for sources with no parent Weapon: find any known weapon whose fire
                // clip is this clip.
                AudioClip hit;
                if (hits.TryGetValue(clipId, out hit)) return hit;

                float now = Time.realtimeSinceStartup;
                float notFoundAt;
                // A miss suppresses lookups for 5 seconds, e.g. a miss at 10s makes a play at 13s
                // return the original, while one at 16s searches again.
                if (misses.TryGetValue(clipId, out notFoundAt) && now - notFoundAt < 5f) return clip;

                hit = LookupByClip(clipId);
                // lastScan is shared by all clips, so a full scan runs at most once every 2
                // seconds.
                if (hit == null && now - lastScan > 2f)
                {
                    lastScan = now;
                    Scan();
                    hit = LookupByClip(clipId);
                }
                if (hit != null) { hits[clipId] = hit; return hit; }
                misses[clipId] = now;
            }
            catch (Exception e) { Plugin.Log.LogError("Swap error: " + e); }
            // Reached after a miss or an exception, so the original sound still plays.
            return clip;
        }

        /// <summary>
        /// Tries the names in discovery order; the first one with a custom file wins.
        /// </summary>
        static AudioClip LookupByClip(int clipId)
        {
            List<string> keys;
            if (clipKeys.TryGetValue(clipId, out keys))
            {
                foreach (string n in keys)
                {
                    AudioClip c;
                    if (custom.TryGetValue(n, out c)) return c;
                }
            }
            return null;
        }
    }
}
