// Stand-in for GTFO-API (a shared modding library loaded by the loader, not rebuilt here): the level and game
// state events, raised by the host example.
namespace GTFO.API
{
    public static class LevelAPI
    {
        public static event Action? OnBuildStart;
        public static event Action? OnBuildDone;
        public static event Action? OnEnterLevel;
        public static event Action? OnLevelCleanup;

        public static void RaiseBuildStart() => OnBuildStart?.Invoke();
        public static void RaiseBuildDone() => OnBuildDone?.Invoke();
        public static void RaiseEnterLevel() => OnEnterLevel?.Invoke();
        public static void RaiseLevelCleanup() => OnLevelCleanup?.Invoke();
    }

    public static class EventAPI
    {
        public static event Action<eGameStateName, eGameStateName>? OnGameStateChanged;
        public static event Action? OnManagersSetup;

        public static void RaiseGameStateChanged(eGameStateName from, eGameStateName to) => OnGameStateChanged?.Invoke(from, to);
        public static void RaiseManagersSetup() => OnManagersSetup?.Invoke();
    }
}
