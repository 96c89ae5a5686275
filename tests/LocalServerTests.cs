using System.Net;
using System.Text;
using AlmeLio;
using AlmeLio.LocalServer;
using AlmeLio.Utilities;
using ConfigurationData;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Tests;

// The web server's gate: who counts as local and who gets in. In the shared collection, as it
// changes the shared configuration's accounts and proxy settings.
[Collection("Statics")]
public class LocalServerTests : IDisposable
{
    private readonly List<configurationUser> _users = Statics.Conf.Users;
    private readonly string _proxies = Statics.Conf.TrustedProxies;
    private readonly bool _apiPassword = Statics.Conf.APIPassword;
    private readonly AgentDVRServer _server = new();

    public LocalServerTests()
    {
        Statics.Conf.Users = new List<configurationUser>
        {
            new() { ident = "1", username = "admin", uniqueID = "test-id", isAdmin = true, password = EncDec.EncryptData("secret", "test-id") }
        };
        Statics.Conf.TrustedProxies = "";
        Statics.Conf.APIPassword = false;
    }

    public void Dispose()
    {
        Statics.Conf.Users = _users;
        Statics.Conf.TrustedProxies = _proxies;
        Statics.Conf.APIPassword = _apiPassword;
    }

    private static KestrelHttpContext Request(string ip, string basic = null, string forwardedFor = null)
    {
        var ctx = new DefaultHttpContext();
        ctx.Connection.RemoteIpAddress = IPAddress.Parse(ip);
        ctx.Response.Body = new MemoryStream();
        if (basic != null)
            ctx.Request.Headers.Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(basic));
        if (forwardedFor != null)
            ctx.Request.Headers["X-Forwarded-For"] = forwardedFor;
        return new KestrelHttpContext(ctx);
    }

    private async Task<bool> Authorised(KestrelHttpContext c) =>
        await _server.Authorised(c, true, AgentDVRServer.IsLocalRequest(c, out _), Statics.Conf.APIPassword);

    [Theory]
    [InlineData("192.168.1.20", true)]
    [InlineData("172.32.0.5", false)]
    [InlineData("::ffff:10.1.2.3", true)]
    public void LocalMeansThisMachineOrThePrivateNetwork(string ip, bool local)
    {
        Assert.Equal(local, AgentDVRServer.IsLocalRequest(Request(ip), out string seen));
        Assert.Equal(IPAddress.Parse(ip).IsIPv4MappedToIPv6 ? IPAddress.Parse(ip).MapToIPv4().ToString() : ip, seen);
    }

    [Fact]
    public void OnlyATrustedProxyNamesTheCaller()
    {
        Assert.True(AgentDVRServer.IsLocalRequest(Request("127.0.0.1", forwardedFor: "203.0.113.7"), out _));
        Statics.Conf.TrustedProxies = "127.0.0.1";
        Assert.False(AgentDVRServer.IsLocalRequest(Request("127.0.0.1", forwardedFor: "192.168.1.2, 203.0.113.7"), out string ip));
        Assert.Equal("203.0.113.7", ip);
    }

    [Fact]
    public async Task RemoteCallersAreAskedToSignIn()
    {
        var anonymous = Request("203.0.113.7");
        Assert.False(await Authorised(anonymous));
        Assert.Equal(401, anonymous.Context.Response.StatusCode);
        Assert.StartsWith("Basic", anonymous.Context.Response.Headers.WWWAuthenticate.ToString());
        // the licence's user count is 0 without a licence, so no account signs in
        Assert.False(await Authorised(Request("203.0.113.7", "admin:secret")));
    }

    [Fact]
    public async Task LocalCallersNeedThePasswordOnlyWhenTheApiAsksForIt()
    {
        Assert.True(await Authorised(Request("192.168.1.20")));
        Statics.Conf.APIPassword = true;
        Assert.False(await Authorised(Request("192.168.1.20")));
        // with no account to sign in with, a local caller still gets in
        Statics.Conf.Users = new List<configurationUser>();
        Assert.True(await Authorised(Request("192.168.1.20")));
    }
}
