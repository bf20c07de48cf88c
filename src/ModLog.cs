/*
 * Static logging helpers that prefix every message with ModConstants.LogPrefix before handing it
 * to Log; Exception substitutes a placeholder exception when given null.
 */
using System;
using Mafi;

namespace NekLite;

internal static class ModLog
{
    public static void Info(string message)
    {
        Log.Info(ModConstants.LogPrefix + message);
    }

    public static void Warning(string message)
    {
        Log.WarningOnce(ModConstants.LogPrefix + message);
    }

    public static void Exception(Exception exception, string message)
    {
        Log.Exception(exception ?? new Exception("Unknown exception."), ModConstants.LogPrefix + message);
    }
}
