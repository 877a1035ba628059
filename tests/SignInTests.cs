using System.Text.Json;
using FENREVIA.Framework.Backend.RequestHandlers;
using Xunit;

namespace FENREVIA.Framework.Backend.Tests;

[Collection("Server")]
public class SignInTests(ServerFixture fixture)
{
    [Fact]
    public async Task Login_over_a_websocket_answers_the_token_and_the_user_without_password()
    {
        var user = ServerFixture.CreateUser();
        using var socket = await fixture.ConnectAsync();
        var id = Guid.NewGuid();

        var reply = await ServerFixture.SendRawAsync(socket, JsonSerializer.Serialize(new
        {
            id,
            name = "Login",
            data = new { username = user.Username, password = ServerFixture.Password }
        }));

        Assert.Equal(id, reply.GetProperty("id").GetGuid());
        var data = reply.GetProperty("data");
        Assert.Equal((int)LoginStatus.Success, data.GetProperty("status").GetInt32());
        Assert.NotEmpty(data.GetProperty("token").GetString()!);
        Assert.Equal(user.Username, data.GetProperty("user").GetProperty("username").GetString());
        Assert.DoesNotContain("password", reply.GetRawText(), StringComparison.OrdinalIgnoreCase);
    }
}
