/*
 * Wraps Unity logging behind a level threshold and a compile symbol: the compiler drops calls to
 * these methods unless ENABLE_LOGS is defined. At runtime a message prints only when its level
 * does not exceed EnabledLogLevel, which Awake sets from the debug settings asset.
 */
using System.Diagnostics;
using UnityEngine;

public class WLog : MonoBehaviour
{
    [SerializeField]
    DebugParametersScriptableObject _debugSo;

    public enum LogLevel { none, fundamental, verbose }
    public static LogLevel EnabledLogLevel;
    
    void Awake()
    {
        EnabledLogLevel = _debugSo.fullLogs ? LogLevel.verbose : LogLevel.fundamental;
        Log($"Log level = {EnabledLogLevel}", LogLevel.fundamental);
    }

    [Conditional("ENABLE_LOGS")]
    public static void Log(object o, LogLevel logLevel = LogLevel.fundamental)
    {
        // Levels compare by enum order: with fundamental enabled, verbose messages return early,
        // and none suppresses everything except calls passing none.
        if (EnabledLogLevel < logLevel) return;
        
        UnityEngine.Debug.Log(o);
    }
    [Conditional("ENABLE_LOGS")]
    public static void LogWarning(string s, LogLevel logLevel = LogLevel.fundamental)
    {
        if (EnabledLogLevel < logLevel) return;

        UnityEngine.Debug.LogWarning(s);
    }
    [Conditional("ENABLE_LOGS")]
    public static void LogError(string s, LogLevel logLevel = LogLevel.fundamental)
    {
        if (EnabledLogLevel < logLevel) return;

        UnityEngine.Debug.LogError(s);
    }

    [Conditional("ENABLE_LOGS")]
    public static void Assert(bool condition, string message, LogLevel logLevel = LogLevel.fundamental)
    {
        if (EnabledLogLevel < logLevel) return;
    }
}
