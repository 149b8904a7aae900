/*
 * Integration tests that start the whole app in memory and call the cvauth/ldap routes over HTTP.
 * They assert status codes and fragments of the JSON bodies. The tests depend on a directory under
 * corp.test holding two users, the groups Staff and Empty, and the host web.corp.test.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;
using static System.Net.HttpStatusCode;

public class AuthControllerTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    private const string Alice = "cn=Alice,dc=corp,dc=test";
    /// <summary>
    /// The domain is fixed. A null username makes the handler bind with the configured service
    /// account.
    /// </summary>
    private static object Request(string username = null, string password = null, string filter = "*") =>
        new { domain = "corp.test", username, password, filter };
    private readonly HttpClient client = factory.CreateClient();

    private async Task<string> Body(HttpStatusCode status, string route, object body = null)
    {
        route = "cvauth/ldap" + route;
        // A body selects a POST with JSON; without one the call is a GET.
        var response = await (body == null ? client.GetAsync(route) : client.PostAsJsonAsync(route, body));
        // The status is checked before the body is read, so a failing test reports the status
        // code.
        Assert.Equal(status, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task LogIn()
    {
        Assert.Contains(Alice, await Body(OK, "", Request("alice", "alice-pass")));
        // A wrong password yields NotFound with an empty body.
        Assert.Empty(await Body(NotFound, "", Request("alice", "bob-pass")));
    }

    [Fact]
    public async Task UserInfo()
    {
        Assert.Contains("Alice Smith", await Body(OK, "/user/corp.test/alice"));
        Assert.Contains("cn=Bob", await Body(OK, "/email/bob@corp.test"));
        // An unknown user still returns a JSON body, with isinfoSet false.
        Assert.Contains("isinfoSet\":false", await Body(NotFound, "/user/corp.test/nobody"));
    }

    [Fact]
    public async Task SearchUsersAndGroups()
    {
        // Both route prefixes must give the same results for users and groups.
        foreach (var route in new[] { "/search", "/filter" })
        {
            var users = await Body(OK, route + "/users", Request(filter: "a*"));
            Assert.Contains(Alice, users);
            Assert.DoesNotContain("Bob", users);
            Assert.Contains("[\"Empty\"]", await Body(OK, route + "/groups", Request(filter: "E*")));
        }
    }

    [Fact]
    public async Task SearchForGroup()
    {
        Assert.Contains("[\"Staff\"]", await Body(OK, "/search/group/Staff", Request()));
        // Binding as Alice's DN with the wrong password makes Find return null, which surfaces as
        // NotFound.
        await Body(NotFound, "/search/group/Staff", Request(Alice, "bob-pass"));
    }

    [Fact]
    public async Task GroupMembers()
    {
        var members = await Body(OK, "/search/members/Staff", Request());
        Assert.Contains(Alice, members);
        Assert.Contains("cn=Bob", members);
        await Body(NotFound, "/search/members/Empty", Request());
    }

    [Fact]
    public async Task SPNsAndServers()
    {
        Assert.Contains("HTTP/web.corp.test\",\"HOST/web.corp.test", await Body(OK, "/search/spn", Request()));
        Assert.Contains("[\"web.corp.test\"]", await Body(OK, "/search/servers", Request()));
    }

    [Fact]
    public async Task SearchUser()
    {
        // The search runs bound as Alice's DN rather than as the configured account.
        var login = Request(Alice, "alice-pass");
        Assert.Contains("cn=Bob", await Body(OK, "/search/user/bob", login));
        await Body(NotFound, "/search/user/nobody", login);
    }
}
