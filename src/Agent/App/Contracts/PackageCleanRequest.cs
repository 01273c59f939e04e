#nullable enable

using System.Collections.Generic;

namespace Agent.App.Contracts
{
    /// <summary>
    /// Solicitação para limpar cache de pacotes (ex.: %LOCALAPPDATA%\Package Cache).
    /// </summary>
    public record PackageCleanRequest(
        IReadOnlyList<string> Paths,   // diretórios alvo (ex.: {LOCALAPPDATA}\Package Cache)
        bool RecycleToBin = true       // mandar para Lixeira (true) ou excluir permanentemente (false)
    );
}
