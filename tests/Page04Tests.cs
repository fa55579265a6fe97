/*
 * Drives the patient page over HTTP and checks its markup and its insert, search, detail, update
 * and delete of a patient together with a grid of admission records. Save posts the whole patient
 * form with the records packed into hidGridValue, Add wraps Save for the success case and returns
 * the key, and Detail splits a qryDetail reply into patient rows and record rows. Each record is a
 * pipe-separated string built by Record, and records are joined with semicolons. All tests share
 * one database, so each makes its own ids with Site.Unique.
 */
using System.Linq;
using System.Text.Json;
using Xunit;

/// <summary>02-03-04: the patients and their admission records.</summary>
public class Page04Tests
{
    const string Page = "Basic_mnt_04.aspx";
    /// <summary>
    /// Signed in with Site's defaults (hospital H1, group admin), so rows written through the
    /// helpers below belong to H1.
    /// </summary>
    readonly Site m_Site = new Site();

    (string kind, string key, string msg) Save(string action, string patient, string records, string name = "Alice", string key = "")
    {
        // Hospital, gender, race and birth date are fixed. key stays empty for doInsert and
        // carries the stored key for doUpdate.
        return m_Site.Message(Page, "action", action, "hidKEY", key, "divHOSPITAL_ID", "H1", "txtPATIENT_ID", patient,
            "txtPATIENT_NAME", name, "divGENDER", "F", "divRACE_ID", "2", "txtBIRTH_DATE", "19800115", "hidGridValue", records);
    }

    /// <summary>
    /// Fields go in the order trans id, number, doctor, surgery ("1"), admission, discharge. For
    /// example, Record("T5") gives "T5||D01|1|2024/01/05|", and its empty number leaves the
    /// numbering to the page.
    /// </summary>
    static string Record(string transId, string doctor = "D01", string admission = "2024/01/05", string number = "", string discharge = "")
    {
        return string.Join("|", transId, number, doctor, "1", admission, discharge);
    }

    string Add(string patient, params string[] records)
    {
        var (kind, key, _) = Save("doInsert", patient, string.Join(";", records));
        // The key is the hospital code followed by the patient id. For example, patient "P3x…"
        // gives "H1P3x…".
        Assert.Equal(("success", "H1" + patient), (kind, key));
        return key;
    }

    (JsonElement patient, JsonElement records) Detail(string key)
    {
        // The reply is the patient JSON and the records JSON separated by "|||". The limit of 2
        // leaves any later "|||" inside the record part.
        var parts = m_Site.Post(Page, "action", "qryDetail", "value", key).Split("|||", 2);
        return (JsonDocument.Parse(parts[0]).RootElement, JsonDocument.Parse(parts[1]).RootElement);
    }

    /// <summary>Surgery data for an admission, in a table that a comparison item names (so that delete clears it).</summary>
    string SurgeryData(string transId)
    {
        // Registers a Preoperative comparison item that names SGY_Preoperative_Examine, so that
        // deleting the patient also clears that table. The unique column name keeps repeated runs
        // from clashing.
        m_Site.Message("mnt_Basic_mnt_06.aspx", "action", "doInsert", "txtCP_SURGERYGROUP", "Preoperative",
            "txtCP_TABLENAME", "SGY_Preoperative_Examine", "txtCP_COLUMNNAME", Site.Unique("Col"), "divCP_DISPLAY", "N");
        // Surgery data is written straight to SQL, with one row for H1 and the given trans id.
        Site.Sql("insert into SGY_Preoperative_Examine values ('H1', '" + transId + "')");
        // Returns a count query so that callers can check the row before and after a delete.
        return "select count(*) from SGY_Preoperative_Examine where TRANS_ID='" + transId + "'";
    }

    [Fact]
    public void OpenThePage()
    {
        var html = m_Site.Get(Page);
        Assert.Equal("/" + Page, Site.Attr(html, "Basic_mnt_04", "url"));
        // Attributes come back HTML-decoded, but params stays URL-encoded, so "[PATIENT_ID]"
        // appears as "%5bPATIENT_ID%5d".
        Assert.Contains("%5bPATIENT_ID%5d", Site.Attr(html, "Basic_mnt_04", "params"));
        Assert.Contains("\"GENDER\":\"{l10n_Basic_mnt_04.GENDER}\"", Site.Attr(html, "Basic_mnt_04", "column"));
        Assert.Contains("\"Trans_ID\":\"{l10n_Basic_mnt_04.Trans_ID}\"", Site.Attr(html, "Basic_mnt_04", "dynamicColumn"));
        var lengths = JsonDocument.Parse(Site.Attr(html, "Basic_mnt_04", "columnLength")).RootElement;
        Assert.Equal(("20", "10"), (lengths.GetProperty("Trans_ID").GetString(), lengths.GetProperty("Doctor_ID").GetString()));
        Assert.Equal(new[] { "F", "M" }, Site.Values(JsonDocument.Parse(Site.Attr(html, "divGENDER", "source")).RootElement, "value"));
        Assert.Equal(new[] { "1", "2", "3" }, Site.Values(JsonDocument.Parse(Site.Attr(html, "divRACE_ID", "source")).RootElement, "value"));
        // Only doctor D01 is offered to this H1 session.
        Assert.Equal(new[] { "D01" }, Site.Values(JsonDocument.Parse(Site.Attr(html, "selectDoctor_ID", "source")).RootElement, "value"));
        Assert.Equal("true", Site.Attr(html, "selectSM_SURGERYID", "firstempty"));
        Assert.NotNull(Site.Attr(html, "btnDelete", "id"));
    }

    [Fact]
    public void OpenThePageOutsideTheAdminGroupsHidesDelete()
    {
        // Adds a surgery through page 03 so the staff session below can be checked to still list
        // it.
        var surgery = m_Site.Message("Basic_mnt_03.aspx", "action", "doInsert", "divSGY_HOSPITALID", "H1", "txtSGY_SURGERYNAME", Site.Unique("Sgy"), "aSGY_SURGERYCOL", "").key;
        // A session outside the admin group gets neither the delete button nor row deletion
        // (delRow "False").
        var html = new Site("nurse", "H1", "staff").Get(Page);
        Assert.Null(Site.Attr(html, "btnDelete", "id"));
        Assert.Equal("False", Site.Attr(html, "Basic_mnt_04", "delRow"));
        Assert.Contains(surgery, Site.Values(JsonDocument.Parse(Site.Attr(html, "selectSM_SURGERYID", "source")).RootElement, "value"));
    }

    [Fact]
    public void AddNumbersTheRecordsOfEachAdmission()
    {
        var patient = Site.Unique("P");
        var (first, second) = (Site.Unique("T"), Site.Unique("T"));
        // Numbers restart for each trans id. Two records for first become first+"1" and first+"2",
        // and the one record for second becomes second+"1".
        var key = Add(patient, Record(first), Record(first, admission: "2024/02/01"), Record(second));
        var records = Detail(key).records;
        Assert.Equal(new[] { first + "1", first + "2", second + "1" }, Site.Values(records, "RecordKey"));
    }

    [Fact]
    public void AddRequiresEachRecordFieldAndRefusesDuplicates()
    {
        // Four records, each missing one field: trans id, doctor, surgery (the empty fourth field
        // of the literal) and admission date. All four required messages must appear,
        // HTML-escaped.
        var msg = Save("doInsert", Site.Unique("P"), string.Join(";", Record(""), Record(Site.Unique("T"), doctor: ""),
            "T9||D01||2024/01/05|", Record(Site.Unique("T"), admission: ""))).msg;
        foreach (var field in new[] { "Trans_ID", "Doctor_ID", "SM_SURGERYID", "Date_of_Admission" })
            Assert.Contains("&lt;@l10n_Basic_mnt_04." + field + "@&gt; @l10n_Common.required@", msg);

        var (patient, transId) = (Site.Unique("P"), Site.Unique("T"));
        Add(patient, Record(transId));
        // Saving the same patient and trans id again gives a msgbox that names both duplicates.
        var (kind, _, duplicate) = Save("doInsert", patient, Record(transId));
        Assert.Equal("msgbox", kind);
        Assert.Contains("&lt;@l10n_Basic_mnt_04.PATIENT_ID@&gt; @l10n_Common.duplicate@", duplicate);
        Assert.Contains("&lt;@l10n_Basic_mnt_04.Trans_ID@&gt; @l10n_Common.duplicate@", duplicate);
    }

    [Fact]
    public void SearchFiltersAndNamesTheWords()
    {
        var stem = Site.Unique("S");
        Add(stem + "a", Record(Site.Unique("T")));
        Add(stem + "b", Record(Site.Unique("T")));
        // Both patients match the stem. Gender code F and race code 2 come back as the names
        // Female and White, and Function holds the edit label, "|||" and the key.
        var rows = m_Site.Json(Page, "action", "loadJSon", "size", "10", "index", "0", "qryPATIENT_ID", stem);
        Assert.Equal(new[] { stem + "a", stem + "b" }, Site.Values(rows, "PATIENT_ID"));
        Assert.Equal(("Female", "White"), (rows[0].GetProperty("GENDER").GetString(), rows[0].GetProperty("RACE_ID").GetString()));
        Assert.Equal("{l10n_Common.edit}|||H1" + stem + "a", rows[0].GetProperty("Function").GetString());
        // countJSon also filters on part of the name: "lic" matches the default name, while "Bob"
        // matches nothing.
        Assert.Equal("2", m_Site.Post(Page, "action", "countJSon", "qryPATIENT_ID", stem, "qryPATIENT_NAME", "lic"));
        Assert.Equal("0", m_Site.Post(Page, "action", "countJSon", "qryPATIENT_ID", stem, "qryPATIENT_NAME", "Bob"));
    }

    [Fact]
    public void DetailGivesThePatientAndTheRecordsWithTheirDates()
    {
        var transId = Site.Unique("T");
        // The admission date "2024-1-5" comes back as "2024/01/05", and the birth date 19800115
        // comes back as "1980/01/15".
        var key = Add(Site.Unique("P"), Record(transId, admission: "2024-1-5", discharge: "2024/01/10"));
        var (patient, records) = Detail(key);
        Assert.Equal(key, patient[0].GetProperty("KEY").GetString());
        Assert.Equal("1980/01/15", patient[0].GetProperty("BIRTH_DATE").GetString());
        Assert.Equal(("2024/01/05", "2024/01/10"), (records[0].GetProperty("Date_of_Admission").GetString(), records[0].GetProperty("Date_of_Discharge").GetString()));
        Assert.Equal("Surgery Detail!!!" + transId + "1", records[0].GetProperty("Function").GetString());
        // A session for hospital H2 cannot read the H1 patient and gets noDataFound with an empty
        // record list.
        Assert.Equal("{l10n_Common.noDataFound}|||[]", new Site("other", "H2").Post(Page, "action", "qryDetail", "value", key));
    }

    [Fact]
    public void ChangeKeepsAndAddsRecords()
    {
        var patient = Site.Unique("P");
        var (kept, added) = (Site.Unique("T"), Site.Unique("T"));
        var key = Add(patient, Record(kept));
        // Passing number "1" keeps the existing record as kept+"1", and the new record without a
        // number is numbered added+"1".
        var (kind, savedKey, _) = Save("doUpdate", patient, Record(kept, number: "1") + ";" + Record(added), "Alicia", key);
        Assert.Equal(("success", key), (kind, savedKey));
        // An update from hospital H2 on the same key must change nothing: the name and records
        // checked below are the H1 ones.
        new Site("other", "H2").Message(Page, "action", "doUpdate", "hidKEY", key, "divHOSPITAL_ID", "H2", "txtPATIENT_ID", patient,
            "txtPATIENT_NAME", "Mallory", "hidGridValue", Record(Site.Unique("T"), doctor: "D02"));
        var (detail, records) = Detail(key);
        Assert.Equal("Alicia", detail[0].GetProperty("PATIENT_NAME").GetString());
        Assert.Equal(new[] { kept + "1", added + "1" }, Site.Values(records, "RecordKey"));
    }

    [Fact]
    public void ChangeThatDropsARecordWithSurgeryDataIsRefused()
    {
        var patient = Site.Unique("P");
        var (kept, dropped) = (Site.Unique("T"), Site.Unique("T"));
        var key = Add(patient, Record(kept), Record(dropped));
        SurgeryData(dropped);
        // The change is refused whether the patient id stays or changes, because the dropped
        // record has surgery data.
        foreach (var newPatient in new[] { patient, Site.Unique("P") })
        {
            var (kind, _, msg) = Save("doUpdate", newPatient, Record(kept, number: "1"), "Alicia", key);
            Assert.Equal("msgbox", kind);
            Assert.Contains("@l10n_Basic_mnt_04.hasPreoperativeData@", msg);
        }
        // Both records remain after the refusals.
        Assert.Equal(2, Detail(key).records.GetArrayLength());
        // Deletes the patient at the end, which also clears the surgery row written above.
        m_Site.Message(Page, "action", "doDelete", "divHOSPITAL_ID", "H1", "hidKEY", key);
    }

    [Fact]
    public void DeleteRemovesThePatientRecordsAndSurgeryData()
    {
        var transId = Site.Unique("T");
        var key = Add(Site.Unique("P"), Record(transId));
        var surgeryData = SurgeryData(transId);
        Assert.Equal("1", Site.Sql(surgeryData));
        // A session outside the admin group cannot delete.
        Assert.Equal("failure", new Site("nurse", "H1", "staff").Message(Page, "action", "doDelete", "divHOSPITAL_ID", "H1", "hidKEY", key).kind);
        new Site("other", "H2").Message(Page, "action", "doDelete", "divHOSPITAL_ID", "H2", "hidKEY", key);
        // A delete from hospital H2 leaves the H1 record in place.
        Assert.Equal(1, Detail(key).records.GetArrayLength());
        Assert.Equal("success", m_Site.Message(Page, "action", "doDelete", "divHOSPITAL_ID", "H1", "hidKEY", key).kind);
        Assert.Equal("{l10n_Common.noDataFound}|||[]", m_Site.Post(Page, "action", "qryDetail", "value", key));
        // The admin delete also cleared the surgery row, so the count falls from 1 to 0.
        Assert.Equal("0", Site.Sql(surgeryData));
    }
}
