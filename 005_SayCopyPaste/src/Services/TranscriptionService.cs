using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SayCopyPaste.Services;

/// <summary>
/// Uploads one recording to the transcription endpoint (multipart "file" = the WAV, optional
/// "prompt" = the vocabulary's correct terms) with the account's session token. The server gives
/// the text and its Pro/trial verdict; 401/402/403 mean no subscription, other failures mean the
/// service could not be reached.
/// </summary>
public sealed class TranscriptionService
{
    /// <summary>
    /// Ninety seconds covers the upload plus the transcription. Past that, HttpClient cancels and
    /// the catch below reports a slow service.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

    public async Task<TranscriptionResult> TranscribeAsync(byte[] wav, CancellationToken ct = default)
    {
        // Checked before the token is fetched, so an oversized recording fails without any network
        // call.
        if (wav.Length > Constants.Server.MaxUploadBytes)
            throw new InvalidOperationException("That recording is too long to transcribe. Keep dictations under about 13 minutes.");
        string token;
        try { token = await CentralAuthService.Instance.GetSessionTokenAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { token = ""; DiagnosticLogBuffer.Shared.Add("warn", "transcribe", "session_token_unavailable", ex); }
        if (string.IsNullOrWhiteSpace(token))
            throw new SubscriptionRequiredException("Sign in to SayCopyPaste to transcribe.");

        using var form = new MultipartFormDataContent();
        var audio = new ByteArrayContent(wav);
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(audio, "file", "dictation.wav");
        // Only the correct spellings go in the prompt, comma-separated, e.g. "Kubernetes,
        // PostgreSQL". An empty vocabulary sends no prompt part.
        var prompt = string.Join(", ", VocabularyStore.Instance.Entries.Select(e => e.Correct));
        if (prompt.Length > 0) form.Add(new StringContent(prompt), "prompt");
        using var request = new HttpRequestMessage(HttpMethod.Post, Constants.Server.TranscribeUrl) { Content = form };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        HttpResponseMessage response;
        // Only a TaskCanceledException without the caller's cancellation counts as a timeout; the
        // caller's own cancellation propagates unchanged.
        try { response = await Http.SendAsync(request, ct).ConfigureAwait(false); }
        catch (HttpRequestException ex) { throw new ServiceUnavailableException($"Couldn't reach the transcription service ({ex.Message})."); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new ServiceUnavailableException("The transcription service took too long to answer."); }
        using (response)
        {
            // Checked before the generic failure, so 401, 402 and 403 read as no subscription
            // rather than an outage.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.PaymentRequired or HttpStatusCode.Forbidden)
                throw new SubscriptionRequiredException(await ErrorMessageAsync(response, "SayCopyPaste Pro is needed to keep dictating.", ct).ConfigureAwait(false));
            if (!response.IsSuccessStatusCode)
                throw new ServiceUnavailableException(await ErrorMessageAsync(response, $"The transcription service answered {(int)response.StatusCode}.", ct).ConfigureAwait(false));
            // With no options the web defaults apply. A JSON null body becomes an
            // unavailable-service error.
            return await response.Content.ReadFromJsonAsync<TranscriptionResult>(ct).ConfigureAwait(false)
                   ?? throw new ServiceUnavailableException("The transcription service sent an empty answer.");
        }
    }

    /// <summary>The body's "error" or "message" field when it has one, else <paramref name="fallback"/>.</summary>
    private static async Task<string> ErrorMessageAsync(HttpResponseMessage response, string fallback, CancellationToken ct)
    {
        try
        {
            // An empty or non-JSON body, or a root that is not an object, throws and lands on the
            // fallback.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            foreach (var name in new[] { "error", "message" })
                if (doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString()!;
        }
        catch (Exception) { }
        return fallback;
    }
}
