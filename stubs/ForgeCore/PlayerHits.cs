// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// Player damage as the game stand-in applies it (Dam_PlayerDamageBase.OnIncomingDamage and ModifyInfection):
// watchers see every hit, a redirect replaces the local player's damage, a gate can refuse infection.
// Each is kept under its owner id, so the same owner registering again replaces its earlier one.
using Agents;
using HarmonyLib;
using Player;

namespace ForgeCore
{
    public static class PlayerHits
    {
        private static readonly Dictionary<string, Action<Dam_PlayerDamageBase, float, Agent>> Watchers = new();
        private static readonly Dictionary<string, Func<Dam_PlayerDamageBase, float, Agent, float>> Redirects = new();
        private static readonly Dictionary<string, Func<Dam_PlayerDamageBase, float, bool>> Gates = new();
        private static bool _damageHooked, _infectionHooked;

        public const string DamageMethod = "OnIncomingDamage";
        public const string InfectionMethod = "ModifyInfection";

        public static void Watch(string owner, Action<Dam_PlayerDamageBase, float, Agent> onHit)
        {
            HookDamage();
            lock (Watchers) Watchers[owner] = onHit;
        }

        public static void Redirect(string owner, Func<Dam_PlayerDamageBase, float, Agent, float>? damage)
        {
            HookDamage();
            lock (Redirects)
                if (damage == null) Redirects.Remove(owner);
                else Redirects[owner] = damage;
        }

        public static void GateInfection(string owner, Func<Dam_PlayerDamageBase, float, bool>? allow)
        {
            if (!_infectionHooked)
            {
                Patch(InfectionMethod, nameof(InfectionPrefix));
                _infectionHooked = true;
            }
            lock (Gates)
                if (allow == null) Gates.Remove(owner);
                else Gates[owner] = allow;
        }

        private static void HookDamage()
        {
            if (_damageHooked) return;
            Patch(DamageMethod, nameof(DamagePrefix));
            _damageHooked = true;
        }

        private static void Patch(string method, string prefix)
        {
            var target = AccessTools.Method(typeof(Dam_PlayerDamageBase), method)
                         ?? throw new MissingMethodException(typeof(Dam_PlayerDamageBase).FullName, method);
            new Harmony("ForgeCore.PlayerHits." + method).Patch(target, prefix: new HarmonyMethod(typeof(PlayerHits), prefix));
        }

        private static bool Local(Dam_PlayerDamageBase receiver) => receiver.Owner is { } owner && owner.IsLocallyOwned;

        // (float damage, float originalDamage, Agent source): the redirect changes what the game applies.
        private static void DamagePrefix(Dam_PlayerDamageBase __instance, ref float __0, Agent __2)
        {
            Func<Dam_PlayerDamageBase, float, Agent, float>[] redirects;
            lock (Redirects) redirects = Redirects.Values.ToArray();
            if (redirects.Length > 0 && Local(__instance))
                foreach (var redirect in redirects)
                {
                    try { __0 = redirect(__instance, __0, __2); }
                    catch (Exception error) { HookDispatch.Report("PlayerHits.Redirect", error); }
                }
            Action<Dam_PlayerDamageBase, float, Agent>[] watchers;
            lock (Watchers) watchers = Watchers.Values.ToArray();
            foreach (var watcher in watchers)
            {
                try { watcher(__instance, __0, __2); }
                catch (Exception error) { HookDispatch.Report("PlayerHits.Watch", error); }
            }
        }

        // (float amount, ...): a gate that answers false keeps the local player's infection from changing.
        private static bool InfectionPrefix(Dam_PlayerDamageBase __instance, float __0)
        {
            if (!Local(__instance)) return true;
            Func<Dam_PlayerDamageBase, float, bool>[] gates;
            lock (Gates) gates = Gates.Values.ToArray();
            foreach (var gate in gates)
            {
                try { if (!gate(__instance, __0)) return false; }
                catch (Exception error) { HookDispatch.Report("PlayerHits.GateInfection", error); }
            }
            return true;
        }
    }
}
