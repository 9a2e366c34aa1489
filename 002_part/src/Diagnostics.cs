/*
 * Wraps Unity's console logging with three reactions to problems. Assert logs an error and pauses
 * the editor while BreakOnAssert is set, LogError pauses only while BreakOnError is set, and
 * TAssert throws instead of logging. Assert and TAssert keep the last failure text in Message and
 * Details for later reading. The stopwatch helpers keep named timers in one shared dictionary that
 * StartTimeWatch fills and StopTimeWatch empties.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using Stopwatch = System.Diagnostics.Stopwatch;

public static class Diagnostics
{
    /// <summary>
    /// Assertions pause by default and errors do not; both flags can be changed at run time.
    /// </summary>
    static Diagnostics()
    {
        BreakOnAssert = true;
        BreakOnError = false;
    }
    public static bool BreakOnAssert { get; set; }
    public static bool BreakOnError { get; set; }
    public static string Details { get; private set; }
    public static string Message { get; private set; }

    #region Assert

    public static void Assert(bool condition)
    {
        if (!condition)
        {
            // Cleared so that Message and Details never hold an older failure's text after this
            // one.
            Message = string.Empty;
            Details = string.Empty;
            Debug.LogError("assertion failed");
            if (BreakOnAssert)
            {
                // Debug.Break asks the Unity editor to pause play mode.
                Debug.Break();
            }
        }
    }

    /// <summary>
    /// Fails unconditionally; the overloads that take a bool forward here only when their condition
    /// is false.
    /// </summary>
    public static void Assert(string message)
    {
        Message = message;
        Details = string.Empty;
        Debug.LogError("assertion failed: " + message);
        if (BreakOnAssert)
        {
            Debug.Break();
        }
    }

    public static void Assert(string message, string details)
    {
        Message = message;
        Details = details;
        Debug.LogError("assertion failed: " + message + "\n" + details);
        if (BreakOnAssert)
        {
            Debug.Break();
        }
    }

    public static void Assert(bool condition, string message)
    {
        if (!condition)
        {
            Assert(message);
        }
    }

    public static void Assert(bool condition, string message, string details)
    {
        if (!condition)
        {
            Assert(message, details);
        }
    }

    #endregion

    #region Log

    public static void Log(string message)
    {
        UnityEngine.Debug.Log(message);
    }

    public static void Log(string message, string details)
    {
        UnityEngine.Debug.Log(message + "\n" + details);
    }

    public static void LogError(string message)
    {
        Debug.LogError(message);
        if (BreakOnError)
        {
            Debug.Break();
        }
    }

    public static void LogError(string message, string details)
    {
        Debug.LogError(message + "\n" + details);
        if (BreakOnError)
        {
            Debug.Break();
        }
    }

    public static void LogWarning(string message)
    {
        Debug.LogWarning(message);
    }

    public static void LogWarning(string message, string details)
    {
        Debug.LogWarning(message + "\n" + details);
    }

    #endregion

    #region TAssert

    /// <summary>
    /// Throws an exception with no message and leaves Message and Details unchanged.
    /// </summary>
    public static void TAssert(bool condition)
    {
        if (condition.Equals(false))
        {
            throw new Exception();
        }
    }

    public static void TAssert(string message)
    {
        Message = message;
        Details = string.Empty;
        throw new Exception("assertion failed: " + message);
    }

    public static void TAssert(string message, string details)
    {
        Message = message;
        Details = details;
        throw new Exception("assertion failed: " + message + "\n" + details);
    }

    public static void TAssert(bool condition, string message)
    {
        if (condition.Equals(false))
        {
            TAssert(message);
        }
    }

    public static void TAssert(bool condition, string message, string details)
    {
        if (condition.Equals(false))
        {
            TAssert(message, details);
        }
    }

    #endregion

    #region Stopwatch

    /// <summary>
    /// Keyed by names the caller chooses; a key exists from StartTimeWatch until StopTimeWatch
    /// removes it.
    /// </summary>
    private static Dictionary<string, Stopwatch> stopWatchByKey =
        new Dictionary<string, Stopwatch>();

    /// <summary>
    /// Conditional("FALSE") makes the compiler drop every call to these methods, including argument
    /// evaluation, unless a FALSE symbol is defined where the call is made.
    /// </summary>
    [Conditional("FALSE")]
    public static void StartTimeWatch(string key)
    {
        // Starting an existing key again replaces its stopwatch, so the time measured so far is
        // lost.
        if (stopWatchByKey.ContainsKey(key))
        {
            stopWatchByKey[key] = Stopwatch.StartNew();
        }
        else
        {
            stopWatchByKey.Add(key, Stopwatch.StartNew());
        }
    }

    [Conditional("FALSE")]
    public static void StopTimeWatch(string key, string contextFormat, params object[] args)
    {
        if (stopWatchByKey.ContainsKey(key))
        {
            stopWatchByKey[key].Stop();
            // The first Format inserts contextFormat as plain text, so its own placeholders
            // survive for the second Format with args. Example: "Load {0}" with the argument "map"
            // prints "Load map, ElapsedTime = " followed by the elapsed TimeSpan.
            string context = string.Format("{1}, ElapsedTime = {0} seconds",
                            stopWatchByKey[key].Elapsed,
                            contextFormat);

            Debug.Log(string.Format(context, args));
            stopWatchByKey.Remove(key);
        }
    }

    [Conditional("FALSE")]
    public static void StopTimeWatch(string key, string contextFormat)
    {
        if (stopWatchByKey.ContainsKey(key))
        {
            stopWatchByKey[key].Stop();
            Debug.Log(string.Format("{1}, ElapsedTime = {0} seconds",
                                    stopWatchByKey[key].Elapsed,
                                    contextFormat));
            stopWatchByKey.Remove(key);
        }
    }

    /// <summary>
    /// Reports the running time without stopping the timer or removing its key.
    /// </summary>
    [Conditional("FALSE")]
    public static void LogTimeWatch(string key, string contextFormat)
    {
        if (stopWatchByKey.ContainsKey(key))
        {
            Debug.Log(string.Format("{1}, ElapsedTime = {0} seconds",
                                    stopWatchByKey[key].Elapsed,
                                    contextFormat));
        }
    }

    [Conditional("FALSE")]
    public static void LogTimeWatch(string key, string contextFormat, params object[] args)
    {
        if (stopWatchByKey.ContainsKey(key))
        {
            string context = string.Format("{1}, ElapsedTime = {0} seconds",
                            stopWatchByKey[key].Elapsed,
                            contextFormat);

            Debug.Log(string.Format(context, args));
        }
    }

    #endregion
}
