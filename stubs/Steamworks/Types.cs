// Stand-ins for Steamworks.NET's handle and callback types: AppId_t, HAuthTicket, Callback<T> and the callback structs.
using System;

namespace Steamworks
{
    public struct AppId_t : IEquatable<AppId_t>
    {
        public static readonly AppId_t Invalid = new AppId_t(0);
        public uint m_AppId;
        public AppId_t(uint value) { m_AppId = value; }
        public override string ToString() { return m_AppId.ToString(); }
        public override bool Equals(object other) { return other is AppId_t && Equals((AppId_t)other); }
        public bool Equals(AppId_t other) { return m_AppId == other.m_AppId; }
        public override int GetHashCode() { return m_AppId.GetHashCode(); }
        public static bool operator ==(AppId_t x, AppId_t y) { return x.m_AppId == y.m_AppId; }
        public static bool operator !=(AppId_t x, AppId_t y) { return !(x == y); }
        public static explicit operator AppId_t(uint value) { return new AppId_t(value); }
        public static explicit operator uint(AppId_t that) { return that.m_AppId; }
    }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);
        public uint m_HAuthTicket;
        public HAuthTicket(uint value) { m_HAuthTicket = value; }
        public override string ToString() { return m_HAuthTicket.ToString(); }
        public override bool Equals(object other) { return other is HAuthTicket && Equals((HAuthTicket)other); }
        public bool Equals(HAuthTicket other) { return m_HAuthTicket == other.m_HAuthTicket; }
        public override int GetHashCode() { return m_HAuthTicket.GetHashCode(); }
        public static bool operator ==(HAuthTicket x, HAuthTicket y) { return x.m_HAuthTicket == y.m_HAuthTicket; }
        public static bool operator !=(HAuthTicket x, HAuthTicket y) { return !(x == y); }
    }

    /// <summary>A registered Steam callback. No Steam client is attached, so none is ever dispatched.</summary>
    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);
        readonly DispatchDelegate m_Func;

        Callback(DispatchDelegate func) { m_Func = func; }

        public static Callback<T> Create(DispatchDelegate func) { return new Callback<T>(func); }
    }

    public struct GameOverlayActivated_t
    {
        public byte m_bActive;
    }

    /// <summary>Steam's answer to a microtransaction; the stand-in never authorizes one.</summary>
    public struct MicroTxnAuthorizationResponse_t
    {
        public uint m_unAppID;
        public ulong m_ulOrderID;
        public byte m_bAuthorized;
    }
}
