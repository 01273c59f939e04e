#nullable enable

namespace Agent.App.Contracts
{
    /// <summary>Solicitação para atualizar as configurações do Feedback Drawer (endpoint e enabled).</summary>
    public record FeedbackConfigRequest(bool Enabled, string Endpoint);
}
