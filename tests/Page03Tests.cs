/*
 * Exercises the surgery-item maintenance page through Site's Get, Post, Message, Json and Sql
 * calls. Comparison items are created on a second page, then surgery items for hospital H1 are
 * added, searched, read, changed and deleted, and the replies and database rows are checked.
 * Comparison returns a new comparison item's key. Save returns the page's kind, key and message,
 * Add requires success and returns the key, and Detail reads the first row of qryDetail.
 */
using System.Linq;
using System.Text.Json;
using Xunit;

/// <summary>02-03-03: the surgery items (BSC_SURGERY) and their comparison items (BSC_SGYCP).</summary>
public class Page03Tests
{
    const string Page = "Basic_mnt_03.aspx";
    readonly Site m_Site = new Site();

    /// <summary>
    /// The tests below expect items saved with divCP_DISPLAY "N" to stay out of the page's menu and
    /// content and out of a detail's item list.
    /// </summary>
    string Comparison(string group, string table, string display, string refCode = "")
    {
        return m_Site.Message("mnt_Basic_mnt_06.aspx", "action", "doInsert", "txtCP_SURGERYGROUP", group, "txtCP_TABLENAME", table,
            "txtCP_COLUMNNAME", Site.Unique("Col"), "divCP_DISPLAY", display, "divCP_COLUMNREFCODE", refCode).key;
    }

    (string kind, string key, string msg) Save(string action, string name, string items, string key = "")
    {
        // aSGY_SURGERYCOL carries the comparison keys joined by commas, as the Add calls build it;
        // hidKEY stays empty for an insert.
        return m_Site.Message(Page, "action", action, "hidKEY", key, "divSGY_HOSPITALID", "H1", "txtSGY_SURGERYNAME", name, "aSGY_SURGERYCOL", items);
    }

    string Add(string name, string items = "")
    {
        var (kind, key, _) = Save("doInsert", name, items);
        Assert.Equal("success", kind);
        return key;
    }

    JsonElement Detail(string key)
    {
        return m_Site.Json(Page, "action", "qryDetail", "value", key)[0];
    }

    [Fact]
    public void OpenThePage()
    {
        var post = Comparison("Postoperative", "SGY_ICU_VISTS", "Y");
        var pre = Comparison("Preoperative", "SGY_Risk_Factors", "Y", "PG");
        var hidden = Comparison("Preoperative", "SGY_Hospitalization", "N");
        var html = m_Site.Get(Page);
        Assert.Equal("/" + Page, Site.Attr(html, "Basic_mnt_03", "url"));
        // The grid's params are URL-encoded, so the bracketed column name arrives as %5b...%5d,
        // and the column titles map each name to its l10n_Basic_mnt_03 key.
        Assert.Contains("%5bSGY_SURGERYNAME%5d", Site.Attr(html, "Basic_mnt_03", "params"));
        Assert.Contains("\"SGY_SURGERYNAME\":\"{l10n_Basic_mnt_03.SGY_SURGERYNAME}\"", Site.Attr(html, "Basic_mnt_03", "column"));
        foreach (var id in new[] { "qrySGY_HOSPITALID", "divSGY_HOSPITALID" })
        {
            // Both hospital pickers list H1 and H2, are set to H1 and are disabled.
            Assert.Equal(new[] { "H1", "H2" }, Site.Values(JsonDocument.Parse(Site.Attr(html, id, "source")).RootElement, "value"));
            Assert.Equal("H1", Site.Attr(html, id, "value"));
            Assert.Equal("disabled", Site.Attr(html, id, "disabled"));
        }
        var menu = JsonDocument.Parse(Site.Attr(html, "dialogSurgeryItem", "menu")).RootElement.EnumerateArray()
            .Select(m => m.GetProperty("CP_SURGERYGROUP").GetString() + "/" + m.GetProperty("CP_TABLENAME").GetString()).ToList();
        // The menu label drops the table name's SGY_ prefix and shows underscores as spaces, e.g.
        // SGY_ICU_VISTS becomes ICU VISTS; Preoperative entries must come before Postoperative
        // ones.
        Assert.True(menu.IndexOf("Preoperative/Risk Factors") < menu.IndexOf("Postoperative/ICU VISTS"));
        Assert.DoesNotContain("Preoperative/Hospitalization", menu);
        var content = JsonDocument.Parse(Site.Attr(html, "dialogSurgeryItem", "content")).RootElement;
        var ids = Site.Values(content, "CP_COMPARISONID");
        Assert.True(ids.IndexOf(pre) < ids.IndexOf(post));
        Assert.DoesNotContain(hidden, ids);
        Assert.Equal(" Male / Female", content[ids.IndexOf(pre)].GetProperty("CP_TEXT").GetString());
    }

    [Fact]
    public void AddStoresTheItemsAndRefusesADuplicateName()
    {
        var shown = Comparison("Preoperative", "SGY_Risk_Factors", "Y");
        var shownToo = Comparison("Intraoperative", "SGY_Hospitalization", "Y");
        var name = Site.Unique("Add");
        var first = Add(name, shown + "," + shownToo);
        var none = Add(Site.Unique("Add"));
        // Keys are consecutive, each the previous one plus one, and an item saved with no
        // comparison keys gets no BSC_SGYCP link rows.
        Assert.Equal(int.Parse(first) + 1, int.Parse(none));
        Assert.Equal("0", Site.Sql("select count(*) from BSC_SGYCP where SC_SURGERYID=" + none));
        Assert.Equal(shown + "," + shownToo, Detail(first).GetProperty("SGY_SURGERYCOL").GetString());
        // A second insert with a name already in use is refused as a warning, and its message
        // carries the duplicate localization token.
        var (kind, _, msg) = Save("doInsert", name, shown);
        Assert.Equal("warning", kind);
        Assert.Contains("@l10n_Common.duplicate@", msg);
    }

    [Fact]
    public void SearchFiltersByNameAndPages()
    {
        var stem = Site.Unique("Search");
        var keys = new[] { Add(stem + "a"), Add(stem + "b"), Add(stem + "c") };
        // size is the page length and index the zero-based page: with size 2, index 0 gives a and
        // b, and index 1 gives c.
        var rows = m_Site.Json(Page, "action", "loadJSon", "size", "2", "index", "0", "qrySGY_SURGERYNAME", stem);
        Assert.Equal(new[] { stem + "a", stem + "b" }, Site.Values(rows, "SGY_SURGERYNAME"));
        // The function column joins the edit caption and the key with three bars.
        Assert.Equal("{l10n_Common.edit}|||" + keys[0], rows[0].GetProperty("function").GetString());
        var next = m_Site.Json(Page, "action", "loadJSon", "size", "2", "index", "1", "qrySGY_SURGERYNAME", stem);
        Assert.Equal(new[] { stem + "c" }, Site.Values(next, "SGY_SURGERYNAME"));
        Assert.Equal("3", m_Site.Post(Page, "action", "countJSon", "qrySGY_SURGERYNAME", stem));
        // The name filter combines with the hospital filter: these items belong to H1, so H2
        // counts none.
        Assert.Equal("0", m_Site.Post(Page, "action", "countJSon", "qrySGY_SURGERYNAME", stem, "qrySGY_HOSPITALID", "H2"));
    }

    [Fact]
    public void DetailListsOnlyTheShownItems()
    {
        var shown = Comparison("Preoperative", "SGY_Risk_Factors", "Y");
        var hidden = Comparison("Preoperative", "SGY_Risk_Factors", "N");
        var name = Site.Unique("Detail");
        var key = Add(name, hidden + "," + shown);
        var row = Detail(key);
        // KEY comes back as a JSON number, while the key in the save message is a string.
        Assert.Equal(int.Parse(key), row.GetProperty("KEY").GetInt32());
        Assert.Equal(name, row.GetProperty("SGY_SURGERYNAME").GetString());
        // Of the stored list hidden,shown, only the shown key comes back.
        Assert.Equal(shown, row.GetProperty("SGY_SURGERYCOL").GetString());
    }

    [Fact]
    public void ChangeReplacesNameAndItemsButNotOntoAnotherName()
    {
        var first = Comparison("Preoperative", "SGY_Risk_Factors", "Y");
        var second = Comparison("Preoperative", "SGY_Risk_Factors", "Y");
        var other = Site.Unique("Other");
        Add(other);
        var key = Add(Site.Unique("Change"), first);
        var renamed = Site.Unique("Renamed");
        var (kind, savedKey, _) = Save("doUpdate", renamed, second, key);
        // An update keeps the key it was given and returns it.
        Assert.Equal(("success", key), (kind, savedKey));
        Assert.Equal(renamed, Detail(key).GetProperty("SGY_SURGERYNAME").GetString());
        Assert.Equal(second, Detail(key).GetProperty("SGY_SURGERYCOL").GetString());
        // Saving with an empty item list is accepted and removes every link row of the item.
        Assert.Equal("success", Save("doUpdate", renamed, "", key).kind);
        Assert.Equal("0", Site.Sql("select count(*) from BSC_SGYCP where SC_SURGERYID=" + key));
        // Renaming onto another item's name is refused as a warning and leaves the stored name
        // unchanged.
        Assert.Equal("warning", Save("doUpdate", other, first, key).kind);
        Assert.Equal(renamed, Detail(key).GetProperty("SGY_SURGERYNAME").GetString());
    }

    [Fact]
    public void DeleteRemovesTheItemAndItsLinks()
    {
        var shown = Comparison("Preoperative", "SGY_Risk_Factors", "Y");
        var key = Add(Site.Unique("Delete"), shown);
        Assert.Equal("success", m_Site.Message(Page, "action", "doDelete", "hidKEY", key).kind);
        // After a delete, qryDetail replies with the not-found token as plain text rather than
        // JSON.
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Post(Page, "action", "qryDetail", "value", key));
        // the next item takes the same key (max+1): none of the deleted item's links may show on it
        Assert.Equal(key, Add(Site.Unique("Next")));
        // A null item list shows that the deleted item's links were removed along with it.
        Assert.Equal(JsonValueKind.Null, Detail(key).GetProperty("SGY_SURGERYCOL").ValueKind);
    }
}
