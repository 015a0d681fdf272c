// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// The bracket around the game's aligned weapon ray (Weapon.CastWeaponRay), whose hit data is passed by
// reference, so its handlers take the arguments one by one instead of a call object.
using Gear;
using HarmonyLib;
using UnityEngine;

namespace ForgeCore
{
    public delegate TS RayEnter<TS>(Transform muzzle, ref Weapon.WeaponHitData data, Vector3 origin);

    public delegate void RayLeave<TS>(TS state, Transform muzzle, ref Weapon.WeaponHitData data, Vector3 origin, ref bool result, bool ran);

    public sealed class RayBracket
    {
        private interface IAround
        {
            object? Enter(Transform muzzle, ref Weapon.WeaponHitData data, Vector3 origin);
            void Leave(object? state, Transform muzzle, ref Weapon.WeaponHitData data, Vector3 origin, ref bool result, bool ran);
            void Threw(object? state, Exception error);
        }

        private sealed class Wrap<TS> : IAround
        {
            internal RayEnter<TS> OnEnter = null!;
            internal RayLeave<TS>? OnLeave;
            internal Action<TS, Exception>? OnThrow;
            public object? Enter(Transform muzzle, ref Weapon.WeaponHitData data, Vector3 origin) => OnEnter(muzzle, ref data, origin);
            public void Leave(object? state, Transform muzzle, ref Weapon.WeaponHitData data, Vector3 origin, ref bool result, bool ran) =>
                OnLeave?.Invoke((TS)state!, muzzle, ref data, origin, ref result, ran);
            public void Threw(object? state, Exception error) => OnThrow?.Invoke((TS)state!, error);
        }

        private static IAround[] _around = [];
        private static bool _installed;

        public const string Method = "CastWeaponRay";

        public void Around<TS>(RayEnter<TS> enter, RayLeave<TS>? after, Action<TS, Exception>? onThrow)
        {
            if (!_installed)
            {
                var method = AccessTools.Method(typeof(Weapon), Method) ?? throw new MissingMethodException(typeof(Weapon).FullName, Method);
                new Harmony("ForgeCore.GameHooks.AlignedRay").Patch(method,
                    prefix: new HarmonyMethod(typeof(RayBracket), nameof(Prefix)),
                    postfix: new HarmonyMethod(typeof(RayBracket), nameof(Postfix)),
                    finalizer: new HarmonyMethod(typeof(RayBracket), nameof(Finalizer)));
                _installed = true;
            }
            _around = [.. _around, new Wrap<TS> { OnEnter = enter, OnLeave = after, OnThrow = onThrow }];
        }

        // Arguments bound by position: (Transform alignTransform, ref WeaponHitData weaponRayData, Vector3 originPos, ...).
        private static void Prefix(Transform __0, ref Weapon.WeaponHitData __1, Vector3 __2, out object?[] __state)
        {
            var arounds = _around;
            var states = new object?[arounds.Length];
            for (int i = 0; i < arounds.Length; i++)
            {
                try { states[i] = arounds[i].Enter(__0, ref __1, __2); }
                catch (Exception error) { HookDispatch.Report(nameof(GameHooks.AlignedRay), error); }
            }
            __state = [arounds, states];
        }

        private static void Postfix(Transform __0, ref Weapon.WeaponHitData __1, Vector3 __2, ref bool __result, object?[] __state, bool __runOriginal)
        {
            if (__state is not [IAround[] arounds, object?[] states]) return;
            for (int i = 0; i < arounds.Length; i++)
            {
                try { arounds[i].Leave(states[i], __0, ref __1, __2, ref __result, __runOriginal); }
                catch (Exception error) { HookDispatch.Report(nameof(GameHooks.AlignedRay), error); }
            }
        }

        private static Exception? Finalizer(Exception? __exception, object?[] __state)
        {
            if (__exception != null && __state is [IAround[] arounds, object?[] states])
                for (int i = 0; i < arounds.Length; i++)
                {
                    try { arounds[i].Threw(states[i], __exception); }
                    catch (Exception error) { HookDispatch.Report(nameof(GameHooks.AlignedRay), error); }
                }
            return __exception;
        }
    }
}
