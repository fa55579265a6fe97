/*
 * Exercises the comparison item page. Add inserts an item with a tooltip of "tip " plus the
 * column, display Y and order 1, and returns its key. Detail reads the first qryDetail row, and
 * Load posts loadJSon with extra field pairs. The tests check the page markup, consecutive keys,
 * the reference flag, filtering, paging, order and column fallback, updates limited to the
 * tooltip, and delete.
 */
using System.Linq;
using System.Text.Json;
using Xunit;

/// <summary>02-03-06: the comparison items (SYS_COMPARISON).</summary>
public class Page06Tests
{
    const string Page = "mnt_Basic_mnt_06.aspx";
    readonly Site m_Site = new Site();

    /// <summary>
    /// A non-empty refCode sets CP_COLUMNISREF on the stored item.
    /// </summary>
    string Add(string group, string column, string refCode = "", string table = "SGY_Risk_Factors")
    {
        var (kind, key, _) = m_Site.Message(Page, "action", "doInsert", "txtCP_SURGERYGROUP", group, "txtCP_TABLENAME", table,
            "txtCP_COLUMNNAME", column, "txtCP_TOOLTIP", "tip " + column, "divCP_DISPLAY", "Y", "txtCP_ORDER", "1", "divCP_COLUMNREFCODE", refCode);
        Assert.Equal("success", kind);
        return key;
    }

    JsonElement Detail(string key)
    {
        return m_Site.Json(Page, "action", "qryDetail", "value", key)[0];
    }

    JsonElement Load(params string[] fields)
    {
        // Prepends the action, so callers pass only name/value pairs.
        return m_Site.Json(Page, new[] { "action", "loadJSon" }.Concat(fields).ToArray());
    }

    [Fact]
    public void OpenThePage()
    {
        Add("Preoperative", Site.Unique("Open"));
        var html = m_Site.Get(Page);
        Assert.Equal("/" + Page, Site.Attr(html, "Basic_mnt_06", "url"));
        // params is JSON whose values are URL-encoded: %5b and %5d are brackets, %2c is a comma
        // and + is a space. The default order is CP_ORDER, then CP_COMPARISONID.
        Assert.Equal("{\"column\": \"%5bCP_SURGERYGROUP%5d%2c%5bCP_TABLENAME%5d%2c%5bCP_COLUMNNAME%5d%2c%5bfunction%5d\",\"order\": \"+order+by+%5bCP_ORDER%5d%2c%5bCP_COMPARISONID%5d+\"}",
            Site.Attr(html, "Basic_mnt_06", "params"));
        Assert.Equal("{l10n_Basic_mnt_06.CP_TABLENAME}", JsonDocument.Parse(Site.Attr(html, "Basic_mnt_06", "column")).RootElement.GetProperty("CP_TABLENAME").GetString());
        var groups = JsonDocument.Parse(Site.Attr(html, "qryCP_SURGERYGROUP", "source")).RootElement;
        Assert.Contains("Preoperative", Site.Values(groups, "value"));
        // Group names are listed once each, even when many items share a group.
        Assert.Equal(Site.Values(groups, "value").Distinct().Count(), groups.GetArrayLength());
        Assert.Equal("true", Site.Attr(html, "qryCP_SURGERYGROUP", "firstempty"));
        // The group, table and column fields are disabled in the form.
        foreach (var id in new[] { "txtCP_SURGERYGROUP", "txtCP_TABLENAME", "txtCP_COLUMNNAME" })
            Assert.Equal("disabled", Site.Attr(html, id, "disabled"));
    }

    [Fact]
    public void AddGivesTheNextKeyAndSetsTheReferenceFlag()
    {
        var first = Add("Preoperative", Site.Unique("Add"), "PG");
        var second = Add("Preoperative", Site.Unique("Add"));
        // Keys are consecutive integers.
        Assert.Equal(int.Parse(first) + 1, int.Parse(second));
        Assert.True(Detail(first).GetProperty("CP_COLUMNISREF").GetBoolean());
        Assert.False(Detail(second).GetProperty("CP_COLUMNISREF").GetBoolean());
    }

    [Fact]
    public void SearchPagesAndFiltersInTheDefaultOrder()
    {
        var stem = Site.Unique("Search");
        var post = Add("Postoperative", stem + "a", table: "SGY_ICU_VISTS");
        var pre = Add("Preoperative", stem + "b");
        var intra = Add("Intraoperative", stem + "c", table: "SGY_Hospitalization");

        var rows = Load("size", "10", "index", "0", "qryCP_COLUMNNAME", stem);
        // Every item has order 1, yet the rows come back Preoperative, Intraoperative,
        // Postoperative although the Postoperative item was added first. Key order alone does not
        // decide the result.
        Assert.Equal(new[] { pre, intra, post }.Select(k => "{l10n_Common.edit}|||" + k), Site.Values(rows, "function"));
        Assert.Equal(new[] { "1", "2", "3" }, Site.Values(rows, "ROWNUM"));
        Assert.Equal("3", m_Site.Post(Page, "action", "countJSon", "qryCP_COLUMNNAME", stem));

        // Page index 1 with size 2 holds only the third row.
        var second = Load("size", "2", "index", "1", "qryCP_COLUMNNAME", stem);
        Assert.Equal(new[] { "Postoperative" }, Site.Values(second, "CP_SURGERYGROUP"));

        // The table filter matches part of the name ("Hospital"), while the group filter needs the
        // whole value: "Intra" counts 0.
        Assert.Equal(new[] { "SGY_Hospitalization" }, Site.Values(Load("size", "10", "index", "0", "qryCP_COLUMNNAME", stem,
            "qryCP_SURGERYGROUP", "Intraoperative", "qryCP_TABLENAME", "Hospital"), "CP_TABLENAME"));
        Assert.Equal("0", m_Site.Post(Page, "action", "countJSon", "qryCP_COLUMNNAME", stem, "qryCP_SURGERYGROUP", "Intra"));
    }

    [Fact]
    public void SearchTakesAValidOrderAndColumnsAndFallsBackOnOthers()
    {
        var stem = Site.Unique("Order");
        var first = Add("Preoperative", stem + "a");
        var second = Add("Preoperative", stem + "b");
        // A valid order and column list are applied, giving descending keys and only
        // CP_COLUMNNAME, without function.
        var desc = Load("size", "10", "index", "0", "qryCP_COLUMNNAME", stem, "order", "order by CP_COMPARISONID desc", "column", "CP_COLUMNNAME");
        Assert.Equal(new[] { stem + "b", stem + "a" }, Site.Values(desc, "CP_COLUMNNAME"));
        Assert.False(desc[0].TryGetProperty("function", out _));

        // An order with a second statement and a column list with "*" are both dropped. The
        // default order (ascending keys) and the default columns with function come back.
        var fallback = Load("size", "10", "index", "0", "qryCP_COLUMNNAME", stem, "order", "order by 1; drop table SYS_COMPARISON", "column", "*, CP_TOOLTIP");
        Assert.Equal(new[] { first, second }.Select(k => "{l10n_Common.edit}|||" + k), Site.Values(fallback, "function"));
    }

    [Fact]
    public void DetailGivesEveryFieldOrNoDataFound()
    {
        var column = Site.Unique("Detail");
        var key = Add("Preoperative", column, "PG");
        var row = Detail(key);
        // KEY is returned as a number, not a string.
        Assert.Equal(int.Parse(key), row.GetProperty("KEY").GetInt32());
        Assert.Equal(column, row.GetProperty("CP_COLUMNNAME").GetString());
        Assert.Equal("PG", row.GetProperty("CP_COLUMNREFCODE").GetString());
        Assert.Equal("tip " + column, row.GetProperty("CP_TOOLTIP").GetString());
        // An unknown key gives the plain noDataFound text.
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Post(Page, "action", "qryDetail", "value", "999999"));
    }

    [Fact]
    public void ChangeTouchesOnlyTheTooltip()
    {
        var column = Site.Unique("Change");
        var key = Add("Preoperative", column);
        // The update also sends a new column name, but only the tooltip changes.
        var (kind, msgKey, _) = m_Site.Message(Page, "action", "doUpdate", "hidKEY", key, "txtCP_TOOLTIP", "new tip", "txtCP_COLUMNNAME", "other");
        Assert.Equal(("success", key), (kind, msgKey));
        Assert.Equal("new tip", Detail(key).GetProperty("CP_TOOLTIP").GetString());
        Assert.Equal(column, Detail(key).GetProperty("CP_COLUMNNAME").GetString());
    }

    [Fact]
    public void DeleteRemovesTheItem()
    {
        var key = Add("Preoperative", Site.Unique("Delete"));
        // After the delete, detail finds nothing for the key.
        Assert.Equal("success", m_Site.Message(Page, "action", "doDelete", "hidKEY", key).kind);
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Post(Page, "action", "qryDetail", "value", key));
    }
}
