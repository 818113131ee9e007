// Stand-in for the game's ZNetView (not the game): ties a scene object to its ZDO. It makes the ZDO when
// it wakes, keeps the object's RPC handlers, and hands routed calls aimed at its ZDO to them.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{

    private ZDO m_zdo;
    private readonly Dictionary<int, Handler> m_functions = new Dictionary<int, Handler>();

    private sealed class Handler
    {
        public Delegate Call;
        public Type[] Args;
    }

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        // In this stub every waking ZNetView makes a new ZDO at its position. The game's ZNetView
        // instead takes up the existing ZDO that ZNetScene hands it when it builds the object from
        // that ZDO.
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership()
    {
        if (!IsOwner() && m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    internal void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f, typeof(T));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f, typeof(T), typeof(U));
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    private void Add(string name, Delegate f, params Type[] args)
        => m_functions[name.GetStableHashCode()] = new Handler { Call = f, Args = args };

    // Goes to the owner of the object.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo == null || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (!m_functions.TryGetValue(rpcData.m_methodHash, out Handler h)) return;
        object[] args = new object[h.Args.Length + 1];
        args[0] = rpcData.m_senderPeerID;
        for (int i = 0; i < h.Args.Length; i++) args[i + 1] = ZRpc.Read(h.Args[i], rpcData.m_parameters);
        ZRpc.Call(h.Call, args);
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}
