using System;
using System.IO;
using GunSounds;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The plugin's Registry, its patches and the console are shared, so all tests stay in this one class,
// which xunit runs one test at a time; each test uses its own weapon names and clips.
public class PluginTests
{
    const string Wav = "RIFF\0\0\0\0WAVE";
    /// <summary>
    /// The folder holding the plugin's Sounds folder and weapons.txt.
    /// </summary>
    static readonly string PluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    static readonly string StartLog;

    // The plugin starts once per run, as the mod loader starts it, with the sound files already in place.
    static PluginTests()
    {
        // Deleting and recreating the folder leaves only the files written below, whatever an
        // earlier run left behind.
        string sounds = Path.Combine(PluginDir, "Sounds");
        if (Directory.Exists(sounds)) Directory.Delete(sounds, true);
        Directory.CreateDirectory(sounds);
        foreach (string name in "start load-wav own-name own-obj own-object other-late other-z other-a other-cached vol off".Split(' '))
            File.WriteAllText(Path.Combine(sounds, name + ".wav"), Wav);
        // Mixed-case names and extensions check that matching ignores case; the .txt file holds
        // valid WAV bytes so that only its extension can exclude it, and the broken file fails the
        // header check.
        File.WriteAllText(Path.Combine(sounds, "Load-Ogg.ogg"), "OggS");
        File.WriteAllText(Path.Combine(sounds, "LOAD-MP3.MP3"), "ID3");
        File.WriteAllText(Path.Combine(sounds, "load-txt.txt"), Wav);
        File.WriteAllText(Path.Combine(sounds, "load-broken.wav"), "not audio");
        // AddComponent runs the plugin's Awake, so startup, including any load errors, is logged
        // inside this capture.
        StartLog = Capture(() => new GameObject("BepInEx_Manager").AddComponent<Plugin>());
    }

    static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    static AudioClip Clip(string name) => new AudioClip { name = name };

    /// <summary>A weapon as the game spawns it, with its AudioSource on a child object.</summary>
    static AudioSource Spawn(string weaponName, string objectName, AudioClip fireClip, bool melee = false)
    {
        var weaponObject = new GameObject(objectName ?? weaponName + "(Clone)");
        Weapon weapon = melee ? weaponObject.AddComponent<MeleeWeapon>() : weaponObject.AddComponent<Weapon>();
        weapon.fireClip = fireClip;
        weapon.behaviour = new WeaponBehaviour { weaponName = weaponName };
        var audioObject = new GameObject("Audio");
        audioObject.transform.parent = weaponObject.transform;
        return audioObject.AddComponent<AudioSource>();
    }

    static AudioSource Outside() => new GameObject("World").AddComponent<AudioSource>();

    /// <summary>
    /// Uses the one-argument overload; the name returned is that of the clip the source recorded,
    /// the swapped one or the original.
    /// </summary>
    static string Played(AudioSource source, AudioClip clip)
    {
        source.PlayOneShot(clip);
        return source.lastClip.name;
    }

    static string[] WeaponList() => File.ReadAllLines(Path.Combine(PluginDir, "weapons.txt"));

    [Fact]
    public void Start_MakesTheSoundsFolderAndHooksPlayOneShot()
    {
        Assert.True(Directory.Exists(Path.Combine(PluginDir, "Sounds")));
        Assert.Contains("ready", StartLog);
        AudioClip fire = Clip("start fire");
        // start.wav matches weapon "Start" regardless of case.
        Assert.Equal("custom_start", Played(Spawn("Start", null, fire), fire));
    }

    [Fact]
    public void Loading_TakesWavOggAndMp3InAnyCase_AndSkipsOtherFilesAndBrokenAudio()
    {
        foreach (var (weapon, file) in new[] { ("LOAD-WAV", "load-wav"), ("load-ogg", "Load-Ogg"), ("load-mp3", "LOAD-MP3") })
        {
            AudioClip fire = Clip(weapon);
            // The expected name follows the file's own spelling, such as custom_Load-Ogg for
            // weapon load-ogg.
            Assert.Equal("custom_" + file, Played(Spawn(weapon, null, fire), fire));
        }
        foreach (string weapon in new[] { "load-txt", "load-broken" })
        {
            AudioClip fire = Clip(weapon);
            // An unchanged name means no clip was loaded for these files.
            Assert.Equal(weapon, Played(Spawn(weapon, null, fire), fire));
        }
        Assert.Contains("Error reading " + Path.Combine(PluginDir, "Sounds", "load-broken.wav"), StartLog);
    }

    [Fact]
    public void SceneLoad_DiscoversEachWeaponOnce_AndListsOneLinePerFireClip()
    {
        AudioClip shared = Clip("disc shared");
        Spawn("Disc-B", null, shared);
        Spawn("Disc-A", "Disc-A-Object(Clone)", shared);
        Spawn("Disc-Melee", null, Clip("disc melee"), melee: true);
        Spawn("Disc-NoClip", null, null);
        // Loading twice checks that a weapon seen again is not reported again.
        string log = Capture(() => { SceneManager.LoadScene("Map"); SceneManager.LoadScene("Map"); });

        foreach (string name in new[] { "Disc-A", "Disc-B" })
            Assert.Single(log.Split('\n'), line => line.Contains("[discovered] weapon '" + name + "'"));
        Assert.DoesNotContain("Disc-Melee", log);
        Assert.DoesNotContain("Disc-NoClip", log);
        // Disc-A and Disc-B share one fire clip, so they form one line led by Disc-A, with the
        // object name listed without "(Clone)".
        Assert.Contains("Disc-A   (also: Disc-A-Object, Disc-B)", WeaponList());
        Assert.DoesNotContain(WeaponList(), line => line.StartsWith("Disc-B") || line.Contains("Disc-Melee") || line.Contains("Disc-NoClip"));
    }

    [Fact]
    public void OwnSource_SwapsOnlyItsFireClip_ByWeaponNameThenObjectName()
    {
        AudioClip named = Clip("own named"), byObject = Clip("own by object");
        // Own-Unnamed has no file, so the match comes from the object name Own-Object.
        Assert.Equal("custom_own-object", Played(Spawn("Own-Unnamed", "Own-Object(Clone)", byObject), byObject));
        AudioSource source = Spawn("Own-Name", "Own-Obj(Clone)", named);
        Assert.Equal("custom_own-name", Played(source, named));
        // A clip that belongs to another weapon is not swapped on this weapon's source.
        Assert.Equal("own by object", Played(source, byObject));
        // Shares Own-Name's fire clip, but has no file of its own.
        Assert.Equal("own named", Played(Spawn("Own-Plain", null, named), named));
    }

    [Fact]
    public void OtherSource_SwapsToTheFirstNameSeenWithAFile_AndRescansOnAMiss()
    {
        // No other test plays from outside a weapon, so this first miss may rescan (at most once per 2 s).
        AudioClip late = Clip("other late");
        // Other-Late appears after the last scene load, so only a rescan can find it.
        Spawn("Other-Late", null, late);
        Assert.Equal("custom_other-late", Played(Outside(), late));

        AudioClip shared = Clip("other shared");
        Spawn("Other-None", null, shared);
        Spawn("Other-Z", null, shared);
        Spawn("Other-A", null, shared);
        SceneManager.LoadScene("Map");
        // Other-None has no file, and Other-Z was spawned before Other-A, so z is expected.
        Assert.Equal("custom_other-z", Played(Outside(), shared));

        // A remembered miss is dropped when a new name for the clip is found.
        AudioClip cached = Clip("other cached");
        Spawn("Other-Miss", null, cached);
        SceneManager.LoadScene("Map");
        Assert.Equal("other cached", Played(Outside(), cached));
        Spawn("Other-Cached", null, cached);
        SceneManager.LoadScene("Map");
        Assert.Equal("custom_other-cached", Played(Outside(), cached));
    }

    [Fact]
    public void Volume_ScalesCustomClipsOnTheTwoArgumentOverloadOnly()
    {
        AudioClip fire = Clip("vol fire"), plain = Clip("vol plain");
        AudioSource source = Spawn("Vol", null, fire);
        // On the two-argument overload 0.5 times 2 gives 1; the one-argument overload stays at 1,
        // and a clip with no custom file keeps its own 0.5.
        Plugin.Volume.Value = 2f;
        try
        {
            source.PlayOneShot(fire, 0.5f);
            Assert.Equal(("custom_vol", 1f), (source.lastClip.name, source.lastVolumeScale));
            source.PlayOneShot(fire);
            Assert.Equal(1f, source.lastVolumeScale);
            source.PlayOneShot(plain, 0.5f);
            Assert.Equal(0.5f, source.lastVolumeScale);
        }
        finally { Plugin.Volume.Value = 1f; }
    }

    [Fact]
    public void EnabledOff_SwapsNothing()
    {
        AudioClip fire = Clip("off fire");
        AudioSource source = Spawn("Off", null, fire);
        Plugin.Enabled.Value = false;
        try { Assert.Equal("off fire", Played(source, fire)); }
        finally { Plugin.Enabled.Value = true; }
        // Once Enabled is back on, the same source swaps again, so the earlier result came from
        // the setting alone.
        Assert.Equal("custom_off", Played(source, fire));
    }

    [Fact]
    public void LogDiscoveryOff_LogsNoDiscovery()
    {
        Spawn("Quiet", null, Clip("quiet fire"));
        Plugin.LogDiscovery.Value = false;
        string log;
        try { log = Capture(() => SceneManager.LoadScene("Map")); }
        finally { Plugin.LogDiscovery.Value = true; }
        Assert.DoesNotContain("[discovered]", log);
        // The weapon is still written to weapons.txt while its discovery goes unlogged.
        Assert.Contains("Quiet", WeaponList());
    }
}
