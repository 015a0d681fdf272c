// Host example: plays the mod loader and the game around Plugin.Load() (stand-in, not the game).
// Usage: dotnet run --project stubs/Host -- <host folder> [--net <folder> --host|--peer [--id <n>]] [other flags]
// The host folder is the game's folder (BepInEx/config, cache, plugins, LogOutput.log; the replay folder beside
// it). Commands come one a line on standard input (# starts a comment); see stubs/Host/example.txt.
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Enemies;
using ForgeCore;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace Host;

internal static class Program
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static int _soundsShown, _effectsShown;

    static int Main(string[] args)
    {
        string? folder = null, net = null;
        bool host = false, peer = false;
        ulong id = 0;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--net" when i + 1 < args.Length: net = args[++i]; break;
                case "--id" when i + 1 < args.Length: ulong.TryParse(args[++i], out id); break;
                case "--host": host = true; break;
                case "--peer": peer = true; break;
                default: if (!args[i].StartsWith("--", StringComparison.Ordinal)) folder ??= args[i]; break;
            }
        }
        if (folder == null || (net != null && host == peer))
        {
            Console.Error.WriteLine("usage: Host <host folder> [--net <folder> --host|--peer [--id <n>]] [--forge-replay-no-recording] < script");
            return 2;
        }

        Start(folder, net, host, id);

        // ---- as the player ----
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            Console.WriteLine("> " + line);
            try { Run(line); }
            catch (Exception e) { Console.WriteLine("  error: " + e.GetType().Name + ": " + e.Message); }
        }
        if (Game.LevelOn)
        {
            Game.End(null);
            Console.WriteLine("  end of input: left the level");
        }
        Game.Frames(30);
        return 0;
    }

    // ---- as the loader ---- (the tests start the host through here too)
    internal static void Start(string folder, string? net = null, bool host = false, ulong id = 0)
    {
        Paths.SetRoot(folder);
        if (net != null)
        {
            Net.Configure(net, host, id);
            SNet.IsMaster = host;
            Console.WriteLine($"net: {(host ? "host" : "peer")} {Net.LocalId} in {Net.Folder}");
        }
        LoadPlugins();
        // As another mod: the plug-in's public events, printed as they come (and on which thread).
        int main = Environment.CurrentManagedThreadId;
        ForgeReplay.ReplayEvents.RecordingFinished += r => Say($"event: recording finished {Path.GetFileName(r.Path)} {r.RundownName} {r.LevelCode} "
            + $"{r.Outcome} {r.DurationMs} ms{(r.Complete ? " complete" : "")}{(Environment.CurrentManagedThreadId == main ? " (main thread)" : " (other thread)")}");
        ForgeReplay.ReplayEvents.OnNote += n => Say($"event: note at {n.TimeMs} ms from {n.ModId}: {n.Kind} '{n.Payload}'{(n.Mark ? " mark" : "")}");
        // As the system: what the game asks to open (a file manager here has no explorer.exe).
        Application.UrlOpened += url => Say("opened in the system: " + url);
        Game.Setup();
        Game.Frames(1);
    }

    // Copies the plug-in beside its data into BepInEx/plugins, finds the class with BepInPlugin, makes it, calls
    // Load, lists it among the loaded plug-ins and says the chainloader has finished.
    static void LoadPlugins()
    {
        string here = AppContext.BaseDirectory;
        string into = Path.Combine(Paths.PluginPath, "ForgeReplay");
        Directory.CreateDirectory(into);
        foreach (var name in new[] { "ForgeReplay.dll", "texts.txt", "rating.forge" })
            if (File.Exists(Path.Combine(here, name))) File.Copy(Path.Combine(here, name), Path.Combine(into, name), true);

        // Plug-in types are taken only from the assembly that is already loaded with
        // ForgeReplay.ReplayControl, so the DLL copied into the plugins folder above is never the
        // one that runs. In this stub, unlike BepInEx, the chainloader does not load the
        // assemblies it finds in the plugins folder and read their plug-in types from there.
        var assembly = typeof(ForgeReplay.ReplayControl).Assembly;
        foreach (var type in assembly.GetTypes())
        {
            // Each type marked BepInPlugin is created in the order GetTypes returns it. Its
            // BepInDependency attributes are only copied into the PluginInfo below. In this stub,
            // unlike BepInEx, plug-ins are not sorted by their dependencies, and a plug-in whose
            // hard dependency is missing is not skipped.
            if (type.GetCustomAttribute<BepInPlugin>() is not { } meta || !typeof(BasePlugin).IsAssignableFrom(type)) continue;
            var plugin = (BasePlugin)Activator.CreateInstance(type, nonPublic: true)!;
            // An exception thrown by Load leaves Start and ends the host, because Main calls Start
            // with no catch around it. In this stub, unlike the BepInEx chainloader, the failure
            // is not caught and logged, and the remaining plug-ins are not loaded.
            plugin.Load();
            IL2CPPChainloader.Instance.Plugins[meta.GUID] = new PluginInfo
            {
                Metadata = meta,
                Instance = plugin,
                Location = Path.Combine(into, "ForgeReplay.dll"),
                Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
            };
            Console.WriteLine($"loader: loaded {meta.Name} {meta.Version} ({meta.GUID}); config {plugin.Config.ConfigFilePath}");
        }
        IL2CPPChainloader.Instance.RaiseFinished();
    }

    internal static void Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string command = words[0].ToLowerInvariant();
        string Rest(int from) => string.Join(' ', words.Skip(from));
        int I(int at) => int.Parse(words[at], Inv);
        float F(int at) => float.Parse(words[at], Inv);
        Vector3 V(int at) => new(F(at), F(at + 1), F(at + 2));

        switch (command)
        {
            case "state":
                Game.State(Enum.Parse<eGameStateName>(words[1], true));
                Say("game state " + GameStateManager.CurrentStateName);
                break;
            case "level":
                // level <rundown> <tier> <index> [buildSeed]
                int seed = words.Length > 4 ? I(4) : 1;
                Game.Build(new LevelId(uint.Parse(words[1], Inv), I(2), I(3)), new LevelSeeds(seed, seed + 1, seed + 2), solo: false);
                break;
            case "player":
            {
                bool local = words.Length > 3 && words[3].Equals("local", StringComparison.OrdinalIgnoreCase);
                var player = Game.Join(I(1), words[2], local);
                Say($"player {player.NickName} in slot {I(1)}{(local ? " (local)" : "")}{(Game.Agent(I(1)) is { } a ? " at " + a.Position : "")}");
                break;
            }
            case "move":
            {
                var agent = Player(I(1));
                Game.Move(agent, V(2), words.Length > 5 ? F(5) : 0f);
                Say(words.Length > 5 ? $"slot {I(1)} walks to {V(2)} in {F(5)} s" : $"slot {I(1)} at {agent.Position}");
                break;
            }
            case "enemy":
            {
                bool sleeping = words.Length > 6 && words[6].StartsWith("sleep", StringComparison.OrdinalIgnoreCase);
                var enemy = Game.SpawnEnemy(I(1), uint.Parse(words[2], Inv), V(3), sleeping);
                Say($"enemy {I(1)} (data {enemy.EnemyDataID}, global {enemy.GlobalID}) at {enemy.Position}, health {enemy.Damage.Health}{(sleeping ? ", sleeping" : "")}");
                break;
            }
            case "enemies":
                foreach (var (n, enemy) in Game.EnemiesById)
                    Say(enemy.WasCollected ? $"enemy {n}: gone" : $"enemy {n} (data {enemy.EnemyDataID}) at {enemy.Position}, health {enemy.Damage.Health:0.#}, "
                        + $"{enemy.AI.Mode}, {enemy.Locomotion.CurrentStateEnum}{(enemy.Disabled ? ", disabled" : "")}");
                break;
            case "shoot":
            {
                var enemy = Enemy(I(2));
                Say(Game.Shoot(Player(I(1)), enemy, F(3)) ? $"slot {I(1)} fires and hits" : $"slot {I(1)} fires and misses");
                SayEnemy(I(2), enemy);
                break;
            }
            case "hit":
            case "kill":
            {
                var enemy = Enemy(I(1));
                int slotAt = command == "hit" ? 3 : 2;
                var hitter = words.Length > slotAt ? Player(I(slotAt)) : ForgeCore.Players.Local;
                float damage = command == "hit" ? F(2) : enemy.Damage.Health * 10f;
                Game.Melee(hitter, enemy, damage);
                SayEnemy(I(1), enemy);
                break;
            }
            case "hurt":
            {
                var agent = Player(I(1));
                Agents.Agent? source = words.Length > 3 ? Enemy(I(3)) : null;
                agent.Damage.ReceiveDamage(0, F(2), source!);
                Say($"slot {I(1)} health {agent.Damage.Health:0.#}/{agent.Damage.HealthMax:0.#} ({agent.Locomotion.m_currentStateEnum})");
                break;
            }
            case "synced":
            {
                // synced <enemy> <health>: on a peer, the host's health for the enemy arrives; at 0 it dies here too.
                var enemy = Enemy(I(1));
                enemy.Damage.ReceiveSetHealth(F(2));
                if (enemy.Damage.Health <= 0f) enemy.OnDead();
                SayEnemy(I(1), enemy);
                break;
            }
            case "door":
            {
                var door = Pick(Game.Doors, I(1), "door");
                var status = words.Length < 3 || words[2].Equals("open", StringComparison.OrdinalIgnoreCase) ? eDoorStatus.Open
                    : words[2].Equals("close", StringComparison.OrdinalIgnoreCase) ? eDoorStatus.Closed : Enum.Parse<eDoorStatus>(words[2], true);
                var state = new pDoorState { status = status };
                if (SNet.LocalPlayer != null) state.instigator.SetPlayer(SNet.LocalPlayer);
                door.OnSyncDoorStatusChange(state, false);
                Say($"door {I(1)} {door.LastStatus}");
                break;
            }
            case "terminal":
                Terminal(Pick(Game.Terminals, I(1), "terminal"), Rest(2));
                break;
            case "chat":
            {
                var from = SNet.Slots.GetPlayerInSlot(I(1)) ?? throw new ArgumentException("no player in slot " + I(1));
                PlayerChatManager.PostChatMessageLocaly(from, Rest(2));
                Say($"{from.NickName}: {Rest(2)}");
                break;
            }
            case "success":
            case "fail":
            case "leave":
                if (!Game.LevelOn) { Say("no level on"); break; }
                Game.End(command == "success" ? eGameStateName.ExpeditionSuccess : command == "fail" ? eGameStateName.ExpeditionFail : null);
                Say($"level ended ({command}); game state {GameStateManager.CurrentStateName}");
                break;
            case "frames":
            case "seconds":
                Game.Frames(command == "frames" ? I(1) : (int)MathF.Round(F(1) * 60f));
                Say($"frame {Time.frameCount}, {Time.unscaledTime:0.00} s");
                break;
            case "screen":
                foreach (var text in ForgeUI.UIKit.DescribeLines()) Console.WriteLine("  " + text);
                break;
            case "open":
                Say(ForgeUI.UIKit.OpenScreen(Rest(1)) ? "opened " + Rest(1) : "no screen " + Rest(1) + " can open now");
                break;
            case "close":
                ForgeUI.UIKit.CloseScreen();
                Say("menu screen closed");
                break;
            case "click":
            {
                int nth = 1;
                string label = Rest(1);
                if (words.Length > 2 && int.TryParse(words[^1], NumberStyles.None, Inv, out int n) && n >= 1)
                {
                    nth = n;
                    label = string.Join(' ', words[1..^1]);
                }
                bool clicked = ForgeUI.UIKit.Click(label, nth);
                Game.Frames(1);
                Say(clicked ? $"clicked {label}" + (nth > 1 ? $" ({nth})" : "") : $"nothing to click labelled {label}");
                break;
            }
            case "key":
            {
                bool bound = ForgeUI.UIKit.PressKey(Rest(1));
                Game.Frames(1);
                Say($"pressed {Rest(1)}" + (bound ? "" : " (no key action bound to it)"));
                break;
            }
            case "hold":
                ForgeUI.UIKit.HoldKey(Rest(1));
                Say("holding " + Rest(1));
                break;
            case "release":
                ForgeUI.UIKit.ReleaseKey(Rest(1));
                Say("released " + Rest(1));
                break;
            case "keys":
                foreach (var text in ForgeUI.UIKit.DescribeKeys().Split('\n')) Console.WriteLine("  " + text);
                break;
            case "control":
            case "probe":
                Control(words[1], words.Skip(2).ToArray(), command == "probe" ? typeof(ForgeReplay.ReplayProbe) : typeof(ForgeReplay.ReplayControl));
                break;
            case "note":
                // note <mod> <kind> [payload]: another mod writes a recording note through ForgeVisual.
                ForgeVisual.Recording.Note(words[1], words[2], Rest(3));
                Say($"note {words[1]} {words[2]} '{Rest(3)}'");
                break;
            case "sounds":
            {
                var played = ForgeAudio.AudioKit.Played;
                Say($"{played.Count - _soundsShown} sounds since last asked ({played.Count} in all)");
                for (int i = _soundsShown; i < played.Count; i++) Console.WriteLine("  " + played[i]);
                _soundsShown = played.Count;
                break;
            }
            case "effects":
            {
                var shown = ForgeVisual.Fx.Shown;
                Say($"{shown.Count - _effectsShown} effects since last asked ({shown.Count} in all)");
                for (int i = _effectsShown; i < shown.Count; i++) Console.WriteLine("  " + shown[i]);
                _effectsShown = shown.Count;
                break;
            }
            case "camera":
            {
                var lease = CameraLease.Current;
                var camera = Camera.main;
                Say($"camera at {camera.transform.position} looking {camera.transform.rotation * Vector3.forward}; "
                    + (lease == null ? "no lease (the game's camera)" : $"lease of {lease.Owner}: at {lease.Position} looking {lease.Rotation * Vector3.forward}"
                        + (lease.Focus is { } focus ? $" focus {focus}" : "") + $", {lease.Looks} looks"));
                break;
            }
            case "bodies":
                foreach (var text in ForgeReplay.ReplayControl.Inspect("bodies").Split('\n')) Console.WriteLine("  " + text);
                break;
            case "log":
            {
                var lines = BepInEx.Logging.ManualLogSource.Lines;
                int count = words.Length > 1 ? I(1) : 20;
                foreach (var text in lines.Skip(Math.Max(0, lines.Count - count))) Console.WriteLine("  " + text);
                break;
            }
            default:
                Say("error: unknown command " + words[0]);
                break;
        }
    }

    static void Say(string text) => Console.WriteLine("  " + text);

    static PlayerAgent Player(int slot) => Game.Agent(slot) ?? throw new ArgumentException("no player in the level in slot " + slot);

    static EnemyAgent Enemy(int id) => Game.EnemiesById.TryGetValue(id, out var enemy) ? enemy : throw new ArgumentException("no enemy " + id);

    static T Pick<T>(List<T> list, int n, string what) =>
        n >= 1 && n <= list.Count ? list[n - 1] : throw new ArgumentException($"no {what} {n} (the level has {list.Count})");

    static void SayEnemy(int id, EnemyAgent enemy) =>
        Say($"enemy {id} health {enemy.Damage.Health:0.#}/{enemy.Damage.HealthMax:0.#}{(enemy.Alive ? "" : ", dead")}");

    // A player at the terminal types a line: the terminal takes the player, receives the string and the command,
    // and echoes the line on its screen. EXIT lets the terminal go.
    static void Terminal(LG_ComputerTerminal terminal, string text)
    {
        var user = new SNetStructs.pPlayer();
        if (SNet.LocalPlayer != null) user.SetPlayer(SNet.LocalPlayer);
        LG_ComputerTerminalManager.DoChangeTerminalState(new LG_ComputerTerminalManager.pTerminalState
            { ID = terminal.SyncID, interactingPlayer = user, state = (int)TERM_State.Interacting });
        LG_ComputerTerminalManager.DoSendTerminalString(new LG_ComputerTerminalManager.pTerminalString
            { ID = terminal.SyncID, inputString = new pTerminalInputString { data = text } });
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string verb = parts.Length > 0 ? parts[0] : "";
        var command = verb.ToUpperInvariant() switch
        {
            "LIST" => TERM_Command.ListItems,
            "LOGS" => TERM_Command.ShowLogs,
            "READ" => TERM_Command.ReadLog,
            _ => Enum.TryParse<TERM_Command>(verb, true, out var named) ? named : TERM_Command.UniqueCommand,
        };
        terminal.m_command.ReceiveCommand(command, text, parts.Length > 1 ? parts[1] : "", parts.Length > 2 ? parts[2] : "");
        terminal.m_command.AddOutput(TerminalLineType.Normal, "> " + text);
        if (command == TERM_Command.Exit)
            LG_ComputerTerminalManager.DoChangeTerminalState(new LG_ComputerTerminalManager.pTerminalState
                { ID = terminal.SyncID, interactingPlayer = user, state = (int)TERM_State.Awake });
        Say($"terminal {terminal.SyncID} ({terminal.CurrentStateName}) took {command}: {text}");
    }

    // Calls a public static method of ForgeReplay.ReplayControl (or ReplayProbe) by name, the words turned into its parameters.
    static void Control(string name, string[] values, Type on)
    {
        var method = on.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault(m => m.GetParameters().Length >= values.Length && m.GetParameters().Skip(values.Length).All(p => p.HasDefaultValue));
        if (method == null)
        {
            Say("error: " + on.Name + " has no method " + name + " taking " + values.Length + " values; it has "
                + string.Join(", ", on.GetMethods(BindingFlags.Public | BindingFlags.Static).Select(m => m.Name).Distinct()));
            return;
        }
        var parameters = method.GetParameters();
        var call = new object?[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
            call[i] = i >= values.Length ? parameters[i].DefaultValue
                : parameters[i].ParameterType == typeof(bool) ? bool.Parse(values[i])
                : parameters[i].ParameterType.IsEnum ? Enum.Parse(parameters[i].ParameterType, values[i], true)
                : Convert.ChangeType(values[i], parameters[i].ParameterType, Inv);
        object? result;
        try { result = method.Invoke(null, call); }
        catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        if (result is System.Collections.IEnumerable items and not string)
            foreach (var item in items) Console.WriteLine("  " + item);
        else
            foreach (var text in (result?.ToString() ?? "(nothing)").Split('\n')) Console.WriteLine("  " + text);
    }
}
