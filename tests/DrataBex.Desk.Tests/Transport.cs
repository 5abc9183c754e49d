/*
 * Lets tests answer HTTP calls in-process. Each request's body is read once, then the method, the
 * path with query and the body are recorded. The test's answer function gets the request and the
 * body already read, and builds the reply from them.
 */
using System.Net;
using System.Text;

namespace DrataBex.Desk.Tests;

/// <summary>A test's own answers behind an HttpClient, with every request it was sent.</summary>
internal sealed class Transport(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpMethod Method, string Uri, string Body)> Requests { get; } = [];

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public HttpClient Client() => new(this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
        // Locked because requests may arrive from several threads at once.
        lock (Requests) Requests.Add((request.Method, request.RequestUri!.PathAndQuery, body));
        return answer(request, body);
    }
}
