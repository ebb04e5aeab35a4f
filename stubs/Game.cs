// Stand-in for the game's own weapon types: only the fields that the plugin reads.
using UnityEngine;

public class Weapon : MonoBehaviour
{
    public AudioClip fireClip;
    public WeaponBehaviour behaviour;
}

public class MeleeWeapon : Weapon { }

public class WeaponBehaviour
{
    public string weaponName;
}
