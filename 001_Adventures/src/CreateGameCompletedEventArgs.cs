using System;
using System.ComponentModel;

/// <summary>
/// Wraps game-creation results in the BackgroundWorker completion shape. The parameterless form
/// means no result, no error and not cancelled.
/// </summary>
public class CreateGameCompletedEventArgs : RunWorkerCompletedEventArgs
{
    public CreateGameCompletedEventArgs() : base(null, null, false)
    {
    }

    public CreateGameCompletedEventArgs(object result, Exception error, bool cancelled) : base(result, error, cancelled)
    {
    }

    /// <summary>
    /// Copies another completion's Result, Error and Cancelled. Reading Result rethrows when that
    /// completion has an Error.
    /// </summary>
    public CreateGameCompletedEventArgs(RunWorkerCompletedEventArgs e) : base(e.Result, e.Error, e.Cancelled)
    {
    }
}
