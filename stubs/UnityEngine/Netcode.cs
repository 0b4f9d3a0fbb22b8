// Stand-in for Unity Netcode for GameObjects.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour { }
    public class NetworkManager : MonoBehaviour { }
    public struct NetworkObjectReference { }
    public class CustomMessagingManager { }
    public struct FastBufferWriter { }
    public class NetworkPrefab { }
    public class NetworkPrefabs { }
}
