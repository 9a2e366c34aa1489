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
    /// Copies another completion's Result, Error and Cancelled. Result is copied only when that
    /// completion has no Error and was not cancelled, since reading it otherwise rethrows.
    /// </summary>
    public CreateGameCompletedEventArgs(RunWorkerCompletedEventArgs e) : base(e.Error == null && !e.Cancelled ? e.Result : null, e.Error, e.Cancelled)
    {
    }
}
