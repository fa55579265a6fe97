using System;
using System.IO;
using System.Linq;
using System.Web;

/// <summary>
/// 專案頁面共用的基底類別
/// </summary>
public class ProjBasePage : System.Web.UI.Page
{
    /// <summary>
    /// The request's value (query string or posted form) as T; dflt when absent or not convertible
    /// </summary>
    protected T GetQueryString<T>(string name, T dflt)
    {
        return GetQueryString(name, dflt, false);
    }

    /// <summary>
    /// The same, URL-decoded once more when urlDecode is set
    /// </summary>
    protected T GetQueryString<T>(string name, T dflt, bool urlDecode)
    {
        var value = Request.QueryString[name] ?? Request.Form[name];
        if (value == null)
            return dflt;
        if (urlDecode)
            value = HttpUtility.UrlDecode(value);
        try
        {
            return (T)System.Convert.ChangeType(value, typeof(T));
        }
        catch (Exception)
        {
            return dflt;
        }
    }

    protected string GetPageUrl()
    {
        return Request.Path;
    }

    protected string UrlEncode(string value)
    {
        return HttpUtility.UrlEncode(value);
    }

    /// <summary>
    /// The grid's column titles: each bare column name to its localization key
    /// </summary>
    protected string FilterL10nColumn(string columns, string l10n)
    {
        return "{" + string.Join(",", columns.Split(',').Select(c => c.Trim().Trim('[', ']'))
            .Select(c => "\"" + c + "\":\"{" + l10n + "." + c + "}\"").ToArray()) + "}";
    }

    protected DateTime GetSysDateTime()
    {
        return DateTime.Now;
    }

    protected void WriteErrorLog(Exception ex)
    {
        File.AppendAllText(Server.MapPath("~/App_Data/error.log"),
            DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " " + Request.Path + Environment.NewLine + ex + Environment.NewLine);
    }
}
