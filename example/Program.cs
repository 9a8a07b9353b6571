// The start: does BepInEx's part in loading the plug-in, then lets the stand-in game load its content.
using RoR2;
using UnityEngine;

// BepInEx puts each plug-in on its manager object, which lives across scenes; the plug-in's Awake runs.
var manager = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(manager);
manager.AddComponent<HallowedTweaks.HallowedTweaksPlugin>();

// The game starts: it loads its content and raises RoR2Application.onLoad.
new GameObject("Application").AddComponent<RoR2Application>();
Engine.Step();
