/*
 * Packs ids into one int, with a 21-bit unit number in the low bits and a host space in bits 21 to
 * 30. The extension methods split an id back into these parts. A server calls RegisterPlayer to
 * give each peer its own host space. A host calls ClaimHostSpace with that space, and Allocate
 * then counts units within it, so ids from different hosts differ in their host bits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VeldeNia.Common;
using Copper;

namespace ShortIdExtensions
{
    public static class ShortIdExtensions
    {
        /// <summary>
        /// Returns the host bits still in place, not shifted down. Example: 0x00600005 gives
        /// 0x00600000.
        /// </summary>
        public static int HostId( this int shortId )
        {
            return shortId & ShortId.HOST_MASK;
        }

        public static int UnitId( this int shortId )
        {
            return shortId & ShortId.UNIT_MASK;
        }

        /// <summary>
        /// Shifts instead of masking for the host part. Example: 0x00600005 prints as "3#5".
        /// </summary>
        public static string DumpId( this int shortId )
        {
            var uid = shortId & ShortId.UNIT_MASK;
            var hid = shortId >> ShortId.UNIT_BITS;
            return hid + "#" + uid;
        }
    }
}

//------------------------------------------------------------------------------
// ShortID
//
// The short ID is unique across all users of a game in a match.  Shortids are
// used to lookup entities quickly.
//
// Every client is given a host space assignment from the server, in bits 21-30.
// The host is responsible for filling in the lower 21 bits.
//------------------------------------------------------------------------------
public class ShortId
{
    #region Constants

    /// <summary>
    /// 21 unit bits allow units 0 to 2097151 per host space.
    /// </summary>
    public const int UNIT_BITS = 21;

    public const int HOST_BITS = 10;
    public const int HOST_SERVER = 0;
    /// <summary>
    /// One host space step; host index n is stored as n times 2097152.
    /// </summary>
    public const int HOST_QUANTUM = ( 1 << UNIT_BITS );

    public const int UNIT_MASK = ( 1 << UNIT_BITS ) - 1;

    // client space is the top ten bits of the number
    public const int NUM_ASSIGNABLE_HOSTS = 1021;

    /// <summary>
    /// Host index 1022, and HOST_SPECIAL and HOST_MASK are host index 1023. Together with
    /// HOST_SERVER at 0, this leaves indices 1 to 1021, which is why NUM_ASSIGNABLE_HOSTS is 1021.
    /// </summary>
    public const int HOST_UNASSIGNED = 0x7fc00000;
    public const int HOST_SPECIAL = 0x7fe00000;

    public const int HOST_MASK = 0x7fe00000;

    public const int UNIT_UNASSIGNED = 0x7fffffff;

    #endregion  // CONSTANTS

    public bool isServer = false;
    public bool isClient = false;


    /// <summary>
    /// HOST_UNASSIGNED until ClaimHostSpace runs. Units start at 1, and server-side host allocation
    /// starts at index 1.
    /// </summary>
    int _shortIdHostSpace = HOST_UNASSIGNED;
    int _shortIdNextUnit = 1;
    int _shortIdNextHost = HOST_QUANTUM;

    /// <summary>
    /// Two maps kept in step, so lookups work by peer and by host space.
    /// </summary>
    Dictionary<PeerId, int> _assignedSpaces = new Dictionary<PeerId, int>();
    Dictionary<int, PeerId> _revAssignedSpaces = new Dictionary<int, PeerId>();

    public bool IsLoggingEnabled = true;

    public ShortId( bool isServer,bool isClient )
    {
        this.isServer = isServer;
        this.isClient = isClient;
    }

    /// <summary>
    /// Without a claimed space, it returns HOST_UNASSIGNED bits plus a random unit, so two ids can
    /// collide.
    /// </summary>
    public int Allocate()
    {
        if( _shortIdHostSpace == HOST_UNASSIGNED )
        {
            Jot.Warn( "Assigning shortID without assigned space, collision is possible." );
            return HOST_UNASSIGNED | ( ( int ) UnityEngine.Random.Range( 0f, ( float ) ShortId.UNIT_MASK ) );
        }

        // Units run from 1 up to 2097151. The counter then wraps to 0 with a warning, and the next
        // call returns unit 0.
        int ret = _shortIdNextUnit++;
        _shortIdNextUnit &= UNIT_MASK;
        if( _shortIdNextUnit == 0 )
        {
            Jot.Warn( "Warning, wrapped unit ID space, collision might be possible!  Have " + GetRegisteredHostSpaceCount() + " registered host spaces" );
        }
        return _shortIdHostSpace | ret;
    }

    /// <summary>
    /// Searches upward from the last position and skips spaces in use. On reaching HOST_UNASSIGNED
    /// it wraps back to index 1, so index 0 is never handed out. The count check beforehand ensures
    /// that a free space exists.
    /// </summary>
    int AllocateHostSpace()
    {
        if( GetRegisteredHostSpaceCount() >= NUM_ASSIGNABLE_HOSTS )
        {
            throw new System.ApplicationException( string.Format( "No more hosts assignable, already assigned " + GetRegisteredHostSpaceCount() ) );
        }

        var newSpace = _shortIdNextHost;

        while( _revAssignedSpaces.ContainsKey( newSpace ) )
        {
            newSpace += HOST_QUANTUM;
            if( newSpace == HOST_UNASSIGNED )
            {
                newSpace = HOST_QUANTUM;
            }
        }

        _shortIdNextHost = newSpace + HOST_QUANTUM;
        if( _shortIdNextHost == HOST_UNASSIGNED )
        {
            if( IsLoggingEnabled ) Jot.Warn( "Warning, wrapped client ID spaces, collision is possible!" );
            _shortIdNextHost = HOST_QUANTUM;
        }
        return newSpace;
    }

    /// <summary>
    /// Calling again for the same peer returns its existing space.
    /// </summary>
    public int RegisterPlayer( PeerId playerId )
    {
        int ret = -1;
        if( !_assignedSpaces.TryGetValue( playerId, out ret ) )
        {
            ret = AllocateHostSpace();
            if( _revAssignedSpaces.ContainsKey( ret ) )
            {
                throw new System.ApplicationException( string.Format( "HostSpace already assigned somehow: {0} - {1}.  New peer {2}", ret, _revAssignedSpaces[ret], playerId ) );
            }
            _assignedSpaces[playerId] = ret;
            _revAssignedSpaces[ret] = playerId;
        }
        return ret;
    }

    /// <summary>
    /// An unknown peer is logged as a warning and ignored. A freed space can be handed out again by
    /// AllocateHostSpace.
    /// </summary>
    public void DeregisterPlayer( PeerId playerId )
    {
        if( !_assignedSpaces.ContainsKey( playerId ) )
        {
            Jot.Warn("Warning, deregistering unknown player", playerId, "from shortid" );
            return;
        }
        int shortid = _assignedSpaces[playerId];
        _revAssignedSpaces.Remove( shortid );
        _assignedSpaces.Remove( playerId );
    }

    public int GetRegisteredHostSpaceCount()
    {
        return _assignedSpaces.Count;
    }

    /// <summary>
    /// Expects the shifted value from RegisterPlayer, not a host index. The unit counter is not
    /// reset, so numbering continues after a reassignment.
    /// </summary>
    public void ClaimHostSpace( int hostSpace )
    {
        if( _shortIdHostSpace != HOST_UNASSIGNED && _shortIdHostSpace != hostSpace )
        {
            Jot.Out( "Reassigning host space from", _shortIdHostSpace, "to", hostSpace );
        }
        _shortIdHostSpace = hostSpace;
    }
}
