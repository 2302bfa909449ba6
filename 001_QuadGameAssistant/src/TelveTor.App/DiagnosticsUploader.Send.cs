using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace TelveTor.App;

internal sealed partial class DiagnosticsUploader
{
    /// <summary>
    /// Posts one chunk of a log, redacted, to the first upload address that takes it: the relay set in
    /// Settings.LiveRelayUrl when there is one (the same server live help uses), else the fixed endpoints in turn. Any 2xx
    /// counts as sent. A failure is written to the activity log once per distinct problem, not at every retry.
    /// </summary>
    private async Task<bool> SendAsync(string fileName, byte[] chunk, CancellationToken ct)
    {
        var relay = _controller.Settings.LiveRelayUrl;
        string[] endpoints = string.IsNullOrWhiteSpace(relay) ? Endpoints : [relay.TrimEnd('/') + "/diag/upload"];
        var query = $"?file={Uri.EscapeDataString(fileName)}&machine={SafeMachine()}&id={Uri.EscapeDataString(_controller.InstallId)}";
        var problem = "";
        foreach (var endpoint in endpoints)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint + query)
                {
                    Content = new StringContent(Redact(Encoding.UTF8.GetString(chunk)), Encoding.UTF8, "text/plain"),
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                using var response = await _http.SendAsync(request, ct);
                if (response.IsSuccessStatusCode)
                {
                    LastStatus = $"Logs sent at {DateTime.Now:HH:mm}";
                    _lastProblem = null;
                    return true;
                }
                problem = $"{endpoint} answered {(int)response.StatusCode} {response.ReasonPhrase}";
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                problem = $"{endpoint}: {ex.Message}";
            }
        }
        LastStatus = "Couldn't send logs: " + problem;
        if (problem != _lastProblem)
        {
            _lastProblem = problem;
            ActivityLog.Write("diagnostics", LastStatus);
        }
        return false;
    }
}
