/*
 * Declares a log target with three levels; only errors take an optional exception.
 */
using System;

namespace App.Configuration;

public interface ILogSink
{
    void WriteInfo(string message);

    void WriteWarning(string message);

    void WriteError(string message, Exception? exception = null);
}
