// The example host: plays BepInEx's part (config path, chainloader) and the game's (the stand-in
// scene, the player's input, the server and the other peer), then runs one command a line from
// standard input. It only calls the stand-ins, never the plug-in's classes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

internal static class Program
{
    /// <summary>
    /// One frame covers a tenth of a second, which is why "wait" multiplies its seconds by 10 to
    /// get a frame count.
    /// </summary>
    private const float FrameSeconds = 0.1f;
    private static int _rooms;
    /// <summary>
    /// The other peer's ID. Join keys the host's synced levels under it, and Stats reads the peer's
    /// levels back under it.
    /// </summary>
    private const string PeerSteamID = "76561190000000002";
    // What the other peer's copy of the plug-in publishes (see src/UpgradeMultiplayerSync.cs).
    private const string PeerLevelsKey = "repoSkillTreeLevelsV1";
    /// <summary>
    /// Room property under which Join publishes the run's origin, with PeerOriginNewGame as its
    /// value.
    /// </summary>
    private const string PeerOriginKey = "repoSkillTreeSaveOriginV1";
    /// <summary>
    /// Written to slot 0 of every published levels array, ahead of the levels themselves.
    /// </summary>
    private const int PeerProtocolVersion = 1;
    private const int PeerOriginNewGame = 1;
    /// <summary>
    /// The order matters: Join pairs entry i with the level given as words[i + 1], so "join 3 2"
    /// gives the host health 3 and stamina 2. This matches the slots PublishPeerLevels fills from
    /// the same words.
    /// </summary>
    private static readonly string[] UpgradeDictionaries =
    {
        "playerUpgradeHealth", "playerUpgradeStamina", "playerUpgradeStrength", "playerUpgradeRange",
        "playerUpgradeCrouchRest", "playerUpgradeSpeed", "playerUpgradeExtraJump", "playerUpgradeMapPlayerCount"
    };

    private static int Main(string[] args)
    {
        // The first argument, if any, is the config folder; otherwise BepInEx/config, relative to
        // the working directory, is used.
        Start(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));

        string line;
        // Reads until standard input ends, skipping blank lines and lines starting with #. Only
        // "quit" makes Run return false and stop the loop early.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            if (!Run(line)) break;
        }
        return 0;
    }

    /// <summary>BepInEx's and the game's start: config path, the scene, the plug-in, then Main.</summary>
    internal static void Start(string configPath)
    {
        Paths.ConfigPath = configPath;
        GameStandIn.Boot();
        Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "REPOModSkillTree.dll")));
        GameStandIn.OpenMainMenu();
    }

    /// <summary>Runs one command line; false after quit.</summary>
    internal static bool Run(string line)
    {
        // Each command is echoed first, so every block of output in the transcript follows the
        // command that produced it.
        Console.WriteLine("> " + line);
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // rest is everything after the command word, so a name with spaces survives: "click Menu
        // Button - Quit" gives "Menu Button - Quit".
        string rest = line.Substring(words[0].Length).Trim();
        switch (words[0])
        {
            case "wait":
                // Seconds are parsed as a decimal and rounded half away from zero, so "wait 0.25"
                // gives 2.5 and then 3 frames, and "wait 1" gives exactly 10. A negative value
                // runs no frames.
                int frames = (int)Math.Round(decimal.Parse(rest, CultureInfo.InvariantCulture) * 10m, MidpointRounding.AwayFromZero);
                for (int i = 0; i < frames; i++) Frame();
                break;
            case "screen": ShowScreen(); break;
            case "hover":
            case "click":
                // Nothing is pressed when no active object has that name. Hover only moves the
                // pointer and runs one frame so the hover can register. Click presses in one frame
                // and releases in the next, so the press and the release never share a frame.
                if (!MoveMouseTo(rest)) break;
                if (words[0] == "hover")
                {
                    Frame();
                    break;
                }
                Mouse.current.Press();
                Frame();
                Mouse.current.Release();
                Frame();
                break;
            case "newgame": LevelCommand(GameStandIn.NewGame); break;
            case "loadgame":
                // This only warns. The load still runs: with no such save, StatsManager.LoadGame
                // changes nothing and RunStart continues at the current floor count.
                if (!StatsManager.instance.SaveFileExists(StatsManager.instance.saveFileCurrent))
                    Console.WriteLine("  [game] there is no saved game to load in this process");
                LevelCommand(GameStandIn.LoadGame);
                break;
            case "menu": LevelCommand(GameStandIn.OpenMainMenu); break;
            case "tutorial": LevelCommand(GameStandIn.StartTutorial); break;
            case "extract":
                // Needs exactly a goal and a surplus; "extract 1000 250" sets the haul goal to
                // 1000 and brings in 1250.
                if (words.Length != 3) return Usage("extract GOAL SURPLUS");
                if (!GameStandIn.Extract(int.Parse(words[1], CultureInfo.InvariantCulture), int.Parse(words[2], CultureInfo.InvariantCulture)))
                    Console.WriteLine("  [game] no open extraction point here");
                Frame();
                break;
            case "complete": LevelCommand(() => GameStandIn.EndLevel(true, false)); break;
            case "fail": LevelCommand(() => GameStandIn.EndLevel(false, true)); break;
            case "item":
                if (!GameStandIn.UseUpgradeItem(rest))
                    return Usage("item health|stamina|strength|range|crouchrest|speed|extrajump");
                break;
            case "host":
                // The true argument marks the local player as the one hosting (Join passes false),
                // and the first player returned is used as the peer.
                Player peer = PhotonNetwork.EnterRoom("STAND-IN ROOM " + ++_rooms, GameStandIn.LocalSteamID, true, PeerSteamID)[0];
                // "host nomod" publishes nothing, leaving the peer without the plug-in's levels;
                // "host 3 1" publishes [1, 3, 1].
                if (rest != "nomod") PublishPeerLevels(peer, words);
                Frame();
                break;
            case "join":
                Join(words);
                break;
            case "leave": LevelCommand(() => PhotonNetwork.LeaveRoom()); break;
            case "stats": Stats(); break;
            case "quit":
                // Destroying the manager object removes the plug-in's components. One more frame
                // runs so the destruction takes effect before the loop ends.
                UnityEngine.Object.Destroy(Chainloader.ManagerObject);
                Frame();
                return false;
            default:
                Console.WriteLine("  unknown command: " + words[0]);
                break;
        }
        return true;
    }

    /// <summary>
    /// Always returns true: a malformed command prints its usage and the next line is still read.
    /// </summary>
    private static bool Usage(string usage)
    {
        Console.WriteLine("  usage: " + usage);
        return true;
    }

    private static void Frame() => StandInPlayerLoop.RunFrame(FrameSeconds);

    /// <summary>A level change, then one frame in which the new level starts.</summary>
    private static void LevelCommand(Action action)
    {
        action();
        Frame();
        RunManager run = RunManager.instance;
        Console.WriteLine($"  [game] {run.levelCurrent.name}, floors completed {run.levelsCompleted}" +
                          (PhotonNetwork.InRoom ? (PhotonNetwork.IsMasterClient ? ", hosting" : ", guest") : string.Empty));
    }

    /// <summary>The other peer's plug-in publishes its levels: [protocol, 8 levels] (any count given is sent as is).</summary>
    private static void PublishPeerLevels(Player peer, string[] words)
    {
        // Slot 0 would hold the command word, so it carries the protocol version instead: "host 2
        // 0 1" sends [1, 2, 0, 1]. Fewer or more than eight levels are sent as given.
        var report = new int[words.Length];
        report[0] = PeerProtocolVersion;
        for (int i = 1; i < words.Length; i++) report[i] = int.Parse(words[i], CultureInfo.InvariantCulture);
        peer.SetCustomProperties(new Hashtable { { PeerLevelsKey, report } });
    }

    /// <summary>
    /// Joins the other peer's room as a guest. The host (with the plug-in unless "nomod") publishes
    /// its levels and a new-game origin and starts its run on the first level; its stats arrive a
    /// second later (after the guest's player has spawned).
    /// </summary>
    private static void Join(string[] words)
    {
        Player host = PhotonNetwork.EnterRoom("STAND-IN ROOM " + ++_rooms, GameStandIn.LocalSteamID, false, PeerSteamID)[0];
        // "nomod" counts only as the sole argument; in any other position int.Parse meets it.
        bool mod = !(words.Length == 2 && words[1] == "nomod");
        if (mod)
        {
            PublishPeerLevels(host, words);
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { PeerOriginKey, PeerOriginNewGame } });
        }
        // The host's first-level update arrives before the stats, as UpdateLevelRPC coming from
        // the master client.
        GameStandIn.MasterStartsRun(0);
        // Ten frames, one second at FrameSeconds, pass before the stats arrive, giving the guest's
        // avatar time to spawn and run its late start.
        for (int i = 0; i < 10; i++) Frame();
        var stats = new SortedDictionary<string, Dictionary<string, int>>();
        for (int i = 0; i < UpgradeDictionaries.Length; i++)
        {
            // Levels not given, and every level under "nomod", are 0; "join 3" gives the host
            // health 3 and 0 elsewhere. The local player always gets 0.
            int hostLevel = mod && i + 1 < words.Length ? int.Parse(words[i + 1], CultureInfo.InvariantCulture) : 0;
            stats[UpgradeDictionaries[i]] = new Dictionary<string, int> { { PeerSteamID, hostLevel }, { GameStandIn.LocalSteamID, 0 } };
        }
        // Passing true as the final chunk is what sets statsSynced, which Stats then reports.
        PunManager.instance.ReceiveSyncData(stats, true);
        Frame();
        Console.WriteLine($"  [game] {RunManager.instance.levelCurrent.name}, floors completed {RunManager.instance.levelsCompleted}, guest");
    }

    private static void Stats()
    {
        StatsManager stats = StatsManager.instance;
        Console.WriteLine("  " + Levels(GameStandIn.LocalSteamID));
        PlayerAvatar avatar = PlayerAvatar.instance;
        // SetRunLevel clears PlayerAvatar.instance, so in the main menu there is no avatar and the
        // line reads "no player".
        string hp = avatar != null ? $"max HP {avatar.GetPlayerHealth().MaxHealth}, HP {avatar.GetPlayerHealth().Health}" : "no player";
        Console.WriteLine($"  {hp}; floors completed {RunManager.instance.levelsCompleted}; {RunManager.instance.levelCurrent.name}");
        // The peer's levels, the sync flag and the push count are printed only while in a room.
        if (PhotonNetwork.InRoom)
            Console.WriteLine($"  peer {Levels(PeerSteamID)}; stats synced {stats.statsSynced}; " +
                              $"pushes {PunManager.instance.syncAllDictionariesDeltaCount}");
    }

    private static string Levels(string steamID)
    {
        StatsManager stats = StatsManager.instance;
        // A player with no entry in a dictionary counts as level 0.
        int Of(Dictionary<string, int> d) => d.TryGetValue(steamID, out int v) ? v : 0;
        return $"health {Of(stats.playerUpgradeHealth)}, stamina {Of(stats.playerUpgradeStamina)}, " +
               $"strength {Of(stats.playerUpgradeStrength)}, range {Of(stats.playerUpgradeRange)}, " +
               $"crouch rest {Of(stats.playerUpgradeCrouchRest)}, speed {Of(stats.playerUpgradeSpeed)}, " +
               $"extra jump {Of(stats.playerUpgradeExtraJump)}, map player count {Of(stats.playerUpgradeMapPlayerCount)}";
    }

    /// <summary>Active texts under the canvases with their effective alpha, then this frame's GUI boxes.</summary>
    private static void ShowScreen()
    {
        foreach (Canvas canvas in Resources.FindObjectsOfTypeAll<Canvas>())
        {
            // Only active root canvases are walked; inactive children are skipped by
            // GetComponentsInChildren(false).
            if (canvas == null || canvas.transform.parent != null || !canvas.gameObject.activeInHierarchy) continue;
            foreach (TMP_Text text in canvas.GetComponentsInChildren<TMP_Text>(false))
            {
                if (string.IsNullOrEmpty(text.text) || !text.isActiveAndEnabled) continue;
                float alpha = 1f;
                // The effective alpha multiplies every CanvasGroup from the text up to the root: a
                // text under groups at 0.5 and 0.5 shows 0.25.
                for (Transform t = text.transform; t != null; t = t.parent)
                {
                    CanvasGroup group = t.GetComponent<CanvasGroup>();
                    if (group != null) alpha *= group.alpha;
                }
                // Newlines are escaped so that each text prints on one line, next to its object's
                // name.
                Console.WriteLine($"  \"{text.text.Replace("\n", "\\n")}\" alpha {alpha.ToString("0.##", CultureInfo.InvariantCulture)} ({text.name})");
            }
        }
        // The GUI boxes drawn in the last frame are listed after the canvas texts.
        foreach ((Rect position, string text) in StandInPlayerLoop.GuiBoxes)
            Console.WriteLine($"  GUI box \"{text}\" at {position}");
    }

    private static bool MoveMouseTo(string name)
    {
        foreach (RectTransform rect in Resources.FindObjectsOfTypeAll<RectTransform>())
        {
            // The first active object with the exact name wins. Copies under inactive parents,
            // such as the page templates, are skipped.
            if (rect == null || rect.name != name || !rect.gameObject.activeInHierarchy) continue;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // The centre is the midpoint of the bottom-left and top-right world corners.
            // Offsetting it by (960, 540) gives the pointer's screen position, so a centre at
            // (-840, 60) puts the pointer at (120, 600).
            Vector3 centre = (corners[0] + corners[2]) * 0.5f;
            Mouse.current.screenPosition = new Vector2(centre.x + 960f, centre.y + 540f);
            return true;
        }
        Console.WriteLine("  no active object named " + name);
        return false;
    }
}
