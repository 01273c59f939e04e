#nullable enable

using System.Runtime.CompilerServices;

namespace Agent.App.Contracts
{
    /// <summary>
    /// Solicitação para gerar snapshot de espaço em disco.
    /// </summary>
    public record SpaceSnapshotRequest(
        bool Full = false,    // profundidade máxima (arquivos individuais)
        string? Drive = null  // ex.: "C:" (null = descobre automático)
    );
}
