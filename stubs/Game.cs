// Stand-in for the game's own classes: only the members QuotaReward.cs calls. Whoever plays the
// game's part creates each object and sets it as its class's Instance.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public int timesFulfilledQuota;
    public int daysUntilDeadline;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public bool isHostingGame;
    public string currentSaveFileName;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : Unity.Netcode.NetworkBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerDead;
        public int health;

        // Not inlined, so that a call always passes through a Harmony patch.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber)
        {
            health -= damageNumber;
            if (health <= 0)
                isPlayerDead = true;
        }
    }
}
