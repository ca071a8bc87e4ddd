// Stand-in for Unity Netcode for GameObjects: a host and its clients in separate processes on this
// machine's loopback. Named messages go both ways and arrive in order on the receiver's next frame;
// objects the host spawns or despawns are made or destroyed on every client with the same id.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public enum NetworkDelivery
{
    ReliableFragmentedSequenced
}

public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

public sealed class FastBufferWriter : IDisposable
{
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;

    /// <summary>
    /// The size and allocator are ignored here and the buffer grows as needed. Netcode's writer has
    /// a fixed capacity by default, and its WriteValueSafe throws when a value does not fit.
    /// </summary>
    public FastBufferWriter(int size, Allocator allocator)
    {
        writer = new BinaryWriter(stream, Encoding.UTF8);
    }

    public static int GetWriteSize(string value) => sizeof(int) + Encoding.UTF8.GetByteCount(value);

    public void WriteValueSafe(string value) => writer.Write(value);

    public byte[] ToArray() => stream.ToArray();

    public void Dispose() => writer.Dispose();
}

public sealed class FastBufferReader
{
    private readonly BinaryReader reader;

    public FastBufferReader(byte[] buffer, Allocator allocator)
    {
        reader = new BinaryReader(new MemoryStream(buffer), Encoding.UTF8);
    }

    // Throws when the payload holds no string, as the real reader does past its end.
    public void ReadValueSafe(out string value) => value = reader.ReadString();
}

public sealed class CustomMessagingManager
{
    private readonly NetworkManager manager;
    private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

    internal CustomMessagingManager(NetworkManager manager)
    {
        this.manager = manager;
    }

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery) =>
        manager.Send(clientId, w =>
        {
            w.Write(NetworkManager.NamedFrame);
            w.Write(messageName);
            byte[] payload = messageStream.ToArray();
            w.Write(payload.Length);
            w.Write(payload);
        });

    internal void Receive(string name, ulong senderClientId, byte[] payload)
    {
        if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(senderClientId, new FastBufferReader(payload, Allocator.Temp));
    }
}

public sealed class NetworkSpawnManager
{
    public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
}

public sealed class NetworkManager : MonoBehaviour
{
    public const ulong ServerClientId = 0;
    internal const byte WelcomeFrame = 1;
    internal const byte NamedFrame = 2;
    internal const byte SpawnFrame = 3;
    internal const byte DespawnFrame = 4;

    private readonly List<ulong> connectedClientsIds = new List<ulong>();
    private readonly Dictionary<ulong, TcpClient> peers = new Dictionary<ulong, TcpClient>();
    private readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();
    private readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
    private TcpListener listener;
    private ulong nextClientId = 1;
    private ulong nextObjectId = 1;

    /// <summary>
    /// The address the host listens on and clients connect to: this machine's loopback unless the
    /// host sets another before it starts.
    /// </summary>
    public string Address = "127.0.0.1";

    /// <summary>
    /// The port; a host started on 0 takes a free one and puts it here.
    /// </summary>
    public int Port = 7777;

    public static NetworkManager Singleton { get; private set; }
    public bool IsServer { get; private set; }
    public ulong LocalClientId { get; private set; }
    public IReadOnlyList<ulong> ConnectedClientsIds => connectedClientsIds;
    public CustomMessagingManager CustomMessagingManager { get; private set; }
    public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

    private void Awake()
    {
        Singleton = this;
    }

    // Messages that came in since the last frame are handled first thing in this one.
    private void Update()
    {
        while (inbox.TryDequeue(out Action received)) received();
    }

    /// <summary>
    /// The stub overwrites the hash with one computed from the prefab's name, so two prefabs with
    /// the same name share one entry; in Netcode the hash comes with the prefab, and registering it
    /// does not change it.
    /// </summary>
    public void AddNetworkPrefab(GameObject prefab)
    {
        NetworkObject networkObject = prefab.GetComponent<NetworkObject>();
        networkObject.GlobalObjectIdHash = (uint)prefab.name.Aggregate(17, (hash, c) => hash * 31 + c);
        prefabs[networkObject.GlobalObjectIdHash] = prefab;
    }

    public bool StartHost()
    {
        // In this stub a port that is already taken makes listener.Start throw, whereas Netcode's
        // StartHost reports a transport that fails to start by returning false.
        listener = new TcpListener(IPAddress.Parse(Address), Port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        IsServer = true;
        connectedClientsIds.Add(ServerClientId);
        CustomMessagingManager = new CustomMessagingManager(this);
        SpawnSceneObjects();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    inbox.Enqueue(() => Accept(client));
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                // The listener was stopped.
            }
        }) { IsBackground = true }.Start();
        return true;
    }

    /// <summary>
    /// This stub connects right here and returns false when the connection is refused. Netcode's
    /// StartClient returns before any connection is made and reports a failed connection later.
    /// </summary>
    public bool StartClient()
    {
        TcpClient client = new TcpClient();
        try
        {
            client.Connect(Address, Port);
        }
        catch (SocketException)
        {
            return false;
        }
        CustomMessagingManager = new CustomMessagingManager(this);
        peers[ServerClientId] = client;
        Listen(ServerClientId, client);
        return true;
    }

    public void Shutdown()
    {
        listener?.Stop();
        foreach (TcpClient peer in peers.Values) peer.Close();
        peers.Clear();
        connectedClientsIds.Clear();
        SpawnManager.SpawnedObjects.Clear();
        IsServer = false;
    }

    // The scene's own network objects are spawned where they stand, in the order they were made,
    // so a host and its clients built from the same scene give them the same ids.
    void SpawnSceneObjects()
    {
        foreach (NetworkObject networkObject in FindObjectsOfType<NetworkObject>())
        {
            networkObject.NetworkObjectId = nextObjectId++;
            SpawnManager.SpawnedObjects[networkObject.NetworkObjectId] = networkObject;
        }
    }

    void Accept(TcpClient client)
    {
        ulong clientId = nextClientId++;
        peers[clientId] = client;
        connectedClientsIds.Add(clientId);
        Send(clientId, w =>
        {
            w.Write(WelcomeFrame);
            w.Write(clientId);
        });
        foreach (NetworkObject spawned in SpawnManager.SpawnedObjects.Values.Where(o => o.GlobalObjectIdHash != 0))
            Send(clientId, w => WriteSpawn(w, spawned));
        Listen(clientId, client);
    }

    void Listen(ulong peerId, TcpClient client)
    {
        new Thread(() =>
        {
            try
            {
                BinaryReader reader = new BinaryReader(client.GetStream(), Encoding.UTF8);
                while (true)
                {
                    byte[] frame = reader.ReadBytes(reader.ReadInt32());
                    inbox.Enqueue(() => Handle(peerId, new BinaryReader(new MemoryStream(frame), Encoding.UTF8)));
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or EndOfStreamException)
            {
                inbox.Enqueue(() =>
                {
                    peers.Remove(peerId);
                    connectedClientsIds.Remove(peerId);
                });
            }
        }) { IsBackground = true }.Start();
    }

    void Handle(ulong senderId, BinaryReader frame)
    {
        switch (frame.ReadByte())
        {
            case WelcomeFrame:
                LocalClientId = frame.ReadUInt64();
                SpawnSceneObjects();
                break;
            case NamedFrame:
                string name = frame.ReadString();
                CustomMessagingManager.Receive(name, senderId, frame.ReadBytes(frame.ReadInt32()));
                break;
            case SpawnFrame:
                ReadSpawn(frame);
                break;
            case DespawnFrame:
                if (SpawnManager.SpawnedObjects.Remove(frame.ReadUInt64(), out NetworkObject gone)) Destroy(gone.gameObject);
                break;
        }
    }

    internal void Send(ulong clientId, Action<BinaryWriter> write)
    {
        if (!peers.TryGetValue(clientId, out TcpClient peer)) return;
        MemoryStream body = new MemoryStream();
        using (BinaryWriter writer = new BinaryWriter(body, Encoding.UTF8, true)) write(writer);
        try
        {
            NetworkStream stream = peer.GetStream();
            stream.Write(BitConverter.GetBytes((int)body.Length));
            stream.Write(body.ToArray());
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // The peer is gone; its listener reports the disconnect.
        }
    }

    internal void Spawn(NetworkObject networkObject)
    {
        networkObject.NetworkObjectId = nextObjectId++;
        SpawnManager.SpawnedObjects[networkObject.NetworkObjectId] = networkObject;
        foreach (ulong clientId in peers.Keys.ToList()) Send(clientId, w => WriteSpawn(w, networkObject));
    }

    internal void Despawn(NetworkObject networkObject, bool destroy)
    {
        if (!networkObject.IsSpawned) return;
        SpawnManager.SpawnedObjects.Remove(networkObject.NetworkObjectId);
        foreach (ulong clientId in peers.Keys.ToList())
        {
            Send(clientId, w =>
            {
                w.Write(DespawnFrame);
                w.Write(networkObject.NetworkObjectId);
            });
        }
        if (destroy) Destroy(networkObject.gameObject);
    }

    static void WriteSpawn(BinaryWriter w, NetworkObject networkObject)
    {
        Transform transform = networkObject.transform;
        w.Write(SpawnFrame);
        w.Write(networkObject.NetworkObjectId);
        w.Write(networkObject.GlobalObjectIdHash);
        w.Write(PathOf(transform.parent));
        foreach (float value in new[]
                 {
                     transform.localPosition.x, transform.localPosition.y, transform.localPosition.z,
                     transform.localRotation.x, transform.localRotation.y, transform.localRotation.z, transform.localRotation.w,
                     transform.localScale.x, transform.localScale.y, transform.localScale.z
                 })
            w.Write(value);
    }

    void ReadSpawn(BinaryReader frame)
    {
        ulong id = frame.ReadUInt64();
        uint hash = frame.ReadUInt32();
        Transform parent = FindPath(frame.ReadString());
        float[] v = new float[10];
        for (int i = 0; i < v.Length; i++) v[i] = frame.ReadSingle();
        if (!prefabs.TryGetValue(hash, out GameObject prefab)) return;
        GameObject copy = Instantiate(prefab, Vector3.zero, Quaternion.identity, parent);
        copy.transform.localPosition = new Vector3(v[0], v[1], v[2]);
        copy.transform.localRotation = new Quaternion(v[3], v[4], v[5], v[6]);
        copy.transform.localScale = new Vector3(v[7], v[8], v[9]);
        NetworkObject networkObject = copy.GetComponent<NetworkObject>();
        networkObject.NetworkObjectId = id;
        SpawnManager.SpawnedObjects[id] = networkObject;
    }

    // A parent is named by the names on its way down from the scene root, as in "Ship/Cupboard/Place0".
    static string PathOf(Transform transform) => transform == null ? string.Empty : PathOf(transform.parent) + "/" + transform.name;

    static Transform FindPath(string path)
    {
        Transform found = null;
        foreach (string name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            IEnumerable<Transform> candidates = found == null
                ? FindObjectsOfType<Transform>().Where(t => t.parent == null)
                : Enumerable.Range(0, found.childCount).Select(found.GetChild);
            found = candidates.FirstOrDefault(t => t.name == name);
            if (found == null) return null;
        }
        return found;
    }
}

public sealed class NetworkObject : MonoBehaviour
{
    public uint GlobalObjectIdHash;

    public ulong NetworkObjectId { get; internal set; }

    // Only the object registered under its id counts as spawned, so a copy of a spawned prefab is not.
    public bool IsSpawned =>
        NetworkManager.Singleton is not null && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject spawned) &&
        ReferenceEquals(spawned, this);

    /// <summary>
    /// Spawn and Despawn work from any process in this stub, and destroyWithScene is ignored;
    /// Netcode throws NotServerException when a client calls them.
    /// </summary>
    public void Spawn(bool destroyWithScene = false) => NetworkManager.Singleton.Spawn(this);

    public void Despawn(bool destroy = true) => NetworkManager.Singleton.Despawn(this, destroy);
}

public struct NetworkObjectReference
{
    /// <summary>
    /// An object that is not spawned is accepted here, while Netcode's constructor throws an
    /// ArgumentException for it.
    /// </summary>
    public NetworkObjectReference(NetworkObject networkObject)
    {
        NetworkObjectId = networkObject.NetworkObjectId;
    }

    public ulong NetworkObjectId { get; }

    public bool TryGet(out NetworkObject networkObject) => NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
}

public abstract class NetworkBehaviour : MonoBehaviour
{
    // The NetworkObject on this object or the nearest parent that has one.
    public NetworkObject NetworkObject
    {
        get
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                NetworkObject networkObject = t.GetComponent<NetworkObject>();
                if (networkObject != null) return networkObject;
            }
            return null;
        }
    }

    public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
    public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
}
