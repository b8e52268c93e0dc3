/*
 * Checks that the API answers 401 to anonymous calls, that sign-in with user name and password
 * opens it and sign-out closes it again, and that an operator may list PLC connections but gets
 * 403 when creating one.
 */
using System.Net;
using System.Net.Http.Json;

namespace CyneFen.Tests;

public class AuthApiTests
{
    [Fact]
    public async Task SignInAndSignOut()
    {
        await using var factory = new WebFactory();
        var client = factory.CreateClient();

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/plcconnections")).StatusCode);
        var wrong = await client.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        var login = await client.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "admin" });
        // The login response is a JSON object of strings, and its role for admin is "Admin".
        Assert.Equal("Admin", (await login.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["role"]);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/plcconnections")).StatusCode);

        await client.PostAsync("/api/auth/logout", null);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/plcconnections")).StatusCode);
        // The database file cynefen.db has been created under the factory's root folder.
        Assert.True(File.Exists(Path.Combine(factory.Root, "cynefen.db")));
    }

    [Fact]
    public async Task OperatorIsRefusedWhatOnlyAdminMayDo()
    {
        await using var factory = new WebFactory();
        var client = await factory.SignInAsync("operator");

        var create = await client.PostAsJsonAsync("/api/plcconnections", new { name = "x", amsNetId = "1.1.1.1.1.1" });
        Assert.Equal(HttpStatusCode.Forbidden, create.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/plcconnections")).StatusCode);
    }
}
