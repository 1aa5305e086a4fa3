// Stand-in for Photon PUN 2 (PhotonUnityNetworking and Photon.Realtime), which no registry
// serves: the view's ownership and the room player's master-client flag, as plain values.
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public string UserId { get; set; } = string.Empty;
        public bool IsMasterClient { get; set; }
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public bool IsMine { get; set; }
        public Photon.Realtime.Player Owner { get; set; }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
