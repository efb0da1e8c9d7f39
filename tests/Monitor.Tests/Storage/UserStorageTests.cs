/*
 * Tests UserManagementService and Pbkdf2PasswordHasher against a temporary database. Usernames are
 * trimmed and compared without case, the first administrator can be created only once, and
 * operators can be disabled, enabled again and given a new password, while the administrator
 * cannot be disabled. The hasher test changes one piece of a stored hash at a time and checks that
 * each change fails verification.
 */
using Monitor.Application.Users;
using Monitor.Infrastructure.Database;
using Monitor.Infrastructure.Security;

namespace Monitor.Tests.Storage;

public sealed class UserStorageTests
{
    private static readonly DateTimeOffset T0 = DeviceRepositoryTests.T0;

    [Fact]
    public async Task First_administrator_is_created_once_and_signs_in_by_any_case()
    {
        using var temp = await TempDatabase.CreateAsync();
        var users = new UserManagementService(new UserRepository(temp.Database), new Pbkdf2PasswordHasher());

        // Surrounding spaces are trimmed, so the stored name is "admin".
        var admin = await users.CreateFirstAdministratorAsync(" admin ", "Admin-Password-1", T0);
        // Once an administrator exists, a second first-administrator call is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.CreateFirstAdministratorAsync("second", "Admin-Password-2", T0));

        Assert.Equal(("admin", UserRole.Administrator, true, T0), (admin.Username, admin.Role, admin.Enabled, admin.CreatedAt));
        var signedIn = await users.AuthenticateAsync("ADMIN", "Admin-Password-1");
        Assert.Equal(admin, signedIn.User);
        Assert.False((await users.AuthenticateAsync("admin", "Admin-Password-2")).IsAuthenticated);
        Assert.Single(await users.ListAsync());
    }

    [Fact]
    public async Task Operators_are_unique_can_be_disabled_and_reset_but_the_administrator_cannot()
    {
        using var temp = await TempDatabase.CreateAsync();
        var users = new UserManagementService(new UserRepository(temp.Database), new Pbkdf2PasswordHasher());
        var admin = await users.CreateFirstAdministratorAsync("admin", "Admin-Password-1", T0);
        var op = await users.CreateOperatorAsync("operator1", "Operator-Pass-1", T0);

        Assert.Equal(UserRole.Operator, op.Role);
        // A username that differs only in case counts as a duplicate.
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.CreateOperatorAsync("OPERATOR1", "Operator-Pass-2", T0));
        // The administrator cannot be disabled through the operator call.
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.SetOperatorEnabledAsync(admin.Id, false));

        Assert.False((await users.SetOperatorEnabledAsync(op.Id, false)).Enabled);
        Assert.False((await users.AuthenticateAsync("operator1", "Operator-Pass-1")).IsAuthenticated);
        await users.SetOperatorEnabledAsync(op.Id, true);
        await users.ResetOperatorPasswordAsync(op.Id, "Operator-Pass-2");
        // After a reset the old password no longer signs in.
        Assert.False((await users.AuthenticateAsync("operator1", "Operator-Pass-1")).IsAuthenticated);
        Assert.True((await users.AuthenticateAsync("operator1", "Operator-Pass-2")).IsAuthenticated);
    }

    [Fact]
    public void Hasher_salts_each_hash_and_refuses_wrong_or_malformed_hashes()
    {
        var hasher = new Pbkdf2PasswordHasher();
        var hash = hasher.Hash("Secret-Password");
        var parts = hash.Split('$');

        // Hashing the same password twice gives different strings because each hash is salted
        // separately.
        Assert.NotEqual(hash, hasher.Hash("Secret-Password"));
        Assert.True(hasher.Verify("Secret-Password", hash));
        Assert.False(hasher.Verify("secret-password", hash));
        // The variants drop the last part, replace the second part with "x", make the last part
        // invalid base64, or swap the last part for the third. Each must fail verification.
        Assert.False(hasher.Verify("Secret-Password", string.Join('$', parts[..3])));
        Assert.False(hasher.Verify("Secret-Password", string.Join('$', parts[0], "x", parts[2], parts[3])));
        Assert.False(hasher.Verify("Secret-Password", string.Join('$', parts[0], parts[1], parts[2], "not base64!")));
        Assert.False(hasher.Verify("Secret-Password", string.Join('$', parts[0], parts[1], parts[2], parts[2])));
    }
}
