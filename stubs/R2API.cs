// Stand-in for the R2API mod library: content additions and custom music.
using System;
using System.Collections.Generic;
using System.IO;
using EntityStates;
using RoR2;

namespace R2API
{
    // Holds what mods add; the game takes it into its catalogs when it loads its content.
    public static class ContentAddition
    {
        internal static readonly List<Type> entityStates = new List<Type>();
        internal static readonly List<BuffDef> buffDefs = new List<BuffDef>();

        public static void AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = !entityStates.Contains(typeof(T));
            if (wasAdded) entityStates.Add(typeof(T));
        }

        public static bool AddBuffDef(BuffDef buffDef)
        {
            if (!buffDef || buffDefs.Contains(buffDef)) return false;
            buffDefs.Add(buffDef);
            return true;
        }
    }

    public static class SoundAPI
    {
        public static class Music
        {
            internal static readonly List<CustomMusicData> added = new List<CustomMusicData>();

            public class MainAndBossTracks { }

            public class CustomMusicData
            {
                public string BanksFolderPath;
                public BepInEx.BepInPlugin BepInPlugin;
                public string InitBankName;
                public string PlayMusicSystemEventName;
                public string SoundBankName;
                public Dictionary<SceneDef, IEnumerable<MainAndBossTracks>> SceneDefToTracks;
            }

            public class CustomMusicTrackDef : MusicTrackDef
            {
                public class CustomState
                {
                    public uint GroupId;
                    public uint StateId;
                }
                public string SoundBankName;
                public List<CustomState> CustomStates;
            }

            // Loads the init bank, then the sound bank, from the mod's folder; fails if either is missing.
            public static bool Add(CustomMusicData data)
            {
                if (!AkSoundEngine.LoadBank(Path.Combine(data.BanksFolderPath, data.InitBankName + ".bnk"))
                    || !AkSoundEngine.LoadBank(Path.Combine(data.BanksFolderPath, data.SoundBankName + ".bnk")))
                    return false;
                added.Add(data);
                return true;
            }
        }
    }
}
