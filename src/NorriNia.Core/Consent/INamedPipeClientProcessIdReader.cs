using System.IO.Pipes;

namespace NorriNia.Core.Consent;

/// <summary>
/// Reads the process id of the client connected to a <see cref="NamedPipeServerStream"/>.
/// </summary>
public interface INamedPipeClientProcessIdReader
{
    /// <summary>
    /// Returns false when no nonzero client process id could be read; processId is then 0 or
    /// unusable.
    /// </summary>
    bool TryRead(NamedPipeServerStream pipe, out uint processId);
}
