#nullable enable

using System.Runtime.CompilerServices;

namespace Agent.App.Contracts
{
    /// <summary>
    /// Solicitação para ejetar FYE2/reinstalação.
    /// </summary>
    public record ReinstallEjectRequest(string IsoPath);
}
