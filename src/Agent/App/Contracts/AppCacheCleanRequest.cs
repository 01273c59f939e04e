#nullable enable

using System.Collections.Generic;
using Agent.System;

namespace Agent.App.Contracts
{
    /// <summary>
    /// Solicitação para limpar pastas de caches/temporários de aplicativos.
    /// </summary>
    public record AppCacheCleanRequest(
        IReadOnlyList<string>? Paths = null,   // null => usa seeds seguros por padrão
        bool OnlyStale = true,                 // remover apenas itens antigos
        int StaleDays = AppCacheService.DefaultStaleDays, // o que é "antigo"
        bool ToBin = true                      // mandar arquivos à Lixeira (senão exclusão permanente)
    );
}
