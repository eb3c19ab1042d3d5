/*
 * Declares three delegate signatures: one for writing a grouped, keyed JSON value, one for logging
 * a message with an object, and one parameterless callback.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

public delegate void LogEventToPrivateDataTableInDatabaseDelegate(string group, string keySuffix, string valueAsJSON, bool makeKeyUnique, bool writeEveryLogin);
public delegate void UnityLogDelegate(string message, object unityObject);
public delegate void stopDelegate();
