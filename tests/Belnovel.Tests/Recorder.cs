using LicenseServer;

namespace Belnovel.Tests;

/// <summary>Records each request's path; answers with the test's own reply, else hands on to the stand-in.</summary>
sealed class Recorder(Func<HttpRequestMessage, HttpResponseMessage>? answer = null)
    : DelegatingHandler(new RefusingLicenseBroker())
{
    public List<string> Paths { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Paths.Add(request.RequestUri!.AbsolutePath);
        return answer is null ? base.SendAsync(request, ct) : Task.FromResult(answer(request));
    }
}
