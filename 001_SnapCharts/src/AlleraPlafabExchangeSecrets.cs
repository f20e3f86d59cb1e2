/*
 * Holds a key and a service address as writable static strings.
 */
using UnityEngine;

public static class AlleraPlafabExchangeSecrets
{
    public static string Key = "xxx";
    public static string Url = "https://localhost:6443/allera";
}
