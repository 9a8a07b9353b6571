// Stand-in for the Wwise sound engine: banks, states and posted events are recorded, nothing is heard.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public enum AkActionOnEventType { AkActionOnEventType_Stop, AkActionOnEventType_Pause, AkActionOnEventType_Resume }

// Registers its object with the sound engine.
public class AkGameObj : MonoBehaviour { }

public static class AkSoundEngine
{
    public const uint AK_INVALID_PLAYING_ID = 0;

    internal static readonly List<string> banks = new List<string>();
    internal static readonly Dictionary<uint, uint> states = new Dictionary<uint, uint>();
    // What was asked of the engine, in order: (action, event name, object).
    internal static readonly List<(string action, string eventName, GameObject target)> calls = new List<(string, string, GameObject)>();
    static uint lastPlayingId;

    internal static bool LoadBank(string path)
    {
        if (!File.Exists(path)) return false;
        banks.Add(Path.GetFileNameWithoutExtension(path));
        return true;
    }

    public static void SetState(uint stateGroup, uint state) => states[stateGroup] = state;

    // Fails with no bank loaded or on an object not registered through AkGameObj.
    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        if (banks.Count == 0 || !gameObject || !gameObject.GetComponent<AkGameObj>()) return AK_INVALID_PLAYING_ID;
        calls.Add(("Post", eventName, gameObject));
        return ++lastPlayingId;
    }

    public static void ExecuteActionOnEvent(string eventName, AkActionOnEventType actionType, GameObject gameObject) =>
        calls.Add((actionType.ToString(), eventName, gameObject));

    public static void StopAll(GameObject gameObject) => calls.Add(("StopAll", null, gameObject));
}
