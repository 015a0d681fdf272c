// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// A solo drop: asks the host to build one level alone with given seeds, so that it builds as it was recorded.
// The host subscribes to Requested, builds the level and raises the level events; SoloDrop follows them
// (entering the level ends the drop) and the host may report its steps (Progress) or a failure (Fail).
using GTFO.API;

namespace ForgeCore
{
    public enum SoloDropState { None, Preparing, Quitting, MovingOn, Rebuilding, Walking, Landed, Failed }

    public enum SoloDropRefusal { None, NotReady, RundownMissing }

    public static class SoloDrop
    {
        private static bool _following;

        // Raised by Start with the level and seeds to build; the host builds them.
        public static event Action<LevelId, LevelSeeds>? Requested;

        public static SoloDropState State { get; private set; }
        public static string Failure { get; private set; } = "";
        public static LevelId Level { get; private set; }
        public static LevelSeeds Seeds { get; private set; }

        public static bool Underway => State is SoloDropState.Preparing or SoloDropState.Quitting or SoloDropState.MovingOn
            or SoloDropState.Rebuilding or SoloDropState.Walking;

        // None when Start would begin a drop into this level.
        public static SoloDropRefusal Check(LevelId level)
        {
            if (!level.IsValid) return SoloDropRefusal.RundownMissing;
            if (Requested == null || Underway) return SoloDropRefusal.NotReady;
            return SoloDropRefusal.None;
        }

        public static void Start(LevelId level, LevelSeeds seeds)
        {
            var refusal = Check(level);
            if (refusal != SoloDropRefusal.None)
                throw new InvalidOperationException(refusal == SoloDropRefusal.NotReady
                    ? "a solo drop cannot start now (no level builder, or a drop is already under way)"
                    : "the level " + level + " is not a level of an installed rundown");
            if (!_following)
            {
                LevelAPI.OnBuildStart += () => { if (Underway) State = SoloDropState.Rebuilding; };
                LevelAPI.OnBuildDone += () => { if (Underway) State = SoloDropState.Walking; };
                LevelAPI.OnEnterLevel += () => { if (Underway) State = SoloDropState.Landed; };
                _following = true;
            }
            Level = level;
            Seeds = seeds;
            Failure = "";
            State = SoloDropState.Preparing;
            try { Requested?.Invoke(level, seeds); }
            catch (Exception error) { Fail(error.Message); }
        }

        // The host's report of where the drop stands.
        public static void Progress(SoloDropState state) => State = state;

        public static void Fail(string reason)
        {
            Failure = reason;
            State = SoloDropState.Failed;
        }
    }
}
