using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LitJson;
using UnityEngine;
using VeldeNia.Common;
using UnityEngine.Networking;

/// <summary>
/// <para>
/// Tired of flying blind when launching a new feature? Need to be able to profile your data? Well Phantasm is here to help!
/// </para>
///
/// <para>
/// Tracking Events with unique names and a detailed set of custom key/value pair fields.
/// </para>
///
/// <para>
/// Session properties are merged into every event automatically, so you don't have to add them
/// to each event yourself.
/// </para>
///
/// Usage:
/// 1 - On app startup call Phantasm.Init with your app id, version, commit and process id
/// 2 - Call Identify with the main id of the user (or server) once it is known
/// 3 - In your code, track events by name and any number of key/value parameters with Phantasm.Track( name, new Phantasm.Event { {...}, {...} } )
/// </summary>

public class Phantasm : MonoBehaviour
{
    #pragma warning disable 1591 // Public API doesn't have XML comments requirement
    public static int MaxQueuedEvents = 1000;           // How many events can be queued before older events get dropped
    public static int EventsDroppedIfMaxReached = 1;    // How many events get dropped if max events reached
    public static int MaxConcurrentRequests = 4;        // How many events can be sending at the same time
    public static bool PauseRequests = false;           // Whether or not to pause sending events
    public static float HeartbeatPeriod = 10; // How often the queue will go off and try to send any pending events
    public static float SaveToDiskPeriod = 5; // How frequently the queued events will be saved to disk
    public static bool FlushAfterAllEvents = true;
    public static bool SendHeartbeatEvent = false;         // Heartbeat event will be queued and sent repeatedly every HeartbeatPeriod.
    public static string HeartbeatEventName = "heartbeats"; // Name of the heartbeat event if SendHeartbeatEvent is true
    public static float HeartbeatBurstTimeout = 2;         // Time between sending heartbeats and running another heartbeat cycle to flush out queued up Phantasm events
    public static bool IsSavingToDiskPeriodically = true;  // Should we periodically persist queued requests so they can be sent later if we crash
    public static bool IsSavingToPlayerPrefs = false;      // Whether IsSavingToDiskPeriodically will use PlayerPrefs or files (both are to persist queued requests)
    public static bool IsUsingThreads = false;             // If true, uses System.Threading instead of Unity Coroutine

    /// <summary>
    /// Roughly the smallest normal single-precision magnitude. FixFloatOverflow zeroes anything
    /// smaller.
    /// </summary>
    public const float MinimumPositiveRedshiftFloat = 1.18e-38f;
    private const string c_sdkVersion = "u3";

    public enum LogLevel { Silent = 0, Error = 1, Warning = 2, Trace = 3 };

    /// <summary>
    /// How verbose should the debug logging be.
    /// </summary>
    public static LogLevel Verbosity = LogLevel.Warning;
    public static bool PrintEvents = false;
    public static string BaseApiUrl = "http://phantasm-test.example/a";
    public static string TestBaseApiUrl = "http://phantasm-test.example/a";
    public static string ProdBaseApiUrl = "http://phantasm.example/a";

    public static string PrefKey_UserId = "Phantasm_User_id";
    public static string PrefKey_QueuedRequests = "Phantasm_Queued";
    public static string SavedQueueFilename = "phantasm_persist.txt";

    /// <summary>
    /// Also used as the lock object for saving and loading.
    /// </summary>
    private static string fullSavedQueueFilename;
    private static Phantasm m_component;

    private static bool initialized = false;
    private static DateTime lastSavedTime = DateTime.MinValue;

    public static Action<string> HTTPObserver = null;
    public static int loops = 0;
    private static readonly DateTime m_timestampEpoch = new DateTime( 1970, 1, 1 );
    private static bool shouldRunThread = false;

    /// <summary>
    /// Threads can't call Debug.log so they put their logs in here to be picked up by the unity thread
    /// </summary>
    public static List<String> logs = new List<String>();
    /// <summary>
    /// Work handed to the Unity main thread, run by Update one item per frame.
    /// </summary>
    private static Queue<Action> runInUnity = new Queue<Action>();
    /// <summary>
    /// Work handed to the worker thread, run by HeartbeatThread with all pending items each cycle.
    /// </summary>
    private static Queue<Action> runInThread = new Queue<Action>();

    /// <summary>
    /// Properties to be merged with all events sent from the client.
    /// </summary>
    private static Dictionary<string, object> m_sessionProperties = new Dictionary<string, object>();
    /// <summary>
    /// Track enqueues under this queue's lock; the heartbeat drains and serializes it.
    /// </summary>
    public static Queue<TrackArguments> m_trackQueue = new Queue<TrackArguments>();

    /// <summary>
    /// IDs of requests being actively processed (so as to avoid processing the same request in parallel).
    /// </summary>
    private static HashSet<String> m_activeRequests = new HashSet<String>();

    /// <summary>
    /// List of serialized events IDs waiting to be sent.
    /// </summary>
    private static List<string> m_queuedEvents = new List<string>();

    /// <summary>
    /// Callback invoked just before an event is sent to the server. Allows the owner of Phantasm to make
    /// last-minute changes to the event contents.
    /// </summary>
    public static Action<Event> SendCallback = null;

    /// <summary>
    /// Callback invoked when the queued events count has reached MaxQueuedEvents on a track event.
    /// Afterwards the oldest EventsDroppedIfMaxReached events are removed from the queue. Also check SaveQueuedEvents
    /// or enable IsSavingToDiskPeriodically in order to persist any old events.
    /// </summary>
    public static Action<int> QueueFullCallback = null;

    // Keep a list of recent incomplete events, for debugging purposes
    private static List<Event> m_incompleteEventsRecent = new List<Event>();
    private static int m_incompleteEventsTotal = 0;

    private static bool m_useAsserts = false;

    /// <summary>
    /// Used to keep track of the last clock seq. Initialized in the static constructor and
    /// constructed in order to increase random entropy across objects that may be created
    /// in rapid succession and also reduce the possibility of collision.
    /// </summary>
    private static ushort m_clockSeq = CreateInitialClockSeq();

    private static DictPool m_pool = new DictPool();

    /// <summary>
    /// Unique identifier for the machine instance. Can be overwritten in order to provide a
    /// more stable machine ID.
    /// </summary>
    public static Func<String> MachineIdGenerator = null;

    /// <summary>
    /// Key in event dictionary that identifies main user ID. May be overridden for headless servers.
    /// </summary>
    public static string mainIdKey = null;
    /// <summary>
    /// Set by Init. It is null before that, which IsComplete treats as no requirement.
    /// </summary>
    private static string[] c_requiredProperties = null;
    #pragma warning restore 1591

    #region ==== Public API ====

    /// <summary>
    /// Call this first thing in game / server. Loads the queue from persistence and starts the heartbeat loop.
    /// </summary>
    public static void Init( string appId, string appVersion, string appCommit, string procId, bool useAsserts = false, LogLevel verbosity = LogLevel.Error, bool serverMode = false )
    {
        // Every exception is swallowed. If anything below throws, initialized stays false and the
        // heartbeat never starts.
        try
        {
            m_useAsserts = useAsserts;
            Verbosity = verbosity;

            // Asserts only act when useAsserts is true.
            Assert( !string.IsNullOrEmpty( appId ), "appId empty" );
            Assert( !string.IsNullOrEmpty( appVersion ), "appVersion empty" );
            Assert( !string.IsNullOrEmpty( appCommit ), "appCommit empty" );
            LogTrace( "Init with appId = ", appId );
            LogTrace( "     appVersion = ", appVersion );
            LogTrace( "     appCommit  = ", appCommit );

            if( serverMode )
            {
                mainIdKey = "server_id";
            }
            else
            {
                mainIdKey = "user_id";
            }

            c_requiredProperties = new[]
            {
                mainIdKey, "app_id", "proc_id", "utc_client", "sdk", "version", "commit"
            };

            // The worker thread reads these properties while serializing, so every access takes
            // this lock.
            lock ( m_sessionProperties )
            {
                // Add generic client linked properties
                m_sessionProperties["app_id"] = appId;
                m_sessionProperties["proc_id"] = procId;
                m_sessionProperties["version"] = appVersion;
                m_sessionProperties["commit"] = appCommit;
                m_sessionProperties["sdk"] = c_sdkVersion;
            }

            // Must be set before LoadQueuedEvents, which locks on it.
            fullSavedQueueFilename = SaveFilename();
            m_queuedEvents.Clear();
            LoadQueuedEvents();
            FlushQueuedEvents();

            // Start update loop
            m_component.StopCoroutine( HeartbeatCoroutine() );

            if( !IsUsingThreads )
            {
                // m_component is only set in Awake, so a Phantasm component must already exist.
                // Otherwise this throws, the catch swallows it and initialized stays false.
                m_component.StartCoroutine( HeartbeatCoroutine() );
            }
            else if ( !shouldRunThread )
            {
                // One worker thread, as one coroutine: a later Init (each login) keeps it.
                shouldRunThread = true;

                // A background thread does not keep the process alive on exit. The thread stops
                // once shouldRunThread is cleared.
                Thread thread = new Thread( HeartbeatThread );
                thread.IsBackground = true;
                thread.Priority = System.Threading.ThreadPriority.Lowest;
                thread.Start();
            }

            // FlushQueuedEvents returns without sending until this is set.
            initialized = true;
        }
        #pragma warning disable 168 // Variable declared but not used
        catch ( Exception e )
        #pragma warning restore 168
        {
        }
    }

    /// <summary>
    /// Call this once the playfab or other unique identifier is known.
    /// </summary>
    public static void Identify( string mainId )
    {
        try
        {
            Phantasm.Assert( !String.IsNullOrEmpty( mainId ), "userId empty" );

            lock ( m_sessionProperties )
            {
                // Replace the session userid
                m_sessionProperties[mainIdKey] = mainId;
            }
        }
        #pragma warning disable 168 // Variable declared but not used
        catch ( Exception e )
        #pragma warning restore 168
        {
        }
    }

    /// <summary>
    /// Allows for setting new properties that will be merged into every event. Keys are stored
    /// in lower case.
    /// </summary>
    /// <param name="key">The index for the property. Should always be lowercase to mirror table definition.</param>
    /// <param name="value">The value for the property.</param>
    public static void Set( string key, object value )
    {
        try
        {
            lock ( m_sessionProperties )
            {
                // Keys are lowercased. A null key throws inside the try, so the call then does
                // nothing.
                m_sessionProperties[key.ToLower()] = value;
            }
        }
        #pragma warning disable 168 // Variable declared but not used
        catch ( Exception e )
        #pragma warning restore 168
        {
        }
    }

    /// <summary>
    /// Removes previously set property from all future events.
    /// </summary>
    /// <param name="key">The index for the property. Should always be lowercase to mirror table definition.</param>
    public static void Unset( string key )
    {
        try
        {
            lock ( m_sessionProperties )
            {
                m_sessionProperties.Remove( key.ToLower() );
            }
        }
        #pragma warning disable 168 // Variable declared but not used
        catch ( Exception e )
        #pragma warning restore 168
        {
        }
    }

    /// <summary>
    /// Track an Event by name and aribtrary name-value pairs
    /// </summary>
    public static void Track( string name, Event parameters = null )
    {
        try
        {
            if( parameters == null )
            {
                parameters = new Event();
            }
            // Stamped when Track is called, not when the event is sent: seconds since 1970 UTC,
            // with a fractional part.
            parameters["utc_client"] = UnixTimestamp();

            if( PrintEvents )
            {
                LogTrace( "Tracking event " + name + ", " + parameters );
            }

            TrackArguments args = new TrackArguments();
            args.name = name;
            args.parameters = parameters;
            lock ( m_trackQueue )
            {
                m_trackQueue.Enqueue( args );
            }
        }
        #pragma warning disable 168 // Variable declared but not used
        catch ( Exception e )
        #pragma warning restore 168
        {
        }
    }

    #endregion // Public API

    public static object FixFloatOverflow( object val ) // Javascript does not support the extreme of Float and Double
    {
        if ( val == null )
        {
            return val;
        }

        // Any float or double with a magnitude below MinimumPositiveRedshiftFloat, including
        // exactly zero, comes back as float 0f. A double of 1e-40 becomes 0f, while 1e-30 passes
        // through unchanged.
        if ( ( val is float && Math.Abs( (float)val ) < MinimumPositiveRedshiftFloat )
          || ( val is double && Math.Abs( (double)val ) < MinimumPositiveRedshiftFloat ) )
        {
            return 0f;
        }

        return val;
    }

    private static IEnumerator HeartbeatCoroutine()
    {
        while ( true )
        {
            // TimeSpan ticks are 100 ns, so seconds are multiplied by 10,000,000. The default of
            // 10 gives 100,000,000 ticks.
            DateTime endHeartbeatPeriod = DateTime.UtcNow + new TimeSpan( (long)( HeartbeatPeriod * 10000000 ) );
            while ( DateTime.UtcNow < endHeartbeatPeriod )
            {
                while ( m_trackQueue.Count > 0 )
                {
                    SerializeTrackArguments( m_trackQueue.Dequeue() );
                }

                yield return null;
            }

            if( SendHeartbeatEvent )
            {
                Track( HeartbeatEventName, null );
            }

            if ( Phantasm.IsSavingToDiskPeriodically )
            {
                SaveQueuedEventsIfItsTime();
            }
            FlushQueuedEvents();

            yield return new WaitForSeconds( HeartbeatBurstTimeout );
            while ( m_trackQueue.Count > 0 )
            {
                SerializeTrackArguments( m_trackQueue.Dequeue() );
            }
            FlushQueuedEvents();
        }
    }

    /// <summary>
    /// Dequeues one item per lock, so Track callers on other threads are never blocked during
    /// serialization. It loops until the queue is empty, including events added meanwhile.
    /// </summary>
    private static void SerializeEntireTrackQueue()
    {
        int t;
        lock ( m_trackQueue )
        {
            t = m_trackQueue.Count;
        }

        while ( t > 0 )
        {
            TrackArguments arg = new TrackArguments { name = null, parameters = null };
            lock ( m_trackQueue )
            {
                if ( m_trackQueue.Count > 0 )
                {
                    arg = m_trackQueue.Dequeue();
                }
            }
            // A null name means the queue was already empty when the dequeue was attempted.
            if( arg.name != null && arg.parameters != null )
            {
                SerializeTrackArguments( arg );
            }

            lock ( m_trackQueue )
            {
                t = m_trackQueue.Count;
            }
        }
    }

    private static void HeartbeatThread()
    {
        while ( shouldRunThread )
        {
            try
            {
                loops++;
                DateTime endHeartbeatPeriod = DateTime.UtcNow + new TimeSpan( (long)( HeartbeatPeriod * 10000000 ) );
                while ( DateTime.UtcNow < endHeartbeatPeriod )
                {
                    SerializeEntireTrackQueue();

                    // sleep that long or til we have to wake up
                    int sleeptime = (int)( endHeartbeatPeriod - DateTime.UtcNow ).TotalMilliseconds;
                    // Sleeps for the whole rest of the period in one go. Events tracked during the
                    // period wait until it ends before being serialized.
                    if ( sleeptime > 0 )
                    {
                        Thread.Sleep( sleeptime );
                    }
                }

                if ( SendHeartbeatEvent )
                {
                    Track( HeartbeatEventName );
                    SerializeEntireTrackQueue();
                }

                // Checks for shutdown before sending anything more.
                if ( shouldRunThread == false )
                {
                    // just in case it took too long, and we need to exit
                    break;
                }
                FlushQueuedEvents();
                Thread.Sleep( (int)( HeartbeatBurstTimeout * 1000 ) );
                SerializeEntireTrackQueue();

                if ( shouldRunThread == false )
                {
                    break;
                }

                if( IsSavingToDiskPeriodically )
                {
                    SaveQueuedEventsIfItsTime();
                }

                FlushQueuedEvents();

                lock ( runInThread )
                {
                    while ( runInThread.Count > 0 )
                    {
                        // Runs every pending action each cycle.
                        runInThread.Dequeue().Invoke();
                    }
                }
            }
            #pragma warning disable 168 // Variable declared but not used
            catch ( Exception e )
            #pragma warning restore 168
            {
                LogError( e + "\n" + e.StackTrace );
            }
        }
    }
    public static double UnixTimestamp()
    {
        return UnixTimestamp( DateTime.UtcNow );
    }
    public static double UnixTimestamp( DateTime date )
    {
        // For example, 1970-01-01 00:01:30.5 gives 90.5.
        TimeSpan unixTime = date - m_timestampEpoch;
        return unixTime.TotalSeconds;
    }

    private static void SerializeTrackArguments( TrackArguments args )
    {
        Event dict = m_pool.Get();
        if( args.parameters != null )
        {
            foreach ( KeyValuePair<string, object> kvp in args.parameters )
            {
                string fixedKey = kvp.Key.ToLower();
                dict[fixedKey] = FixFloatOverflow( kvp.Value );
            }
            // The caller's parameters Event is cleared and pushed into the pool here, so it must
            // not be reused after Track. This applies even if it was created with new rather than
            // taken from the pool.
            m_pool.Put(args.parameters);
        }

        lock ( m_sessionProperties )
        {
            foreach ( KeyValuePair<string, object> kvp in m_sessionProperties )
            {
                // Session properties only fill keys the event lacks, so a per-event value wins
                // over a session value with the same key.
                if ( !dict.ContainsKey( kvp.Key ) )
                {
                    dict[kvp.Key] = kvp.Value;
                }
            }
        }
        // This is set last, so the lowercased event name always replaces any "name" key from the
        // parameters or the session.
        dict["name"] = args.name.ToLower();
        

        // mainIdKey is only added by Identify or Set. Events serialized before that are
        // incomplete: they are kept only in the debugging list and are never queued or sent.
        if ( dict.IsComplete() )
        {
            if ( SendCallback != null )
            {
                SendCallback( dict );
            }

            string serialized = dict.ToJson64();
            m_pool.Put(dict);
            lock ( m_queuedEvents )
            {
                if ( m_queuedEvents.Count < MaxQueuedEvents )
                {
                    m_queuedEvents.Add( serialized );
                }
                else
                {
                    LogWarning( "Dropping oldest event because MaxQueuedEvents exceeded" );

                    if ( QueueFullCallback != null )
                    {
                        // Receives the queue length at the moment it was full.
                        QueueFullCallback( m_queuedEvents.Count );
                    }

                    // The oldest EventsDroppedIfMaxReached entries are dropped before the new one
                    // is appended. With the defaults of 1000 and 1, the queue stays at 1000.
                    m_queuedEvents.RemoveRange( 0, EventsDroppedIfMaxReached );
                    m_queuedEvents.Add( serialized );
                }
            }
        }
        else
        {
            // The list is trimmed before adding, so it holds at most 101 events.
            while ( m_incompleteEventsRecent.Count > 100 )
            {
                m_incompleteEventsRecent.RemoveAt( 0 );
            }
            m_incompleteEventsRecent.Add( dict );
            m_incompleteEventsTotal += 1;

              LogWarning(string.Format( "Incomplete event {0} (total {1})", dict, m_incompleteEventsTotal ) );
          }
    }

    public static Dictionary<string, int> GetQueueDistribution()
    {
        Dictionary<string, int> distr = new Dictionary<string, int>();
        lock (m_queuedEvents)
        {
            foreach (string queued in m_queuedEvents)
            {
                // Undoes the url-safe alphabet before decoding. The padding was kept, so the
                // standard decoder accepts the string.
                byte[] serialized = Convert.FromBase64String(queued.Replace("-", "+").Replace("_", "/"));
                string json = Encoding.UTF8.GetString(serialized);
                Event evt = JsonMapper.ToObject<Event>(json);
                object name = evt.GetDefault("name");
                if (name != null)
                {
                    distr.IncValue(name.ToString());
                }
            }
        }
        return distr;
    }

    public static void FlushQueuedEvents()
    {
        if( !initialized )
        {
            return;
        }

        // Each SendSerialized that starts a request adds to m_activeRequests. With
        // MaxConcurrentRequests at 4 and two requests in flight, at most two more start on this
        // pass.
        lock ( m_queuedEvents )
        {
            // Never let the number of concurrent requests exceed MaxConcurrentRequests
            for ( int i = 0; i < m_queuedEvents.Count && m_activeRequests.Count < MaxConcurrentRequests; i++ )
            {
                string eventStr = m_queuedEvents[i];
                SendSerialized( eventStr );
            }
        }
    }
    private static void RunInUnity( Action fun )
    {
        lock ( runInUnity )
        {
            runInUnity.Enqueue( fun );
        }
    }
    private static void RunInThread( Action fun )
    {
        if ( !IsUsingThreads )
        {
            fun();
            return;
        }
        lock ( runInThread )
        {
            runInThread.Enqueue( fun );
        }
    }
    private static void SendSerialized( string str )
    {
        if ( PauseRequests )
        {
            return;
        }

        if ( str == null )
        {
            return;
        }

        if ( m_activeRequests == null || m_queuedEvents == null )
        {
            return;
        }

        // app_id is set by Init; without it nothing is sent.
        if ( m_sessionProperties == null || !m_sessionProperties.ContainsKey( "app_id" ) )
        {
            return;
        }

        // Payloads longer than 4096 characters are removed from both the queue and the active set
        // and are never sent. Base64 turns 3 bytes into 4 characters, so this caps the JSON at
        // about 3072 bytes.
        if ( str.Length > 4096 )
        {
            LogTrace("Dropping overlong string of length",str.Length);
            m_queuedEvents.Remove( str );
            m_activeRequests.Remove( str );
            return;
        }

        // A payload that is already in flight is not sent again.
        if ( m_activeRequests.Contains( str ) )
        {
            return;
        }

        // The URL is BaseApiUrl, "/", app_id, "?", then the payload. The url-safe alphabet has
        // already replaced '+' and '/' with '-' and '_'.
        string url = BaseApiUrl + "/" + m_sessionProperties["app_id"] + "?" + str;

        if ( HTTPObserver != null )
        {
            // The observer receives the payload only, not the URL.
            HTTPObserver( str );
        }

        // UnityWebRequest has to be created and sent on the Unity main thread, so the request is
        // handed to Update through RunInUnity. Update starts at most one such request per frame.
        RunInUnity( ()=>
        {
            UnityWebRequest request = new UnityWebRequest(url, "GET");
            // The timeout is in seconds.
            request.timeout = 30;
            UnityWebRequestAsyncOperation result = request.SendWebRequest();

            // Completion fires on the main thread. Changes to the queue are passed back through
            // RunInThread, which HeartbeatThread drains each heartbeat cycle; in coroutine mode
            // RunInThread runs them at once.
            result.completed += op => {
                if ( IsUsingThreads && shouldRunThread == false )
                {
                    return;
                }

                // Network errors and HTTP errors both count as failures, so the event stays
                // queued.
                bool hasErrors = request.isNetworkError || request.isHttpError;
                string error = request.error;
                long responseCode = request.responseCode;

                // Swap out back for the phantasm worker thread before modifying variables
                RunInThread( ()=> {
                    if ( m_activeRequests == null )
                    {
                        return;
                    }
                    // A payload that is missing from m_activeRequests counts as cancelled. It is
                    // still removed from the queue whatever its status, and a new flush starts.
                    if ( !m_activeRequests.Contains( str ) )
                    {
                        if ( hasErrors )
                        {
                            LogWarning( "Phantasm: Request " + url + " was cancelled and now has status: " + responseCode );
                        }

                        // Delete queue event before retrying below
                        lock ( m_queuedEvents )
                        {
                            if ( m_queuedEvents != null )
                            {
                                m_queuedEvents.Remove( str );
                            }
                        }

                        FlushQueuedEvents();
                    }
                    else
                    {
                        // On an error the payload leaves the active set but stays in
                        // m_queuedEvents, so a later FlushQueuedEvents sends it again. Only a
                        // success removes it from the queue.
                        m_activeRequests.Remove( str );

                        if ( hasErrors )
                        {
                            LogWarning( "Phantasm: Error sending to " + url + ": " + responseCode + " ( " + ( error == null ? "NULL" : error ) + "); queueing for later" );
                        }
                        else
                        {
                            LogTrace( "Phantasm: Finished " + url );

                            // Delete queue event according to result
                            lock ( m_queuedEvents )
                            {
                                if ( m_queuedEvents != null )
                                {
                                    m_queuedEvents.Remove( str );
                                }
                            }

                            FlushQueuedEvents();
                        }
                    }
                });
            };
        });

        // Check if phantasm is quitting before trying to add this to the list of requests
        if ( IsUsingThreads && shouldRunThread == false )
        {
            return;
        }

        LogTrace( "Phantasm: Requesting ", url );
        // The payload is marked active here, before Update runs the queued request. This stops the
        // next flush pass from sending it twice, and it counts toward MaxConcurrentRequests.
        m_activeRequests.Add( str );
    }

    private static string SaveFilename()
    {
        return Path.Combine( Application.persistentDataPath, SavedQueueFilename );
    }

    private static void SaveQueuedEventsIfItsTime()
    {
        DateTime now = DateTime.UtcNow;
        // Splits SaveToDiskPeriod into whole seconds and milliseconds, so 5.25 becomes 5 s 250 ms.
        // Fractions below a millisecond are lost.
        if ( now - lastSavedTime < new TimeSpan( 0, 0, 0, (int)SaveToDiskPeriod, (int)( ( SaveToDiskPeriod - (int)SaveToDiskPeriod ) * 1000.0f ) ) )
        {
            return;
        }
        lastSavedTime = now;

        SaveQueuedEvents();
    }

    // Really should be private, but we're leaving it open in case the game wants to
    // call it in case of an imminent crash
    public static void SaveQueuedEvents()
    {
        // fullSavedQueueFilename doubles as the lock that keeps save and load from running
        // together. It is null until Init, and locking on null throws, so neither method may run
        // before Init.
        lock ( fullSavedQueueFilename )
        {
            lock ( m_queuedEvents )
            {
                // Trims the oldest entries beyond MaxQueuedEvents before saving. With 1003 queued
                // and a max of 1000, the first three are dropped.
                int excess = m_queuedEvents.Count - MaxQueuedEvents;
                if ( excess > 0 )
                {
                    // Remove old events just in case some got orphaned
                    LogError("excess phantasm events");
                    m_queuedEvents.RemoveRange( 0, excess );
                }

                // Base64 payloads never contain a newline, so joining with "\n" here and splitting
                // on it in LoadQueuedEvents keeps each event intact.
                if ( IsSavingToPlayerPrefs )
                {
                    // It would probably be better to save the queue as JSON, but
                    // this is probably efficient enough for our purposes and it
                    // avoids the need to pull in those json dependencies.
                    PlayerPrefs.SetString( PrefKey_QueuedRequests, string.Join( "\n", m_queuedEvents.ToArray() ) );
                    PlayerPrefs.Save();
                }
                else
                {
                    try
                    {
                        // Overwrites the file. Url-safe base64 is pure ASCII, so the ASCII
                        // encoding loses nothing.
                        using ( StreamWriter sw = new StreamWriter( fullSavedQueueFilename, false, Encoding.ASCII ) )
                        {
                            foreach ( string queueItem in m_queuedEvents )
                            {
                                sw.WriteLine( queueItem );
                            }
                        }
                    }
                    catch ( Exception e )
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }

    public static void LoadQueuedEvents()
    {
        lock ( fullSavedQueueFilename )
        {
            lock ( m_queuedEvents )
            {
                if ( IsSavingToPlayerPrefs )
                {
                    if ( !PlayerPrefs.HasKey( PrefKey_QueuedRequests ) )
                    {
                        return;
                    }

                    // Appends to whatever is already queued; Init clears the queue before loading.
                    m_queuedEvents.AddRange( PlayerPrefs.GetString( PrefKey_QueuedRequests ).Split( new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries ) );
                }
                else
                {
                    try
                    {
                        if ( !File.Exists( fullSavedQueueFilename ) )
                        {
                            return;
                        }

                        using ( StreamReader sr = new StreamReader( fullSavedQueueFilename, Encoding.ASCII ) )
                        {
                            string queueItem = sr.ReadLine();
                            while ( queueItem != null )
                            {
                                m_queuedEvents.Add( queueItem );
                                queueItem = sr.ReadLine();
                            }
                        }
                    }
                    catch ( Exception e )
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }

    // Other Stuff
    public static string ToUrlsafeBase64 (byte[] bytes)
    {
        return Convert.ToBase64String(bytes).Replace("+","-").Replace("/","_");
    }

    public static string GenerateRandomId() 
    {
        // getTime from node.js node_modules/uuid/v1.js
        UInt64 time = (UInt64)Math.Floor( ( DateTime.UtcNow - new DateTime ( 1970, 1, 1 ) ).TotalMilliseconds );
        // time * 10000 turns milliseconds into 100 ns ticks, and the fixed offset is then added as
        // in the version-1 UUID time layout.
        UInt64 timestamp = ( time * 10000 ) + 0x01B21DD213814000;
        uint time_low = (uint)( timestamp & 0xffffffff );
        ushort time_mid = (ushort)( ( timestamp >> 32 ) & 0xffff );
        ushort time_hi_and_version = (ushort)( ( timestamp >> 48 ) & 0xffff );
        // Keeps the low 12 bits and puts 1 in the top four bits, so 0xABCD becomes 0x1BCD.
        time_hi_and_version &= 0x0fff;
        time_hi_and_version |= ( 1 << 12 );
        // toBytes from node.js node_modules/uuid/lib/bytesToUuid.js
        byte[] b_time_low = BitConverter.GetBytes( time_low );
        byte[] b_time_mid = BitConverter.GetBytes( time_mid );
        byte[] b_time_hi_and_version = BitConverter.GetBytes( time_hi_and_version );

        // Reverse the bytes to big-endian order on little-endian architectures
        if( BitConverter.IsLittleEndian )
        {
            Array.Reverse( b_time_low );
            Array.Reverse( b_time_mid );
            Array.Reverse( b_time_hi_and_version );
        }

        if ( MachineIdGenerator == null )
        {
            MachineIdGenerator = DefaultMachineId;
        }
        string machineId = MachineIdGenerator();
        // Seeded from the machine ID's hash, so the same ID string gives the same six node bytes
        // within one runtime.
        System.Random randomGen = new System.Random( machineId.GetHashCode() );
        byte[] node = new byte[6];
        randomGen.NextBytes( node );

        // Keep a persistent counter clock sequence even through pause/resume,
        // while avoiding static readonly constructor deadlock issues by using
        // indirect initial value assignment
        byte clockSeqHi = (byte)( m_clockSeq >> 8 );
        byte clockSeqLo = (byte)( m_clockSeq & 0xff );
        // Keeps the top six bits of clockSeqHi and sets the high bit, so 0xFF becomes 0x3F | 0x80
        // = 0xBF. The low two bits of clockSeqHi are dropped.
        byte clockSeqHiAndReserved = (byte)( ( clockSeqHi >> 2 ) | 128 );
        WraparoundIncrementClockSeq();

        byte[] bytes = new byte[16];
        Buffer.BlockCopy( b_time_low, 0, bytes, 0, 4 );
        Buffer.BlockCopy( b_time_mid, 0, bytes, 4, 2 );
        Buffer.BlockCopy( b_time_hi_and_version, 0, bytes, 6, 2 );
        bytes[8] = clockSeqHiAndReserved;
        bytes[9] = clockSeqLo;
        Buffer.BlockCopy( node, 0, bytes, 10, 6 );

        // 16 bytes encode to 24 characters ending in "==", which are trimmed to 22.
        string result = ToUrlsafeBase64( bytes ).Trim( new char[]{ '=' } );
        return result;
    }

    // For public retrieval
    public static Event GetDictionary( int capacity = 30 )
    {
        return m_pool.Get( capacity );
    }
    public static int GetOutstandingEvents()
    {
        return m_pool.NumOutstanding;
    }

    #region ==== Utility Functions ====

    /// <summary>
    /// The sequence runs through all 65536 values before repeating, wrapping from 65535 to 0.
    /// </summary>
    private static void WraparoundIncrementClockSeq()
    {
        if( m_clockSeq == 65535 )
        {
            m_clockSeq = 0;
        }
        else
        {
            m_clockSeq += 1;
        }
    }

    private static ushort CreateInitialClockSeq()
    {
        // Extract seed for intial clock sequence
        int tickCount = Environment.TickCount;
        UInt64 time = (UInt64)Math.Floor( ( DateTime.UtcNow - new DateTime ( 1970, 1, 1 ) ).TotalMilliseconds );
        // For example, tickCount 0x12345 and time low bits 0x0100 give (0x2345 << 4) + 0x0100 =
        // 0x23550.
        int seedInt = ( ( tickCount & 0xffff ) << 4 ) + (int)( time & 0xffff );

        // Initialize pseudorandom number generator for the clock sequence
        var randomGen = new System.Random( seedInt );

        // Create random bits as initial clock sequence
        byte[] randomBytes = new byte[2];
        randomGen.NextBytes( randomBytes );
        // Byte order follows the platform; either order yields a random 16-bit value.
        UInt16 clockSeq = BitConverter.ToUInt16( randomBytes, 0 );

        return clockSeq;
    }

    private static string DefaultMachineId()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(SystemInfo.systemMemorySize);
        sb.Append(SystemInfo.supportedRenderTargetCount);
        sb.Append(SystemInfo.processorType);
        sb.Append(SystemInfo.processorCount);
        sb.Append(SystemInfo.operatingSystem);
        sb.Append(SystemInfo.graphicsShaderLevel);
        sb.Append(SystemInfo.graphicsMemorySize);
        sb.Append(SystemInfo.graphicsDeviceVersion);
        sb.Append(SystemInfo.graphicsDeviceVendorID);
        sb.Append(SystemInfo.graphicsDeviceVendor);
        sb.Append(SystemInfo.graphicsDeviceID);
        sb.Append(SystemInfo.graphicsDeviceName);
        sb.Append(SystemInfo.deviceType);
        sb.Append(SystemInfo.deviceName);
        sb.Append(SystemInfo.deviceModel);
        sb.Append(SystemInfo.deviceUniqueIdentifier);
        return sb.ToString();
    }

    public static void LogTrace( object s )
    {
        if ( Verbosity >= LogLevel.Trace )
        {
            lock ( logs )
            {
                logs.Add( string.Empty + s );
            }
        }
    }

    public static void LogTrace( object s, object s2 )
    {
        if ( Verbosity >= LogLevel.Trace )
        {
            lock ( logs )
            {
                logs.Add( s + " " + s2);
            }
        }
    }
    public static void LogWarning( object s )
    {
        if ( Verbosity >= LogLevel.Warning )
        {
            lock ( logs )
            {
                logs.Add( string.Empty + s );
            }
        }
    }
    public static void LogError( object s )
    {
        if ( Verbosity >= LogLevel.Error )
        {
            lock ( logs )
            {
                logs.Add( string.Empty + s );
            }
        }
    }
    private static void Assert( bool statement, string message )
    {
        if ( m_useAsserts && !statement )
        {
            // Outside play mode in the editor the assert throws. Otherwise it logs and pauses the
            // editor.
            if ( Application.isEditor && !Application.isPlaying )
            {
                throw new UnityException( message );
            }

            Debug.LogError( message );
            Debug.Break();
        }
    }

    #endregion // Utility Functions

    private void Awake()
    {
        Assert(m_component == null, "Creating a second Phantasm Component");
        // A second component replaces the first as m_component.
        m_component = this;
    }

    public static string GetInfos()
    {
        lock ( m_queuedEvents )
        {
            return string.Format ("Phantasm queued {0} active {1} incomplete {2}",
                m_queuedEvents.Count, m_activeRequests.Count, m_incompleteEventsTotal);
        }
    }

    private void Update()
    {
        // Worker threads can't call Debug.Log, so their messages are printed here on the main
        // thread.
        lock ( logs )
        {
            for ( int i = 0; i < logs.Count; i++ )
            {
                Debug.Log( logs[i] );
            }

            logs.Clear();
        }

        lock ( runInUnity )
        {
            if ( runInUnity.Count > 0 )
            {
                // Runs only one action per frame.
                runInUnity.Dequeue().Invoke();
            }
        }
    }

    private void OnApplicationQuit()
    {
        // Stops HeartbeatThread at its next check. In thread mode, pending request completions then
        // return without touching the queue.
        shouldRunThread = false;
    }

    private void OnApplicationPause( bool pause )
    {
        if ( initialized == false )
        {
            return;
        }

        if ( pause )
        {
            // Track only enqueues, so the pause event is serialized on a later heartbeat.
            TrackProcPause();

            // Last chance to get out queued events in case the process gets killed while
            // we are disconnected from wifi, etc.
            LogTrace( "Flushing queued Phantasm events early." );
            FlushQueuedEvents();
        }
        else
        {
            TrackProcResume();
        }

    }

    #pragma warning restore

    #region === Private Properties ===

    private void TrackProcPause()
    {
        // Taken from the pool; SerializeTrackArguments puts it back.
        Event eventParameters = m_pool.Get();
        eventParameters.Add( "event_type", "proc_pause" );
        Track( "miscellaneous_events", eventParameters );

        // Save queued events now in case the process gets killed while we are disconnected from wifi, etc.
        if ( IsSavingToDiskPeriodically )
        {
            SaveQueuedEvents();
        }
    }

    private void TrackProcResume()
    {
        Event eventParameters = m_pool.Get();
        eventParameters.Add( "event_type", "proc_resume" );
        Track( "miscellaneous_events", eventParameters );

        // Rewrite the queue and clear in case it has been overwritten
        if ( IsSavingToDiskPeriodically )
        {
            SaveQueuedEvents();
        }
    }

    #endregion // Private Properties

    /// <summary>
    /// Reuses Event dictionaries. Get takes the last pooled one, and Put clears it and returns it
    /// to the pool.
    /// </summary>
    public class DictPool
    {
        private int dictsOutstanding = 0;
        private List<Event> dictPool = new List<Event>(20);

        public DictPool()
        {
        }

        public Event Get(int capacity = 30)
        {
            Event a;
            lock (dictPool)
            {
                if (dictPool.Count == 0)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        // Refills five at a time, each with room for at least 30 entries even if a
                        // smaller capacity is asked for.
                        dictPool.Add(new Event(Math.Max(capacity, 30)));
                    }
                }
                a = dictPool[dictPool.Count - 1];
                dictPool.RemoveAt(dictPool.Count - 1);
                // NumOutstanding is the number of Gets minus the number of Puts. Put decrements it
                // for any Event returned, whether or not it came from the pool.
                dictsOutstanding++;
            }
            return a;
        }
        public void Put(Event obj)
        {
            lock (dictPool)
            {
                // Cleared before reuse so no keys carry over into the next event.
                obj.Clear();
                dictPool.Add(obj);
                dictsOutstanding--;
            }
        }
        public int NumOutstanding
        {
            get
            {
                 return dictsOutstanding;
             }
        }
    }
    /// <summary>
    /// Event payload. Parameter keys are lowercased during serialization, and IsComplete checks the
    /// required properties set by Init.
    /// </summary>
    public class Event : Dictionary<string, object>
    {
        public Event()
            : base()
        {
        }
        public Event(Dictionary<string, object> parent )
            : base(parent)
        {
        }
        public Event(int initialCapacity)
            : base(initialCapacity)
        {
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Event {");
            bool first = true;
            foreach( KeyValuePair<string, object> kvp in this )
            {
                if( first )
                {
                    first = false;
                }
                else
                {
                    sb.Append( ", " );
                }
                sb.Append( kvp.Key );
                sb.Append( ": " );
                sb.Append( kvp.Value );
            }
            sb.Append("}");

            return sb.ToString();
        }

        public bool IsComplete()
        {
            bool complete = true;

            // Before Init sets c_requiredProperties, every event counts as complete.
            if ( c_requiredProperties != null )
            {
                for ( int i = 0; i < c_requiredProperties.Length; i++ )
                {
                    if ( !ContainsKey( c_requiredProperties[i] ) )
                    {
                        complete = false;
                    }
                }
            }

            return complete;
        }

        public string ToJson()
        {
            return JsonMapper.ToJson( this );
        }

        /// <summary>
        /// Serializes a Dictionary to Base64 Json for URI consumption.
        /// </summary>
        /// <returns>Base 64 string of parameters in URL format.</returns>
        public string ToJson64()
        {
            // UTF-8 JSON, then url-safe base64 with the '=' padding kept.
            byte[] bytes = Encoding.UTF8.GetBytes(ToJson());
            return Phantasm.ToUrlsafeBase64 ( bytes);
        }

    }

    #region === Structures ===

    /// <summary>
    /// One Track call waiting to be serialized. Its parameters Event goes back to the pool
    /// afterwards.
    /// </summary>
    public struct TrackArguments
    {
        public string name;
        public Event parameters;
    }

    #endregion // Structures
}
