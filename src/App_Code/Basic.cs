using System.Data;
using BaseClass.Data;

/// <summary>
/// 共用的基本資料查詢
/// </summary>
public class Basic
{
    /// <summary>
    /// The rows of a query with at most one value
    /// </summary>
    internal static DataTable QueryTable(string sql, string value)
    {
        var dt = new DataTable();
        DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Main))
            .Query(ref dt, sql, value == null ? null : new[] { new DBParam("@VALUE", value) });
        return dt;
    }

    /// <summary>
    /// 醫院的醫師清單
    /// </summary>
    public DataTable GetDoctorList(string hospitalId)
    {
        return QueryTable("select Doctor_ID as [value], Doctor_Name as [text] from Doctor where Hospital_ID=? order by Doctor_ID", hospitalId);
    }

    /// <summary>
    /// 醫院的手術項目清單
    /// </summary>
    public DataTable GetSurgeryList(string hospitalId)
    {
        return QueryTable("select SGY_SURGERYID as [value], SGY_SURGERYNAME as [text] from BSC_SURGERY where SGY_HOSPITALID=? order by SGY_SURGERYID", hospitalId);
    }
}
