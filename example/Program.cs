// Plays the mod loader's, the engine's and the game's part: loads QuotaReward, then runs one frame
// for each command read from standard input and prints the local player's health.
using System.Globalization;
using System.Reflection;
using GameNetcodeStuff;
using LethalNetworkAPI;
using UnityEngine;

// Sets up the singletons the mod reads before Awake. The game is hosting on slot "Save1", with a
// fresh TimeOfDay and an owned local player at 100 health.
GameNetworkManager.Instance = new GameNetworkManager { isHostingGame = true, currentSaveFileName = "Save1" };
TimeOfDay.Instance = new TimeOfDay();
var player = new PlayerControllerB { playerClientId = 0, health = 100, IsOwner = true };
StartOfRound.Instance = new StartOfRound { localPlayerController = player };

var mod = new QuotaReward();
// Awake, Update and OnGUI are non-public instance methods, so they are reached by reflection, as
// the engine would call them.
void Call(string method) =>
    typeof(QuotaReward).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mod, null);
Call("Awake");

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    // A missing argument becomes "". That fails both number parses and the slot guard, so any
    // command that needs an argument falls through to default.
    string argument = words.Length > 1 ? words[1] : "";
    bool number = int.TryParse(argument, out int n);
    switch (words[0])
    {
        case "host": GameNetworkManager.Instance.isHostingGame = true; break;
        case "client": GameNetworkManager.Instance.isHostingGame = false; break;
        case "id" when number && n >= 0: player.playerClientId = (ulong)n; break;
        case "slot" when argument != "": GameNetworkManager.Instance.currentSaveFileName = argument; break;
        case "quota" when number: TimeOfDay.Instance.timesFulfilledQuota = n; break;
        case "day" when number: TimeOfDay.Instance.daysUntilDeadline = n; break;
        case "hostmax" when number: LNetworkVariable<int>.Connect("QuotaReward_HostShieldMax").Value = n; break;
        case "damage" when number: player.DamagePlayer(n); break;
        case "pause": Time.timeScale = 0f; break;
        case "resume": Time.timeScale = 1f; break;
        // Parsed with the invariant culture, so "0.5" reads the same under any locale. Time only
        // moves forward through this command.
        case "wait" when float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out float s):
            Time.time += s;
            break;
        default:
            Console.WriteLine($"[example] skipped, unknown command or unreadable number: {line}");
            // continue skips the frame, so an unreadable line changes nothing and prints no
            // health.
            continue;
    }
    // Every accepted command, even one that only changes a setting, is followed by one frame, with
    // Update before OnGUI.
    Call("Update");
    Call("OnGUI");
    Console.WriteLine($"health: {player.health}");
}
