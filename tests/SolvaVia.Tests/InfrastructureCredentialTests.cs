/*
 * Tests the file-backed CredentialEngine: first-time setup, verification, the temporary block
 * after failed attempts, and deleting then re-creating the password. Each test instance works in
 * its own temporary folder with credential.dat, deleted on Dispose. NewEngine is also used by
 * AppTests.Graph, so the app graph gets an engine built the same way.
 */
using SolvaVia.Core.Enums;
using SolvaVia.Core.Models;
using SolvaVia.Infrastructure.Credentials;

namespace SolvaVia.Tests;

public sealed class InfrastructureCredentialTests : IDisposable
{
    private static readonly ReadOnlyMemory<char> Password = "correct horse battery".AsMemory();
    private readonly string _root = Directory.CreateTempSubdirectory("solvavia-credential-").FullName;

    private string FilePath => Path.Combine(_root, "credential.dat");

    /// <summary>
    /// Builds an engine over the given file with 100,000 PBKDF2 iterations; every other policy
    /// value is left at its default.
    /// </summary>
    internal static CredentialEngine NewEngine(string filePath) =>
        new(new CredentialConfiguration(filePath, new CredentialPolicy(pbkdf2Iterations: 100_000)));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task FirstStart_PasswordIsCreatedVerifiedAndBlockedAfterPolicyFailures()
    {
        var engine = NewEngine(FilePath);
        Assert.Equal(CredentialStatus.NotInitialized, await engine.GetStatusAsync());
        // A mismatched confirmation and a too-short password are both refused while no password
        // exists yet.
        Assert.Equal(CredentialInitializationStatus.ConfirmationMismatch,
            (await engine.InitializeAsync(Password, "correct horse battery!".AsMemory())).Status);
        Assert.Equal(CredentialInitializationStatus.PolicyRejected,
            (await engine.InitializeAsync("short".AsMemory(), "short".AsMemory())).Status);

        Assert.True((await engine.InitializeAsync(Password, Password)).IsSuccess);
        // The file must not contain the password as plain text.
        Assert.DoesNotContain(Password.ToString(), File.ReadAllText(FilePath));
        Assert.Equal(CredentialStatus.Ready, await engine.GetStatusAsync());
        // A second engine over the same file verifies the password, so it is read back from disk
        // rather than held in memory.
        Assert.True((await NewEngine(FilePath).VerifyAsync(Password)).IsSuccess);

        Assert.Equal(CredentialVerificationStatus.InvalidPassword, (await engine.VerifyAsync("wrong one".AsMemory())).Status);
        Assert.Equal(CredentialVerificationStatus.InvalidPassword, (await engine.VerifyAsync("wrong two".AsMemory())).Status);
        // The third wrong password in a row already returns TemporarilyBlocked, and then even the
        // correct password is refused with a positive RetryAfter.
        Assert.Equal(CredentialVerificationStatus.TemporarilyBlocked, (await engine.VerifyAsync("wrong three".AsMemory())).Status);
        var blocked = await engine.VerifyAsync(Password);
        Assert.Equal(CredentialVerificationStatus.TemporarilyBlocked, blocked.Status);
        Assert.True(blocked.RetryAfter > TimeSpan.Zero);
    }

    [Fact]
    public async Task ChangePassword_WrongCurrentPasswordKeepsTheOldOne()
    {
        var engine = NewEngine(FilePath);
        await engine.InitializeAsync(Password, Password);

        // DeleteAsync needs the current password; a wrong one leaves the old password verifiable.
        Assert.Equal(CredentialVerificationStatus.InvalidPassword, (await engine.DeleteAsync("not the password".AsMemory())).Status);
        Assert.True((await engine.VerifyAsync(Password)).IsSuccess);

        // After deletion InitializeAsync is accepted again, and only the new password verifies.
        Assert.True((await engine.DeleteAsync(Password)).IsSuccess);
        var replacement = "another long password".AsMemory();
        Assert.True((await engine.InitializeAsync(replacement, replacement)).IsSuccess);
        Assert.True((await engine.VerifyAsync(replacement)).IsSuccess);
        Assert.Equal(CredentialVerificationStatus.InvalidPassword, (await engine.VerifyAsync(Password)).Status);
    }
}
