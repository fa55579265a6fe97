using System.Data;
using BaseClass.Data;

/// <summary>
/// 產生前端元件的資料來源
/// </summary>
public class BuildControl
{
    /// <summary>
    /// A JSON array of {"value":..,"text":..} from the table's value and text columns
    /// </summary>
    public string ArrayObjectFilter(DataTable dt)
    {
        return BaseClass.Convert.ConvDtToJSon(dt == null ? null : dt.DefaultView.ToTable(false, "value", "text"), false);
    }

    /// <summary>
    /// The same from the words of one type in the system's word table
    /// </summary>
    public string ArrayObjectFilter(string l10n, string system, string wordType)
    {
        return ArrayObjectFilter(Basic.QueryTable(
            "select WD_CODE as [value], WD_NAME as [text] from " + system + "_WORD where WD_TYPE=? order by WD_CODE", wordType));
    }

    /// <summary>
    /// 醫院清單
    /// </summary>
    public DataTable GetSysType()
    {
        return Basic.QueryTable("select Hospital_ID as [value], Hospital_Name as [text] from Hospital order by Hospital_ID", null);
    }
}
