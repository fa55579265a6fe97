/*
 * Looks up connection strings by a prefix plus the kind's name, such as Odbc_Main, and builds the
 * JSON message object that pages send to the client.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Web.Script.Serialization;

/// <summary>
/// 專案設定
/// </summary>
public static class ProjSettings
{
    public enum DsnKinds { Main, D1, Project }

    public enum MsgKinds
    {
        Success, Succeed = Success, success = Success,
        Failed, Error = Failed, failure = Failed,
        Warning,
        MsgBox
    }

    /// <summary>
    /// Indexed by the MsgKinds value, so its order must follow the enum. The aliases share values:
    /// Error and failure are both 1, for example, and both give "failure".
    /// </summary>
    private static readonly string[] MsgKindNames = { "success", "failure", "warning", "msgbox" };

    public static ConnectionStringSettings GetOdbcConnSettings(DsnKinds kind)
    {
        return ConfigurationManager.ConnectionStrings["Odbc_" + kind];
    }

    public static ConnectionStringSettings GetSqlClientConnSettings(DsnKinds kind)
    {
        return ConfigurationManager.ConnectionStrings["SqlClient_" + kind];
    }

    public static string GenMsgObj(MsgKinds kind, string msg)
    {
        return GenMsgObj(kind, "", msg);
    }

    /// <summary>
    /// The message the client shows: {"kind":..,"key":..,"msg":..}
    /// </summary>
    public static string GenMsgObj(MsgKinds kind, string key, string msg)
    {
        return new JavaScriptSerializer().Serialize(new Dictionary<string, string> {
            { "kind", MsgKindNames[(int)kind] }, { "key", key }, { "msg", msg } });
    }
}
