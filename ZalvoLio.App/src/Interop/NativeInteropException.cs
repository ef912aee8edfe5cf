namespace ZalvoLio.App.Interop;

using System;

/// <summary>
/// Exception thrown when native interop calls fail
/// </summary>
public class NativeInteropException : Exception
{
    /// <summary>
    /// Carries the native last-error text when one is available.
    /// </summary>
    public NativeInteropException(string message) : base(message)
    { }
}
