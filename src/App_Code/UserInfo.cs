using System;
using System.Web;

/// <summary>
/// 登入者資訊, from the session that the sign-in filled
/// </summary>
public class UserInfo
{
    public string login_UserId { get; private set; }
    /// <summary>
    /// The user's hospital
    /// </summary>
    public string login_SysType { get; private set; }

    public static UserInfo GetCurrent()
    {
        var session = HttpContext.Current.Session;
        return new UserInfo {
            login_UserId = session["login_UserId"] as string ?? "",
            login_SysType = session["login_SysType"] as string ?? ""
        };
    }

    public static bool InAuthorityGroup(string group)
    {
        var groups = HttpContext.Current.Session["login_Groups"] as string[];
        return groups != null && Array.IndexOf(groups, group) >= 0;
    }
}
