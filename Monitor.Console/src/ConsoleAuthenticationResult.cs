namespace Monitor.Console;

/// <summary>
/// 现场 Console 登录结果。
/// </summary>
/// <param name="IsAuthenticated">是否认证成功。</param>
/// <param name="DisplayName">顶栏展示名称。</param>
/// <param name="Role">RBAC 角色。</param>
/// <param name="SubjectId">审计主体标识。</param>
public sealed record ConsoleAuthenticationResult(
    bool IsAuthenticated,
    string DisplayName,
    ShellUserRole Role,
    string SubjectId)
{
    /// <summary>
    /// 创建一个认证成功的登录结果。
    /// </summary>
    /// <param name="displayName">展示名称。</param>
    /// <param name="role">用户角色。</param>
    /// <param name="subjectId">审计标识。</param>
    /// <returns>认证成功结果。</returns>
    public static ConsoleAuthenticationResult Succeeded(string displayName, ShellUserRole role, string? subjectId = null) =>
        new(true, displayName, role, subjectId ?? displayName);

    /// <summary>
    /// 创建一个认证失败的登录结果。
    /// </summary>
    /// <returns>认证失败结果。</returns>
    public static ConsoleAuthenticationResult Failed() => new(false, string.Empty, ShellUserRole.Operator, string.Empty);
}
