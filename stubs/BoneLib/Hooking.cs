// Stand-in for BoneLib's Hooking level-load event and its LevelInfo. The game is not there to
// load levels, so the host raises the event.
using System;

namespace BoneLib
{
    public struct LevelInfo
    {
        public LevelInfo(string title)
        {
        }
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;

        // For the host: what BoneLib does once a level has finished loading.
        public static void RaiseLevelLoaded(LevelInfo info)
        {
            OnLevelLoaded?.Invoke(info);
        }

        // For hosts and tests: drop handlers left by a mod that was not deinitialized.
        public static void ResetForHost()
        {
            OnLevelLoaded = null;
        }
    }
}
