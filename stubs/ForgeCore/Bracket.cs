// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// Method brackets: a Bracket<A> puts Harmony patches on the game stand-in's method(s) the first time a handler
// is added, and runs the handlers before and after each call with the call's arguments made into A.
using System.Reflection;
using HarmonyLib;

namespace ForgeCore
{
    // One game method a bracket sits on, and how its instance and arguments become the bracket's argument.
    public sealed class HookTarget<A>
    {
        public readonly Type Type;
        public readonly string Method;
        public readonly Type[]? Parameters;
        internal readonly Func<object?, object?[], A> Make;

        public HookTarget(Type type, string method, Func<object?, object?[], A> make, Type[]? parameters = null)
        {
            Type = type;
            Method = method;
            Make = make;
            Parameters = parameters;
        }

        internal MethodBase Resolve() =>
            (Parameters == null ? AccessTools.Method(Type, Method) : AccessTools.Method(Type, Method, Parameters))
            ?? throw new MissingMethodException(Type.FullName, Method);
    }

    public sealed class Bracket<A> : HookDispatch.IHook
    {
        private interface IAround
        {
            object? Enter(A call);
            void Leave(A call, object? state, bool ran);
            void Threw(A call, object? state, Exception error);
        }

        private sealed class Wrap<TS> : IAround
        {
            internal Func<A, TS> OnEnter = null!;
            internal Action<A, TS, bool>? OnLeave;
            internal Action<A, TS, Exception>? OnThrow;
            public object? Enter(A call) => OnEnter(call);
            public void Leave(A call, object? state, bool ran) => OnLeave?.Invoke(call, (TS)state!, ran);
            public void Threw(A call, object? state, Exception error) => OnThrow?.Invoke(call, (TS)state!, error);
        }

        private sealed class Frame
        {
            internal A Call = default!;
            internal IAround[] Arounds = [];
            internal object?[] States = [];
            internal Action<A, bool>[] Afters = [];
        }

        private readonly string _name;
        private readonly HookTarget<A>[] _targets;
        private readonly Func<A, bool>? _refused;
        private readonly Func<A, object?, A>? _finish;
        private bool _installed;
        private Action<A>[] _before = [];
        private Action<A, bool>[] _after = [];
        private Func<A, bool>[] _skip = [];
        private IAround[] _around = [];

        // refused: a call object can ask, from a Before handler, that the game method not run.
        // finish: completes the call object from the method's result after it ran.
        public Bracket(string name, HookTarget<A>[] targets, Func<A, bool>? refused = null, Func<A, object?, A>? finish = null)
        {
            _name = name;
            _targets = targets;
            _refused = refused;
            _finish = finish;
        }

        public string Name => _name;
        public IReadOnlyList<HookTarget<A>> Targets => _targets;

        public void Before(Action<A> handler)
        {
            Install();
            _before = [.. _before, handler];
        }

        public void After(Action<A, bool> handler)
        {
            Install();
            _after = [.. _after, handler];
        }

        public void Around<TS>(Func<A, TS> enter, Action<A, TS, bool>? after, Action<A, TS, Exception>? onThrow)
        {
            Install();
            _around = [.. _around, new Wrap<TS> { OnEnter = enter, OnLeave = after, OnThrow = onThrow }];
        }

        // The game method does not run while the function returns true.
        public void Skip(Func<A, bool> skip)
        {
            Install();
            _skip = [.. _skip, skip];
        }

        private void Install()
        {
            if (_installed) return;
            var methods = _targets.Select(t => t.Resolve()).ToArray();
            for (int i = 0; i < methods.Length; i++)
            {
                var target = _targets[i];
                HookDispatch.Bind(methods[i], this, target);
            }
            _installed = true;
        }

        object? HookDispatch.IHook.Enter(object target, object? instance, object?[] args, ref bool skip)
        {
            if (_before.Length == 0 && _after.Length == 0 && _skip.Length == 0 && _around.Length == 0) return null;
            var call = ((HookTarget<A>)target).Make(instance, args);
            foreach (var s in _skip)
                if (HookDispatch.Guard(_name, () => s(call), false)) skip = true;
            foreach (var b in _before) HookDispatch.Guard(_name, () => { b(call); return true; }, true);
            if (_refused != null && _refused(call)) skip = true;
            var frame = new Frame { Call = call, Arounds = _around, Afters = _after, States = new object?[_around.Length] };
            for (int i = 0; i < frame.Arounds.Length; i++)
            {
                var around = frame.Arounds[i];
                frame.States[i] = HookDispatch.Guard(_name, () => around.Enter(call), null);
            }
            return frame;
        }

        void HookDispatch.IHook.Leave(object? state, object? result, bool ran)
        {
            if (state is not Frame frame) return;
            var call = _finish != null ? _finish(frame.Call, result) : frame.Call;
            for (int i = 0; i < frame.Arounds.Length; i++)
            {
                var around = frame.Arounds[i];
                var s = frame.States[i];
                HookDispatch.Guard(_name, () => { around.Leave(call, s, ran); return true; }, true);
            }
            foreach (var a in frame.Afters) HookDispatch.Guard(_name, () => { a(call, ran); return true; }, true);
        }

        void HookDispatch.IHook.Threw(object? state, Exception error)
        {
            if (state is not Frame frame) return;
            for (int i = 0; i < frame.Arounds.Length; i++)
            {
                var around = frame.Arounds[i];
                var s = frame.States[i];
                HookDispatch.Guard(_name, () => { around.Threw(frame.Call, s, error); return true; }, true);
            }
        }
    }

    // The Harmony side: one prefix, postfix and finalizer shared by every bracketed method; each call is
    // handed to the brackets bound to that method.
    public static class HookDispatch
    {
        internal interface IHook
        {
            object? Enter(object target, object? instance, object?[] args, ref bool skip);
            void Leave(object? state, object? result, bool ran);
            void Threw(object? state, Exception error);
        }

        private static readonly Harmony Patcher = new("ForgeCore.GameHooks");
        private static readonly Dictionary<MethodBase, (IHook Hook, object Target)[]> Bound = new();

        // Handler failures are reported here (the game method still runs); the host may print them.
        public static event Action<string, Exception>? HandlerFailed;

        internal static void Report(string hook, Exception error)
        {
            if (HandlerFailed is { } report) report(hook, error);
            else Console.Error.WriteLine($"[ForgeCore] a {hook} handler failed: {error.Message}");
        }

        internal static T Guard<T>(string hook, Func<T> run, T fallback)
        {
            try { return run(); }
            catch (Exception error)
            {
                Report(hook, error);
                return fallback;
            }
        }

        internal static void Bind(MethodBase method, IHook hook, object target)
        {
            lock (Bound)
            {
                if (Bound.TryGetValue(method, out var list))
                {
                    Bound[method] = [.. list, (hook, target)];
                    return;
                }
                Bound[method] = [(hook, target)];
                var returns = method is MethodInfo info && info.ReturnType != typeof(void);
                Patcher.Patch(method,
                    prefix: new HarmonyMethod(typeof(HookDispatch), nameof(Prefix)),
                    postfix: new HarmonyMethod(typeof(HookDispatch), returns ? nameof(PostfixResult) : nameof(Postfix)),
                    finalizer: new HarmonyMethod(typeof(HookDispatch), nameof(Finalizer)));
            }
        }

        private static (IHook Hook, object Target)[] Of(MethodBase method)
        {
            lock (Bound) return Bound.TryGetValue(method, out var list) ? list : [];
        }

        private static bool Prefix(MethodBase __originalMethod, object? __instance, object?[] __args, ref object? __state)
        {
            var list = Of(__originalMethod);
            var states = new object?[list.Length];
            bool skip = false;
            for (int i = 0; i < list.Length; i++)
                states[i] = list[i].Hook.Enter(list[i].Target, __instance, __args, ref skip);
            __state = states;
            return !skip;
        }

        private static void Postfix(MethodBase __originalMethod, object? __state, bool __runOriginal) =>
            Leave(__originalMethod, __state, null, __runOriginal);

        private static void PostfixResult(MethodBase __originalMethod, object? __state, bool __runOriginal, object? __result) =>
            Leave(__originalMethod, __state, __result, __runOriginal);

        private static void Leave(MethodBase method, object? state, object? result, bool ran)
        {
            if (state is not object?[] states) return;
            var list = Of(method);
            for (int i = 0; i < states.Length && i < list.Length; i++) list[i].Hook.Leave(states[i], result, ran);
        }

        private static Exception? Finalizer(MethodBase __originalMethod, object? __state, Exception? __exception)
        {
            if (__exception != null && __state is object?[] states)
            {
                var list = Of(__originalMethod);
                for (int i = 0; i < states.Length && i < list.Length; i++) list[i].Hook.Threw(states[i], __exception);
            }
            return __exception;
        }
    }
}
