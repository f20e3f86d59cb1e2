/*
 * Builds a RegisteredHost from a server host record. It copies the name, version and player
 * counts, adds the lowercased role as the only tag, and appends the endpoints only when ips is
 * non-empty.
 */
using Copper;
using System;
using System.Collections.Generic;
using UnityEngine;

public static class ServerHostExtensions
{
    public static RegisteredHost ToRegisteredHost( this Allera.ServerHost sh )
    {
        var ret = new RegisteredHost
        {
            hostName = sh.procName,
            version = sh.protocolVersion,
            numPlayers = sh.playersConnected,
            maxPlayers = sh.playersMax,
            tags = new List<string> { sh.role.ToString().ToLower() },
        };
        if( sh.ips != null && sh.ips.Length > 0 )
        {
            ret.endpoints.AddRange( sh.ips );
        }
        ret.Id = sh.peerId;
        return ret;
    }
}
