/*
 * The local text model as the notes and translation services use it: one completion for a chat
 * request, and the token count of that request's whole prompt.
 */
namespace Ixdano.Intelligence;

public interface ILocalTextRuntime
{
    Task<string> GenerateAsync(LocalTextRequest request, CancellationToken cancellationToken = default);

    Task<int> CountPromptTokensAsync(LocalTextRequest request, CancellationToken cancellationToken = default);
}
