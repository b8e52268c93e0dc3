/*
 * Drives the screen-access API with an admin and an operator client on one WebFactory, checking
 * that the operator sees the seeded layout only while a grant row with canView allows it. Each
 * step depends on the rows left by the one before: the grant made by the first POST is later
 * updated, overwritten in bulk and finally deleted by its id.
 */
using System.Net;
using System.Net.Http.Json;

namespace CyneFen.Tests;

public class ScreenAccessApiTests
{
    [Fact]
    public async Task ScreenAccessGrantsDecideWhatAnOperatorSees()
    {
        await using var factory = new WebFactory();
        var admin = await factory.SignInAsync("admin");
        var operatorClient = await factory.SignInAsync("operator");
        // These ids assume the seed data: admin is user 1, operator is user 2, and there is a
        // single layout 1. The bulk request and the per-user delete use them directly.
        const int adminId = 1, operatorId = 2, layoutId = 1;

        // Before any grant exists, the admin passes the check and gets the layout marked
        // isDefault, while the operator gets an empty list and false.
        Assert.True((await (await admin.GetAsync($"/api/screenaccess/check/{layoutId}")).JsonAsync()).GetBoolean());
        Assert.True((await (await admin.GetAsync("/api/screenaccess/my-layouts")).JsonAsync())[0].GetProperty("isDefault").GetBoolean());
        Assert.Equal(0, (await (await operatorClient.GetAsync("/api/screenaccess/my-layouts")).JsonAsync()).GetArrayLength());
        Assert.False((await (await operatorClient.GetAsync($"/api/screenaccess/check/{layoutId}")).JsonAsync()).GetBoolean());

        var created = await admin.PostAsJsonAsync("/api/screenaccess", new { userId = operatorId, layoutId, canView = true });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var accessId = (await created.JsonAsync()).GetProperty("id").GetInt32();
        // A second grant for the same user and layout is refused with Conflict, and an unknown
        // user id gets BadRequest.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/api/screenaccess", new { userId = operatorId, layoutId })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/screenaccess", new { userId = 99, layoutId })).StatusCode);
        var mine = await (await operatorClient.GetAsync("/api/screenaccess/my-layouts")).JsonAsync();
        // The grant set only canView, so canEdit stays false.
        Assert.Equal(("Default", false), (mine[0].GetProperty("layoutName").GetString(), mine[0].GetProperty("canEdit").GetBoolean()));
        Assert.True((await (await operatorClient.GetAsync($"/api/screenaccess/check/{layoutId}")).JsonAsync()).GetBoolean());

        // Only canEdit is sent, yet canView comes back true, so fields left out keep their stored
        // values.
        var updated = await (await admin.PutAsJsonAsync($"/api/screenaccess/{accessId}", new { canEdit = true })).JsonAsync();
        Assert.Equal(("operator", true, true), (updated.GetProperty("userName").GetString(), updated.GetProperty("canView").GetBoolean(), updated.GetProperty("canEdit").GetBoolean()));
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync("/api/screenaccess/bulk", new { layoutId, userIds = new[] { adminId, operatorId }, canView = false })).StatusCode);
        // Two rows after the bulk call means the operator's existing row was rewritten rather than
        // duplicated, and the admin gained one.
        Assert.Equal(2, (await (await admin.GetAsync("/api/screenaccess")).JsonAsync()).GetArrayLength());
        // With canView now false, the operator's layout disappears again.
        Assert.Equal(0, (await (await operatorClient.GetAsync("/api/screenaccess/my-layouts")).JsonAsync()).GetArrayLength());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/screenaccess/{accessId}")).StatusCode);
        // Deleting an id that is already gone answers NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/screenaccess/{accessId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/screenaccess/user/{adminId}")).StatusCode);
        // The per-user delete removed the admin's bulk row, which leaves the layout with no
        // grants.
        Assert.Equal(0, (await (await admin.GetAsync($"/api/screenaccess/layout/{layoutId}")).JsonAsync()).GetArrayLength());
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.GetAsync("/api/screenaccess")).StatusCode);
    }
}
