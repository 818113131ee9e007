// Stand-in for the game's ZRpc (not the game): named remote calls over one socket. Invoke writes the
// method's hash and its arguments into a ZPackage and sends it; Update reads what arrived and calls the
// registered handler with the arguments read back in the handler's parameter types.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRpc : IDisposable
{
    private ISocket m_socket;
    private readonly Dictionary<int, Handler> m_functions = new Dictionary<int, Handler>();
    private int m_sentPackages, m_recvPackages;

    private sealed class Handler
    {
        public Delegate Call;
        public Type[] Args;
    }

    public ZRpc(ISocket socket) { m_socket = socket; }

    public void Dispose() { m_socket?.Close(); }


    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) => Add(name, f);
    public void Register<T>(string name, Action<ZRpc, T> f) => Add(name, f, typeof(T));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    private void Add(string name, Delegate f, params Type[] args)
        => m_functions[name.GetStableHashCode()] = new Handler { Call = f, Args = args };

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, pkg);
        m_socket.Send(pkg);
        m_sentPackages++;
    }

    // Reads every package that arrived and runs its handler. Unknown methods are skipped.
    public void Update(float dt)
    {
        // Only packages that have already arrived are handled here. This stub sends no pings and
        // keeps no timeout, unlike the game's ZRpc, whose Update also pings the peer and reports a
        // timeout when the peer stops answering.
        while (m_socket != null && m_socket.GotNewData())
        {
            ZPackage pkg = m_socket.Recv();
            if (pkg == null) break;
            m_recvPackages++;
            int hash = pkg.ReadInt();
            if (!m_functions.TryGetValue(hash, out Handler h)) continue;
            object[] args = new object[h.Args.Length + 1];
            args[0] = this;
            for (int i = 0; i < h.Args.Length; i++) args[i + 1] = Read(h.Args[i], pkg);
            Call(h.Call, args);
        }
    }

    // Runs a handler; an exception it throws comes out as itself, not wrapped.
    internal static void Call(Delegate f, object[] args)
    {
        try { f.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }

    internal static void Serialize(object[] parameters, ZPackage pkg)
    {
        if (parameters == null) return;
        foreach (object p in parameters) Write(p, pkg);
    }

    internal static void Write(object p, ZPackage pkg)
    {
        switch (p)
        {
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Vector2i v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case UserInfo v: v.Serialize(ref pkg); break;
            default: throw new ArgumentException("ZRpc: can't send a " + (p == null ? "null" : p.GetType().Name));
        }
    }

    internal static object Read(Type t, ZPackage pkg)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Vector2i)) return pkg.ReadVector2i();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(UserInfo)) { UserInfo u = new UserInfo(); u.Deserialize(ref pkg); return u; }
        throw new ArgumentException("ZRpc: can't read a " + t.Name);
    }
}
