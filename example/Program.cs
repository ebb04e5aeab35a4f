// Does the mod loader's and the game's part, on the stand-ins in stubs/: starts the plugin, spawns
// one weapon per argument (weaponName[/objectName][=fireClip]), loads a scene and fires each weapon.
using System;
using System.Collections.Generic;
using GunSounds;
using UnityEngine;
using UnityEngine.SceneManagement;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var clips = new Dictionary<string, AudioClip>();
var weapons = new List<(string name, AudioSource own, AudioClip clip)>();
foreach (string arg in args)
{
    // Splits off an optional fire-clip name, then an optional object name: "Rifle/Gun(Clone)=shot"
    // gives weapon Rifle, object Gun(Clone) and clip shot, while "Rifle" alone gives object
    // Rifle(Clone) and clip Rifle.
    string[] spec = arg.Split('=', 2);
    string[] names = spec[0].Split('/', 2);
    string objectName = names.Length > 1 ? names[1] : names[0] + "(Clone)";
    // With an empty weapon name, as in "/Gun", the clip is named after the object, Gun.
    string clipName = spec.Length > 1 ? spec[1] : names[0].Length > 0 ? names[0] : objectName;
    // Arguments naming the same clip share one AudioClip, so they act as weapons with a common
    // fire clip.
    if (!clips.TryGetValue(clipName, out AudioClip clip)) clips[clipName] = clip = new AudioClip { name = clipName };

    var weaponObject = new GameObject(objectName);
    Weapon weapon = weaponObject.AddComponent<Weapon>();
    weapon.fireClip = clip;
    weapon.behaviour = new WeaponBehaviour { weaponName = names[0] };
    var audioObject = new GameObject("Audio");
    audioObject.transform.parent = weaponObject.transform;
    // The source sits on a child object, as a spawned weapon has it.
    weapons.Add((spec[0], audioObject.AddComponent<AudioSource>(), clip));
}

// Raises sceneLoaded once, after every weapon has been spawned.
SceneManager.LoadScene("Map");

AudioSource outside = new GameObject("World").AddComponent<AudioSource>();
// Each weapon's clip is played through the one-argument and two-argument overloads on its own
// source, then on a source outside any weapon.
foreach (var (name, own, clip) in weapons)
{
    own.PlayOneShot(clip);
    Print(name, "own source, PlayOneShot(clip)", own);
    own.PlayOneShot(clip, 1f);
    Print(name, "own source, PlayOneShot(clip, 1)", own);
    outside.PlayOneShot(clip, 1f);
    Print(name, "outside source, PlayOneShot(clip, 1)", outside);
}

static void Print(string weapon, string how, AudioSource source) =>
    Console.WriteLine(weapon + ": " + how + " played " + source.lastClip.name + " at volume scale " + source.lastVolumeScale);
