using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;
using SolvaVia.Services.Unlock;

namespace SolvaVia.Tests;

public sealed class ServicesPasswordUnlockTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("solvavia-unlock-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Unlock_WithThePassword_GoesThroughTheCredentialEngine()
    {
        var engine = InfrastructureCredentialTests.NewEngine(Path.Combine(_root, "credential.dat"));
        var password = "owner password".AsMemory();
        await engine.InitializeAsync(password, password);
        var controller = new UnlockController([new PasswordAuthenticationProvider(engine)]);
        var session = UnlockSession.Create(DateTimeOffset.UtcNow);

        using (var wrong = UnlockRequest.Create(session, "not it at all"))
        {
            Assert.Equal(UnlockResultStatus.Failure, (await controller.AuthenticateAsync(wrong)).Status);
        }

        using var right = UnlockRequest.Create(session, password.Span);
        Assert.Equal(UnlockResultStatus.Success, (await controller.AuthenticateAsync(right)).Status);
    }
}
