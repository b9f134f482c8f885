// Stand-in for Unity Netcode for GameObjects: only what QuotaReward.cs reads of a networked object.
namespace Unity.Netcode
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        // The game's network layer sets this; here whoever builds the object does.
        public bool IsOwner { get; set; }
    }
}
