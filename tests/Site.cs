using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A browser session on the site that `make test` started (SITE_URL), signed in through SignIn.axd.</summary>
public class Site
{
    static readonly string BaseUrl = Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8081/";
    static int s_Counter;
    readonly HttpClient m_Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
        { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromMinutes(3) };

    public Site(string user = "tester", string hospital = "H1", string groups = "admin")
    {
        Get("SignIn.axd", "user", user, "systype", hospital, "groups", groups);
    }

    /// <summary>A name no other test uses, in this run or an earlier one against the same database.</summary>
    public static string Unique(string prefix)
    {
        return prefix + ++s_Counter + "x" + (DateTime.Now.Ticks / 10000 % 100000000).ToString("D8");
    }

    static string Query(string[] fields)
    {
        return string.Join("&", Enumerable.Range(0, fields.Length / 2)
            .Select(i => fields[2 * i] + "=" + Uri.EscapeDataString(fields[2 * i + 1])));
    }

    public string Get(string page, params string[] fields)
    {
        var response = m_Client.GetAsync(page + "?" + Query(fields)).Result;
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return response.Content.ReadAsStringAsync().Result;
    }

    public string Post(string page, params string[] fields)
    {
        var content = new StringContent(Query(fields), System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
        var response = m_Client.PostAsync(page, content).Result;
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return response.Content.ReadAsStringAsync().Result;
    }

    public JsonElement Json(string page, params string[] fields)
    {
        return JsonDocument.Parse(Post(page, fields)).RootElement;
    }

    /// <summary>The message {"kind","key","msg"} of a doInsert, doUpdate or doDelete.</summary>
    public (string kind, string key, string msg) Message(string page, params string[] fields)
    {
        var json = Json(page, fields);
        return (json.GetProperty("kind").GetString(), json.GetProperty("key").GetString(), json.GetProperty("msg").GetString());
    }

    /// <summary>An attribute of the element with this id, decoded; null when the element or attribute is absent.</summary>
    public static string Attr(string html, string id, string name)
    {
        var element = Regex.Match(html, "<[^>]*\\bid=\"" + id + "\"[^>]*>");
        var attr = Regex.Match(element.Value, "\\s" + name + "=\"([^\"]*)\"");
        return attr.Success ? WebUtility.HtmlDecode(attr.Groups[1].Value) : null;
    }

    public static List<string> Values(JsonElement array, string name)
    {
        return array.EnumerateArray().Select(e => e.GetProperty(name).ToString()).ToList();
    }

    /// <summary>Runs SQL on the site's database (SITE_DB), for data that no page writes, such as surgery data.</summary>
    public static string Sql(string sql)
    {
        var psi = new ProcessStartInfo("sqlite3", new[] { Environment.GetEnvironmentVariable("SITE_DB"), sql }) { RedirectStandardOutput = true };
        using (var process = Process.Start(psi))
        {
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return output;
        }
    }
}
