// Stand-in for Unity Netcode for GameObjects (and Unity.Collections' Allocator).

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum LogLevel { Developer = 0, Normal = 1, Error = 2, Nothing = 3 }
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }
    public enum __RpcExecStage { None = 0, Send = 1, Execute = 2 }

    public class NetworkBehaviour : MonoBehaviour
    {
        public __RpcExecStage __rpc_exec_stage;
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => gameObject != null ? GetComponentInParent<NetworkObject>() : null;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        static ulong nextId = 1;
        public uint GlobalObjectIdHash;
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;
        IEnumerable<NetworkBehaviour> Behaviours => GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this);
        /// <summary>
        /// This stub spawns without checking that the manager is listening or is the server; the
        /// library throws in those cases. It hands out ids from a static counter that only ever
        /// increases.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            var spawned = NetworkManager.Singleton?.SpawnManager.SpawnedObjects;
            if (IsSpawned && spawned != null && spawned.TryGetValue(NetworkObjectId, out var cur) && ReferenceEquals(cur, this)) return;
            NetworkObjectId = nextId++; OwnerClientId = NetworkManager.ServerClientId; IsSpawned = true;
            if (spawned != null) spawned[NetworkObjectId] = this;
            foreach (var b in Behaviours.ToList()) b.OnNetworkSpawn();
        }
        /// <summary>
        /// Despawn has no server check here, whereas the library throws when it is called off the
        /// server.
        /// </summary>
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            foreach (var b in Behaviours.ToList()) b.OnNetworkDespawn();
            IsSpawned = false;
            var spawned = NetworkManager.Singleton?.SpawnManager.SpawnedObjects;
            if (spawned != null && spawned.TryGetValue(NetworkObjectId, out var cur) && ReferenceEquals(cur, this)) spawned.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }
        /// <summary>
        /// In this stub, ownership is only reassigned: there are no server or spawned checks and no
        /// ownership-change callbacks, unlike the library.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
    }

    public struct NetworkObjectReference
    {
        ulong id; NetworkObject obj;
        public ulong NetworkObjectId { get => id; set { id = value; obj = null; } }
        public NetworkObjectReference(NetworkObject networkObject) { obj = networkObject; id = networkObject != null ? networkObject.NetworkObjectId : 0; }
        public NetworkObjectReference(GameObject gameObject) : this(gameObject != null ? gameObject.GetComponent<NetworkObject>() : null) { }
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var nm = networkManager ?? NetworkManager.Singleton;
            if (nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var o)) networkObject = o;
            else if (obj != null) networkObject = obj;
            return networkObject != null;
        }
        public static implicit operator NetworkObject(NetworkObjectReference r) => r.TryGet(out var o) ? o : null;
        public static implicit operator NetworkObjectReference(NetworkObject o) => new NetworkObjectReference(o);
        public static implicit operator GameObject(NetworkObjectReference r) => r.TryGet(out var o) ? o.gameObject : null;
        public static implicit operator NetworkObjectReference(GameObject g) => new NetworkObjectReference(g);
    }

    public class NetworkVariable<T>
    {
        T value;
        public NetworkVariable(T value = default) { this.value = value; }
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        public T Value { get => value; set { if (EqualityComparer<T>.Default.Equals(this.value, value)) return; var old = this.value; this.value = value; OnValueChanged?.Invoke(old, value); } }
    }

    public class NetworkClient
    {
        public ulong ClientId;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public LogLevel LogLevel = LogLevel.Normal;
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        readonly List<ulong> clientIds = new List<ulong>();
        readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        public IReadOnlyList<ulong> ConnectedClientsIds => clientIds.ToList();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        void Awake() { Singleton = this; CustomMessagingManager = new CustomMessagingManager(this); }
        void OnDestroy() { if (Singleton == this) Singleton = null; }

        // Stand-in drivers: start as host / as client id `id`, connect and disconnect other clients.
        public bool StartHost()
        {
            // Every flag and the host's own connect callback are set at once here; the library
            // raises them only after its transport has started.
            IsServer = IsHost = IsClient = IsListening = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            AddClient(ServerClientId);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }
        public bool StartClient() => StartClient(1);
        /// <summary>
        /// The client is connected the moment this returns, and the connect callback fires
        /// synchronously. In the library, connection happens later through the transport.
        /// </summary>
        public bool StartClient(ulong id)
        {
            IsServer = IsHost = false; IsClient = IsListening = IsConnectedClient = true;
            LocalClientId = id;
            AddClient(ServerClientId); AddClient(id);
            OnClientConnectedCallback?.Invoke(id);
            return true;
        }
        public void ConnectClient(ulong id) { AddClient(id); OnClientConnectedCallback?.Invoke(id); }
        /// <summary>
        /// This stub needs no server role to disconnect, while the library throws on a client.
        /// </summary>
        public void DisconnectClient(ulong clientId)
        {
            if (!clients.ContainsKey(clientId)) return;
            clientIds.Remove(clientId); clients.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }
        /// <summary>
        /// The reason is dropped in this stub; the library passes it to the disconnected client.
        /// </summary>
        public void DisconnectClient(ulong clientId, string reason) => DisconnectClient(clientId);
        void AddClient(ulong id) { if (clients.ContainsKey(id)) return; clientIds.Add(id); clients[id] = new NetworkClient { ClientId = id }; }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        public class SentMessage
        {
            public string Name; public ulong[] Targets; public byte[] Data; public NetworkDelivery Delivery; public ulong Sender;
            public FastBufferReader Reader() => new FastBufferReader(Data, Allocator.Temp);
        }
        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        public readonly List<SentMessage> Sent = new List<SentMessage>();
        public CustomMessagingManager(NetworkManager manager) { this.manager = manager; }
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Send(messageName, new[] { clientId }, messageStream, networkDelivery);
        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Send(messageName, clientIds.ToArray(), messageStream, networkDelivery);
        // A server's broadcast goes to every connected client, the host's own included; a client's goes to the server.
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Send(messageName, manager != null && manager.IsServer ? manager.ConnectedClientsIds.ToArray() : new[] { NetworkManager.ServerClientId }, messageStream, networkDelivery);
        // On a host, a message to its own id runs its own handler at once, with its id as sender; the other targets are recorded.
        void Send(string name, ulong[] targets, FastBufferWriter w, NetworkDelivery d)
        {
            ulong me = manager != null ? manager.LocalClientId : 0;
            bool self = manager != null && manager.IsHost && targets.Contains(me);
            Sent.Add(new SentMessage { Name = name, Targets = self ? targets.Where(i => i != me).ToArray() : targets, Data = w.ToArray(), Delivery = d, Sender = me });
            if (self) Deliver(name, me, w.ToArray());
        }
        // Stand-in: delivers a named message from a client id (another client, or the host itself from Send) to the handler registered here; false if none.
        public bool Deliver(string name, ulong senderClientId, byte[] data)
        {
            if (!handlers.TryGetValue(name, out var h)) return false;
            h(senderClientId, new FastBufferReader(data ?? Array.Empty<byte>(), Allocator.Temp));
            return true;
        }
        public bool Deliver(string name, ulong senderClientId, FastBufferWriter writer) => Deliver(name, senderClientId, writer.ToArray());
    }

    public struct FastBufferWriter : IDisposable
    {
        sealed class Buf { public byte[] data; public int pos, len, max; }
        Buf b;
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            // The allocator is ignored here and a managed array is used; the library allocates
            // native memory with it.
            b = new Buf { data = new byte[Math.Max(size, 0)], max = maxSize < size ? size : maxSize };
        }
        public bool IsInitialized => b != null;
        public int Position => b.pos;
        public int Length => Math.Max(b.len, b.pos);
        public int Capacity => b.data.Length;
        /// <summary>
        /// Dispose does nothing in this stub, whereas the library frees the writer's native buffer.
        /// </summary>
        public void Dispose() { }
        public byte[] ToArray() { var r = new byte[Length]; Array.Copy(b.data, r, r.Length); return r; }
        void Grow(int need)
        {
            if (need > b.max) throw new OverflowException("Writing past the end of the buffer");
            if (need > b.data.Length) Array.Resize(ref b.data, Math.Min(b.max, Math.Max(need, b.data.Length * 2)));
        }
        Span<byte> Take(int n) { Grow(b.pos + n); var s = new Span<byte>(b.data, b.pos, n); b.pos += n; return s; }
        public void WriteByteSafe(byte value) => Take(1)[0] = value;
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s ??= "";
            WriteValueSafe((uint)s.Length);
            if (oneByteChars) foreach (char c in s) WriteByteSafe((byte)c);
            else foreach (char c in s) WriteValueSafe(c);
        }
        public void WriteValue(string s, bool oneByteChars = false) => WriteValueSafe(s, oneByteChars);
        // Strings: uint length + UTF-16 (or one-byte) chars; arrays: int length + items; unmanaged values: raw bytes.
        public void WriteValueSafe<T>(in T value) where T : unmanaged => Unsafe.WriteUnaligned(ref Take(Unsafe.SizeOf<T>())[0], value);
        public void WriteValue<T>(in T value) where T : unmanaged => WriteValueSafe(in value);
        public void WriteValueSafe<T>(T[] value) where T : unmanaged { WriteValueSafe(value?.Length ?? 0); foreach (var v in value ?? Array.Empty<T>()) WriteValueSafe(in v); }
        public void WriteValue<T>(T[] value) where T : unmanaged => WriteValueSafe(value);
    }

    public struct FastBufferReader : IDisposable
    {
        sealed class Buf { public byte[] data; public int pos; }
        Buf b;
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            int n = length < 0 ? buffer.Length - offset : length;
            b = new Buf { data = new byte[n] };
            Array.Copy(buffer, offset, b.data, 0, n);
        }
        public FastBufferReader(ArraySegment<byte> buffer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(buffer.ToArray(), copyAllocator, length, offset) { }
        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), copyAllocator, length, offset) { }
        public bool IsInitialized => b != null;
        public int Position => b.pos;
        public int Length => b.data.Length;
        /// <summary>
        /// Dispose is empty here, unlike the library, which releases the reader's native copy.
        /// </summary>
        public void Dispose() { }
        public byte[] ToArray() => (byte[])b.data.Clone();
        ReadOnlySpan<byte> Take(int n)
        {
            if (n < 0 || b.pos + n > Length) throw new OverflowException("Reading past the end of the buffer");
            var s = new ReadOnlySpan<byte>(b.data, b.pos, n); b.pos += n; return s;
        }
        public void ReadByteSafe(out byte value) => value = Take(1)[0];
        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint n);
            if (n > (uint)(Length - b.pos)) throw new OverflowException("Reading past the end of the buffer");
            var sb = new StringBuilder((int)n);
            for (uint i = 0; i < n; i++)
            {
                if (oneByteChars) { ReadByteSafe(out byte c); sb.Append((char)c); }
                else { ReadValueSafe(out char c); sb.Append(c); }
            }
            s = sb.ToString();
        }
        public void ReadValue(out string s, bool oneByteChars = false) => ReadValueSafe(out s, oneByteChars);
        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = Unsafe.ReadUnaligned<T>(ref MemoryMarshal.GetReference(Take(Unsafe.SizeOf<T>())));
        public void ReadValue<T>(out T value) where T : unmanaged => ReadValueSafe(out value);
        public void ReadValueSafe<T>(out T[] value) where T : unmanaged
        {
            ReadValueSafe(out int n);
            if (n < 0 || n > Length - b.pos) throw new OverflowException("Reading past the end of the buffer");
            value = new T[n];
            for (int i = 0; i < n; i++) ReadValueSafe(out value[i]);
        }
        public void ReadValue<T>(out T[] value) where T : unmanaged => ReadValueSafe(out value);
    }

    public enum NetworkPrefabOverride { None, Prefab, Hash }

    public class NetworkPrefab
    {
        public NetworkPrefabOverride Override;
        public GameObject Prefab;
        public uint SourcePrefabGlobalObjectIdHash => Prefab != null && Prefab.TryGetComponent(out NetworkObject no) ? no.GlobalObjectIdHash : 0;
    }

    public class NetworkPrefabs
    {
        readonly List<NetworkPrefab> prefabs = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => prefabs;
        public Dictionary<uint, NetworkPrefab> NetworkPrefabOverrideLinks = new Dictionary<uint, NetworkPrefab>();
        public void Add(NetworkPrefab networkPrefab) { if (AddPrefabRegistration(networkPrefab)) prefabs.Add(networkPrefab); }
        // Patched by src: registers the prefab under its source hash; false (logged like the library) when the hash is taken.
        public bool AddPrefabRegistration(NetworkPrefab networkPrefab)
        {
            if (networkPrefab == null) return false;
            var hash = networkPrefab.SourcePrefabGlobalObjectIdHash;
            if (NetworkPrefabOverrideLinks.ContainsKey(hash)) { Debug.LogError($"{nameof(NetworkPrefab)} ({hash}) has a duplicate {nameof(NetworkObject.GlobalObjectIdHash)} source entry value"); return false; }
            NetworkPrefabOverrideLinks[hash] = networkPrefab;
            return true;
        }
    }
}

namespace Unity.Netcode.Components
{
    /// <summary>
    /// This stub has no body, so it syncs no position, rotation or scale, unlike the library
    /// component.
    /// </summary>
    public class NetworkTransform : NetworkBehaviour { }
}
