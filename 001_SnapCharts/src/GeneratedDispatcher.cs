public partial class GeneratedDispatcher : Copper.CopperDispatcher
{
    /// <summary>
    /// Holds the one TimeSync registered through AddObject; each slot is paired with a reject-all
    /// flag that starts false.
    /// </summary>
    Copper.TimeSync m_copper_timesync;
	
	bool m_copper_timesync_rejectall = false;

    GameClient m_gameclient;
	
	bool m_gameclient_rejectall = false;

    GameServer m_gameserver;
	
	bool m_gameserver_rejectall = false;

    EntityHandler m_entityhandler;
	
	bool m_entityhandler_rejectall = false;
	

    /// <summary>
    /// Stores inst in every slot whose type it matches; the checks are separate ifs, so an object
    /// matching several types fills several slots, and a null inst matches none and is ignored.
    /// </summary>
    public override void AddObject(object inst)
    {
        if(inst is Copper.TimeSync)
        {
            // A second instance of the same type throws ArgumentException instead of replacing the
            // first, so each slot is set at most once.
            if(m_copper_timesync != null)
                throw new System.ArgumentException("Already assigned instance of Copper.TimeSync");
            
            m_copper_timesync = inst as Copper.TimeSync;
        }        
        if(inst is GameClient)
        {
            if(m_gameclient != null)
                throw new System.ArgumentException("Already assigned instance of GameClient");
            
            m_gameclient = inst as GameClient;
        }        
        if(inst is GameServer)
        {
            if(m_gameserver != null)
                throw new System.ArgumentException("Already assigned instance of GameServer");
            
            m_gameserver = inst as GameServer;
        }        
        if(inst is EntityHandler)
        {
            if(m_entityhandler != null)
                throw new System.ArgumentException("Already assigned instance of EntityHandler");
            
            m_entityhandler = inst as EntityHandler;
        }        
    }
    
    /// <summary>
    /// Sets the flag for each type inst matches, going by type alone, so inst need not be the
    /// object given to AddObject.
    /// </summary>
    public override void SetRejectAllState(object inst, bool rejectall)
    {
        if(inst is Copper.TimeSync)
            m_copper_timesync_rejectall = rejectall;        
        if(inst is GameClient)
            m_gameclient_rejectall = rejectall;        
        if(inst is GameServer)
            m_gameserver_rejectall = rejectall;        
        if(inst is EntityHandler)
            m_entityhandler_rejectall = rejectall;        
    }
        
}
