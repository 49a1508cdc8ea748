/*
 * The roles a user can hold, in rising order, and the user a session runs as. A fresh UserInfo is
 * the anonymous user, who operates with Role.Operator until a login replaces it.
 */
namespace FairyView;

/// <summary>用户权限，按从低到高排序：比较大小即比较权限。</summary>
public enum Role
{
	Viewer = 0,
	Operator = 1,
	Admin = 2,
}

/// <summary>会话的用户；<c>new UserInfo()</c> 为匿名用户。</summary>
public class UserInfo
{
	public string Name { get; init; } = "anonymous";
	public Role Role { get; init; } = Role.Operator;
	public bool IsAnonymous { get; init; } = true;
}
