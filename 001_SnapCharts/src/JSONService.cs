using System;
using LitJson;
using VeldeNia.Common;
using VeldeNia.Common.BackgroundWorker;
using UnityEngine;

/// <summary>
///     Service to make it easier to work with JSON manually.
///     The LitJson library only support synchronous object
///     conversion which can cause noticeable lag when working
///     with large JSON objects.
///     This service provides an asynchronous API to serialize
///     and deserialize LitJson objects.
/// </summary>
/// <remarks>
///     Classes making use of this API should be careful with
///     objects which are not thread safe.  See the
///     VeldeNia.Common.BackgroundWorker library for usage notes
///     on thread safety.
/// </remarks>
public class JsonService : MonoBehaviour
{
    /// <summary>
    ///     The singleton instance of the service.
    /// </summary>
    public static JsonService Instance { get; private set; }

    #region Static API

    /// <summary>
    ///     Make sure the service has been initialized.
    /// </summary>
    public static void Prepare() {
        // Created on first use. DontDestroyOnLoad keeps it across scene loads, and the hide flags
        // keep it out of the hierarchy and out of saved scenes.
        if (Instance == null) {
            var obj = new GameObject("JsonService");
            DontDestroyOnLoad(obj);
            obj.hideFlags = HideFlags.HideAndDontSave;
            Instance = obj.AddComponent<JsonService>();
        }
    }

    /// <summary>
    ///     Serialize an object to JSON.
    /// </summary>
    /// <param name="o">
    ///     The object to serialize.
    /// </param>
    /// <param name="result">
    ///     The callback to call when the task is completed.
    ///     If an error occurred during serialization
    ///     the exception variable will be non-null.
    /// </param>
    public static void ToJson(object o, Action<string, Exception> result) {
        Prepare();
        // Conversion runs on a worker thread and reads o there, so o should not be changed until
        // the callback fires.
        ThreadWorker.QueueWork(threadWorker => {
            try
            {
                // A null object yields a null string with no error.
                var json = (o != null ? JsonMapper.ToJson(o) : null);
                // The callback is queued for the main thread, so result may touch Unity objects.
                threadWorker.QueueForMainThread(() => result(json, null));
            }
            catch (Exception e)
            {
                threadWorker.QueueForMainThread(() => result(null, e));
            }
        });
    }

    /// <summary>
    ///     Deserialize from JSON to an object.
    /// </summary>
    /// <param name="json">
    ///     The JSON string to deserialize.
    /// </param>
    /// <param name="result">
    ///     The callback to call when the task is completed.
    ///     The object argument contains the deserialized output.
    ///     If something went wrong the exception variable
    ///     will be non-null.
    /// </param>
    public static void ToObject(string json, Action<JsonData, Exception> result) {
        Prepare();
        ThreadWorker.QueueWork(threadWorker => {
            try
            {
                // A null string yields null data with no error.
                var o = (json != null ? JsonMapper.ToObject(json) : default(JsonData));
                threadWorker.QueueForMainThread(() => result(o, null));
            }
            catch (Exception e)
            {
                threadWorker.QueueForMainThread(() => result(null, e));
            }
        });
    }

    /// <summary>
    ///     Deserialize from JSON to an generic object.
    /// </summary>
    /// <typeparam name="T">
    ///     The type of the resulting object.
    /// </typeparam>
    /// <param name="json">
    ///     The JSON string to deserialize.
    /// </param>
    /// <param name="result">
    ///     The callback to call when the task is completed.
    ///     The object argument contains the deserialized output.
    ///     If something went wrong the exception variable
    ///     will be non-null.
    /// </param>
    public static void ToObject<T>(string json, Action<T, Exception> result)
    {
        Prepare();
        ThreadWorker.QueueWork(threadWorker => {
            try
            {
                // A null string yields default(T) with no error.
                var o = (json != null ? JsonMapper.ToObject<T>(json) : default(T));
                threadWorker.QueueForMainThread(() => result(o, null));
            }
            catch (Exception e)
            {
                // On failure the value is default(T), so for value types it may look like a real
                // result.
                threadWorker.QueueForMainThread(() => result(default(T), e));
            }
        });
    }

    /// <summary>
    ///     Serialize an object to JSON.
    /// </summary>
    /// <param name="o">
    ///     The object to serialize.
    /// </param>
    /// <returns>
    ///     A task which will complete when the operation
    ///     has finished.
    /// </returns>
    public static UTask<string> ToJson(object o) {
        var task = new UTask<string>();
        // The task is completed from the callback, either faulted with the exception or with the
        // result, which is null for null input.
        ToJson(o, (json, error) => {
            if (error != null) {
                task.CompleteFault(error);
            }
            else {
                task.CompleteResult(json);
            }
        });
        return task;
    }

    /// <summary>
    ///     Deserialize from JSON to an object.
    /// </summary>
    /// <param name="json">
    ///     The JSON string to deserialize.
    /// </param>
    /// <returns>
    ///     A task which will complete when the operation
    ///     has finished.
    /// </returns>
    public static UTask<JsonData> ToObject(string json) {
        var task = new UTask<JsonData>();
        // Same pattern as ToJson: an error faults the task, otherwise the result completes it,
        // even when it is null.
        ToObject(json, (o, error) => {
            if (error != null) {
                task.CompleteFault(error);
            }
            else {
                task.CompleteResult(o);
            }
        });
        return task;
    }

    /// <summary>
    ///     Deserialize from JSON to a generic object.
    /// </summary>
    /// <typeparam name="T">
    ///     The type of the resulting object.
    /// </typeparam>
    /// <param name="json">
    ///     The JSON string to deserialize.
    /// </param>
    /// <returns>
    ///     A task which will complete when the operation
    ///     has finished.
    /// </returns>
    public static UTask<T> ToObject<T>(string json) {
        var task = new UTask<T>();
        // Same pattern: the error wins, otherwise default(T) for null input is a normal result.
        ToObject<T>(json, (o, error) => {
            if (error != null) {
                task.CompleteFault(error);
            }
            else {
                task.CompleteResult(o);
            }
        });
        return task;
    }

    #endregion
}
