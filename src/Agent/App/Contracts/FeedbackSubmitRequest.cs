#nullable enable

namespace Agent.App.Contracts
{
    /// <summary>Solicitação para enviar opinião (feedback) do usuário.</summary>
    public record FeedbackSubmitRequest(
        string? Category,   // "bugs"|"duvidas"|"elogios"|"sugestoes" (ou null)
        int Rating,         // 1..5 (0 = sem nota)
        string? Text        // mensagem do usuário
    );
}
