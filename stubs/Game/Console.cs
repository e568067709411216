// Stand-in for the game's console: commands registered by name, cheats behind `devcommands`, and
// the `spawn` cheat that places a prefab before the player. Answers are printed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat, IsNetwork, OnlyServer;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false)
        {
            Command = command;
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            commands[command] = this;
        }

        internal void Run(ConsoleEventArgs args) => action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    internal static Terminal instance;
    private static bool s_cheat;

    private void Awake()
    {
        instance = this;
        _ = new ConsoleCommand("devcommands", "Toggle cheats", args =>
        {
            s_cheat = !s_cheat;
            args.Context.AddString("Dev commands: " + s_cheat);
        });
        _ = new ConsoleCommand("spawn", "spawn NAME: place a prefab before you", args =>
        {
            var player = Player.m_localPlayer;
            // Only the name is read; words after it, such as the game's amount and level, are
            // ignored here.
            var prefab = args.Args.Length > 1 && ZNetScene.instance ? ZNetScene.instance.GetPrefab(args.Args[1]) : null;
            if (!player || !prefab) { args.Context.AddString("Missing object " + (args.Args.Length > 1 ? args.Args[1] : "")); return; }
            var forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            var position = player.transform.position + forward * 2f;
            if (Physics.Raycast(position + Vector3.up * 5f, Vector3.down, out var hit, 50f, LayerMask.GetMask("terrain", "static_solid", "piece"), QueryTriggerInteraction.Ignore))
                position.y = hit.point.y;
            Instantiate(prefab, position, Quaternion.LookRotation(forward));
            args.Context.AddString("Spawning object " + prefab.name);
        }, true);
    }

    /// <summary>
    /// Text goes to Engine.Print rather than into a console window on screen.
    /// </summary>
    public void AddString(string text) => Engine.Print(text);

    /// <summary>Runs a typed line: the first word names the command.</summary>
    internal void TryRunCommand(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        if (!commands.TryGetValue(parts[0], out var command)) { AddString("Unknown command " + parts[0]); return; }
        if (command.IsCheat && !s_cheat) { AddString("Cheats are not enabled: type devcommands first."); return; }
        // IsNetwork is never read, so such commands run on this peer instead of being forwarded to
        // the server as in the game.
        if (command.OnlyServer && !(ZNet.instance && ZNet.instance.IsServer())) { AddString("Only the server can run " + parts[0] + "."); return; }
        try { command.Run(new ConsoleEventArgs { Args = parts, FullLine = line, Context = this }); }
        catch (Exception e) { Engine.LogException(e); }
    }
}
