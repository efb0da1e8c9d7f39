using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using Monitor.Application.Runtime;
using Monitor.Application.Users;
using Monitor.Service.Rpc;

namespace Monitor.Service.Runtime;

/// <summary>
/// Signs console users in and maps each request's session token to its user's principal. Sessions
/// live in memory only, so a service restart signs everyone out.
/// </summary>
public sealed class RuntimeSessionService : IRpcAuthorizationService
{
    private static readonly RpcPrincipal Anonymous = new("anonymous", RpcRole.Anonymous);

    private readonly IUserAuthenticationService _authentication;
    private readonly ConcurrentDictionary<string, RpcPrincipal> _sessions = new(StringComparer.Ordinal);

    public RuntimeSessionService(IUserAuthenticationService authentication)
    {
        _authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
    }

    public async Task<RuntimeAuthenticationResult> AuthenticateAsync(
        RuntimeAuthenticationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var result = await _authentication
            .AuthenticateAsync(request.Username, request.Password, cancellationToken)
            .ConfigureAwait(false);
        if (!result.IsAuthenticated || result.User is null)
        {
            return new RuntimeAuthenticationResult(false, null, null);
        }

        // 32 random bytes: a token cannot be guessed from another one or from the user.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var role = result.User.Role switch
        {
            UserRole.Administrator => RpcRole.Administrator,
            UserRole.Operator => RpcRole.Operator,
            _ => throw new InvalidOperationException($"User role {result.User.Role} has no RPC role.")
        };
        // The subject is the numeric user id as text: alarms record it as HandledBy, and
        // RevokeUserSessions is called with it.
        _sessions[token] = new RpcPrincipal(result.User.Id.ToString(CultureInfo.InvariantCulture), role);
        return new RuntimeAuthenticationResult(true, token, result.User);
    }

    public RpcAuthorizationResult Authorize(RpcCommandRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.SessionToken is null)
        {
            return RpcAuthorizationResult.Allow(Anonymous);
        }

        return _sessions.TryGetValue(request.SessionToken, out var principal)
            ? RpcAuthorizationResult.Allow(principal)
            : RpcAuthorizationResult.Deny("invalid_session");
    }

    public void RevokeUserSessions(string subjectId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);
        foreach (var session in _sessions)
        {
            if (session.Value.SubjectId == subjectId)
            {
                _sessions.TryRemove(session);
            }
        }
    }
}
