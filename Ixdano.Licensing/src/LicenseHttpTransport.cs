using System.Net.Http.Headers;
using System.Text.Json;

namespace Ixdano.Licensing;

/// <summary>
/// Posts licensing requests to Origin + ApiPrefix + operation. An error answer becomes a
/// LicenseServiceException carrying the service's code and message.
/// </summary>
public sealed class LicenseHttpTransport(LicenseConfiguration configuration) : ILicenseTransport, IDisposable
{
    private readonly HttpClient client = new();

    public async Task<byte[]> PostAsync(string operation, byte[] body, CancellationToken cancellationToken)
    {
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await client.PostAsync(new Uri(configuration.Origin, configuration.ApiPrefix + operation), content, cancellationToken).ConfigureAwait(false);
        var data = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return data;
        // The service answers errors as {"code", "message", "authoritativeDenial"}; any other
        // error body is reported by its HTTP status.
        var status = (int)response.StatusCode;
        LicenseServiceException failure;
        try
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            failure = new LicenseServiceException(
                root.GetProperty("code").GetString() ?? $"http_{status}",
                root.GetProperty("message").GetString() ?? throw new JsonException(),
                root.TryGetProperty("authoritativeDenial", out var denial) && denial.ValueKind == JsonValueKind.True);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            failure = new LicenseServiceException($"http_{status}", $"The Windows licensing service could not complete the request (HTTP {status}).");
        }
        throw failure;
    }

    public void Dispose() => client.Dispose();
}
