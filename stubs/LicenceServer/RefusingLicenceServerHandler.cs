// Stand-in for the licence server, which cannot be had here. It always refuses: every request gets
// 403 with an unsigned refusal body, so no licence is ever issued through it.
using System.Net;
using System.Text;

namespace Peldedex.Stubs.LicenceServer;

public sealed class RefusingLicenceServerHandler : HttpMessageHandler
{
    public List<Uri> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request.RequestUri!);
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)
        {
            Content = new StringContent("{\"code\":\"licence-refused\"}", Encoding.UTF8, "application/json")
        });
    }
}
