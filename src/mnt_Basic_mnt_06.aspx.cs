/*
 * Serves a maintenance page for SYS_COMPARISON rows. Page_Load first copies the query string into
 * fields through GetRequestValue. If an action is given, it writes one string answer and ends the
 * response: a page of rows, a count, one row's detail, or the result of an insert, update or
 * delete. Otherwise, on first load, it puts the grid settings and the surgery group list on the
 * page controls. Listing and counting share strInnerSql, which builds the filtered select and adds
 * its filter parameters to the caller's DBParams. Each handler reads the fields GetRequestValue
 * sets, so it must run first.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using BaseClass.Data;

[Program("02-03-06")]
public partial class Modules_Basic_mnt_Basic_mnt_06 : ProjBasePage
{
    #region Members
    private string m_Action;  // 執行動作
    private string m_Size;    // 每頁筆數
    private string m_Index;   // 起始筆數

    private string m_CP_SURGERYGROUP; // 手術時間點
    private string m_CP_TABLENAME; // TABLE名稱
    private string m_CP_COLUMNNAME; // 欄位名稱

    private string m_Value; // 指定傳回值
    /// <summary>
    /// Used as the whole window clause of ROW_NUMBER in listJSon, so it must be a complete "order
    /// by ..." text.
    /// </summary>
    private string m_KeyORDER;  // 順序欄位
    /// <summary>
    /// Spliced into the outer select of listJSon, so each name must be a column that the inner
    /// select produces.
    /// </summary>
    private string m_KeyCOLUMN; // 回傳欄位
    private string m_KeyGridColumn; // 顯示多語系的欄位

    /// <summary>
    /// Accepts only a comma-separated list of plain word names or bracketed names, with optional
    /// spaces. For example "[CP_TABLENAME], CP_COLUMNNAME" matches, but "CP_TABLENAME;x" or a name
    /// with a dot does not.
    /// </summary>
    private static readonly Regex ColumnPattern = new Regex(
        @"^\s*(\[\w+\]|\w+)(\s*,\s*(\[\w+\]|\w+))*\s*$");
    /// <summary>
    /// Accepts "order by" followed by one or more comma-separated plain or bracketed names, each
    /// with an optional asc or desc, in any letter case. For example "ORDER BY [CP_ORDER] desc,
    /// CP_COMPARISONID" matches.
    /// </summary>
    private static readonly Regex OrderPattern = new Regex(
        @"^\s*order\s+by\s+(\[\w+\]|\w+)(\s+(asc|desc))?(\s*,\s*(\[\w+\]|\w+)(\s+(asc|desc))?)*\s*$",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// Held by doInsert from reading the next key until its row is inserted
    /// </summary>
    private static readonly object objLock = new object();
    #endregion

    #region Functions

    /// <summary>
    /// 擷取變數值，分解成原相關變數值
    /// </summary>
    private void GetRequestValue()
    {
        // An empty value for any of these three filters turns off that condition in strInnerSql.
        m_CP_SURGERYGROUP = GetQueryString<String>("qryCP_SURGERYGROUP", "");
        m_CP_TABLENAME = GetQueryString<String>("qryCP_TABLENAME", "");
        m_CP_COLUMNNAME = GetQueryString<String>("qryCP_COLUMNNAME", "");

        var defaultOrder = " order by [CP_ORDER],[CP_COMPARISONID] ";
        var defaultColumn = "[CP_SURGERYGROUP],[CP_TABLENAME],[CP_COLUMNNAME],[function]";
        m_KeyORDER = GetQueryString<String>("order", defaultOrder, true);
        // A missing order clause, or one that fails the pattern, falls back to the default, so
        // only pattern-shaped text reaches the SQL string.
        if (m_KeyORDER == null || !OrderPattern.IsMatch(m_KeyORDER))
            m_KeyORDER = defaultOrder;
        m_KeyCOLUMN = GetQueryString<String>("column", defaultColumn, true);
        // The column list is checked the same way, and the default is used when it fails.
        if (m_KeyCOLUMN == null || !ColumnPattern.IsMatch(m_KeyCOLUMN))
            m_KeyCOLUMN = defaultColumn;
        // The grid's column attribute comes from the checked list through FilterL10nColumn with
        // the l10n_Basic_mnt_06 key, not from the raw list.
        m_KeyGridColumn = FilterL10nColumn(m_KeyCOLUMN, "l10n_Basic_mnt_06");


        // For loadJSon, size and index must be integer strings, because listJSon parses them with
        // int.Parse.
        m_Action = GetQueryString<String>("action", "");
        m_Size = GetQueryString<String>("size", "");
        m_Index = GetQueryString<String>("index", "");
        // For qryDetail, this holds the CP_COMPARISONID of the row to return.
        m_Value = GetQueryString<String>("value", "");
    }
    #endregion

    #region Events   

    protected void Page_Load(object sender, EventArgs e)
    {
        GetRequestValue();

        // SubRequest
        switch (m_Action)
        {
            // Both list actions go to listJSon, which tells them apart by the same action text.
            case "loadJSon":  
            case "countJSon":
                Response.Clear();
                Response.Write(listJSon(m_Action, m_Size, m_Index));
                // Response.End stops the request here, so the first-load setup below runs only
                // when no action matched.
                Response.End();
                break;
            case "qryDetail":
                Response.Clear();
                Response.Write(detailJSon(m_Value));
                Response.End();
                break;
            case "doInsert":
                Response.Clear();
                Response.Write(doInsert());
                Response.End();
                break;
            case "doUpdate":
                Response.Clear();
                Response.Write(doUpdate());
                Response.End();
                break;
            case "doDelete":
                Response.Clear();
                Response.Write(doDelete());
                Response.End();
                break;
        }

        if (!IsPostBack)
        {
            // The grid receives its data URL, the encoded column and order settings, and the
            // display columns as HTML attributes.
            Basic_mnt_06.Attributes["url"] = GetPageUrl();
            Basic_mnt_06.Attributes["params"] = sParams();
            Basic_mnt_06.Attributes["column"] = m_KeyGridColumn;
            var bc = new BuildControl();
            // GetSurgeryGroup can return null when its query fails, and that value is passed to
            // ArrayObjectFilter unchanged.
            qryCP_SURGERYGROUP.Attributes["source"] = bc.ArrayObjectFilter(GetSurgeryGroup());
            qryCP_SURGERYGROUP.Attributes["firstempty"] = "true";
            // The key fields are disabled on the form, which matches doUpdate, since it writes
            // only the tooltip.
            txtCP_SURGERYGROUP.Disabled = true;
            txtCP_TABLENAME.Disabled = true;
            txtCP_COLUMNNAME.Disabled = true;
        }
    }

    #endregion

    #region Other

    /// <summary>
    /// 查詢資料JSon字串
    /// </summary>
    /// <param name="sAction"></param>
    /// <param name="sSize"></param>
    /// <param name="sIndex"></param>
    /// <returns></returns>
    private string listJSon(string sAction, string sSize, string sIndex)
    {
        var sRet = "";

        var db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Project));

        switch (sAction)
        {
            case "loadJSon": 
                {
                    #region loadJSon
                    
                    // The index counts pages from zero. For example, size 10 and index 2 give
                    // spage 20, and the parameters below become 21 and 31, so rows 21 to 30 are
                    // returned.
                    var spage =int.Parse(sSize)* int.Parse(sIndex);
                    var sb = new System.Text.StringBuilder();
                    var parms = new DBParams();
                    // The inner select is numbered by m_KeyORDER and then cut to the page window.
                    // Only ROWNUM and the requested columns are sent back.
                    sb.Append(" select ROWNUM," + m_KeyCOLUMN + " from (");
                    sb.Append(" \tselect  ");
                    sb.Append(" \tROW_NUMBER() over (" + m_KeyORDER + ") as ROWNUM,*  ");
                    sb.Append(" \tfrom(");
                    // strInnerSql adds its six filter parameters first, matching their
                    // placeholders, which come before the two ROWNUM placeholders.
                    sb.Append(strInnerSql(sAction,ref parms));
                    sb.Append(" \t) as LoadJSon_Inner");
                    sb.Append(" ) as LoadJSon_Outer");
                    sb.Append(" where ROWNUM>=? ");
                    sb.Append(" and ROWNUM<?");

                    // Placeholders are positional "?", so these two bind by the order they are
                    // added, not by their shared name.
                    parms.Add(new DBParam("@ROWNUM", spage + 1));
                    parms.Add(new DBParam("@ROWNUM", spage+ 1 + int.Parse(sSize)));
                    var dt = new System.Data.DataTable();
                    if (!db.Query(ref dt, sb.ToString(), parms.ToArray()))
                    {
                        // On failure the answer is the not-found token, or the database exception
                        // message when there is one, instead of JSON.
                        sRet = "{l10n_Common.noDataFound}";
                        if (db.Exception != null)
                            sRet = db.Exception.Message;
                        break;
                    }

                    sRet = BaseClass.Convert.ConvDtToJSon(dt);
                    break;

                    #endregion
                }
            case "countJSon":
                {
                    #region countJSon
                    var parms = new DBParams();
                    var sb = new System.Text.StringBuilder();
                    sb.Append(" select ");
                    sb.Append(" count(*)");
                    sb.Append(" from (");
                    sb.Append(strInnerSql(sAction, ref parms));
                    sb.Append(" ) as CountJSon");
                    // QueryFld returns "0" when no value is read, so the client always gets a
                    // number string.
                    sRet = db.QueryFld<string>(sb.ToString(), parms.ToArray(), "0");
                    break;
                    #endregion
                }
        }
        return sRet;
    }

    /// <summary>
    /// 產生內部SELECT語法
    /// </summary>
    /// <param name="sAction"></param>
    /// <returns></returns>
    private string strInnerSql(string sAction, ref DBParams aParams)
    {
        var sb = new System.Text.StringBuilder();
        switch (sAction)
        {
            case "loadJSon":
                // The function column joins the edit label token and the row key with "|||".
                // CP_ORDER is computed from the surgery group, ignoring case: preoperative 1,
                // intraoperative 2, postoperative 3, and NULL for any other value. The default
                // order sorts on this column.
                sb.Append(@" 
                select 
                concat('{l10n_Common.edit}', '|||',CP_COMPARISONID) as [function],
                CP_COMPARISONID, CP_SURGERYGROUP, CP_TABLENAME, CP_COLUMNNAME,
                case LOWER(CP_SURGERYGROUP)
                when 'preoperative' then 1
                when 'intraoperative' then 2
                when 'postoperative' then 3
                end as CP_ORDER
                ");
                break;
            case "countJSon":
                // Counting needs only one column, because only the number of rows is used.
                sb.Append(@" 
                select 
                CP_COMPARISONID
                ");
                break;
        }

        // Each condition is "(?='' or test)", so an empty filter value makes it true and disables
        // it. Because of this, each filter value is bound twice.
        sb.Append(@"
        from SYS_COMPARISON
        where (?='' or CP_SURGERYGROUP=?)
        and (?='' or CP_TABLENAME like ?)
        and (?='' or CP_COLUMNNAME like ?)
        ");
        // These six parameters must be added in this exact order to match the six placeholders
        // above. For each pair, the plain value goes to the empty test and the second value goes
        // to the comparison.
        aParams.Add(new DBParam("@CP_SURGERYGROUP", m_CP_SURGERYGROUP));
        aParams.Add(new DBParam("@CP_SURGERYGROUP", m_CP_SURGERYGROUP));
        aParams.Add(new DBParam("@CP_TABLENAME", m_CP_TABLENAME));
        // Wrapping the value in % makes the table and column filters substring matches. For
        // example "OP" matches any table name that contains OP.
        aParams.Add(new DBParam("@CP_TABLENAME", "%" + m_CP_TABLENAME + "%"));
        aParams.Add(new DBParam("@CP_COLUMNNAME", m_CP_COLUMNNAME));
        aParams.Add(new DBParam("@CP_COLUMNNAME", "%" + m_CP_COLUMNNAME + "%"));

        return sb.ToString();
    }

    /// <summary>
    /// 設定回傳的參數
    /// </summary>
    /// <returns></returns>
    private string sParams()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("{");
        // Column and order are URL-encoded before going into this hand-built JSON text, which the
        // page stores in the grid's params attribute.
        sb.Append("\"column\": \"" + UrlEncode(m_KeyCOLUMN) + "\",");
        sb.Append("\"order\": \"" + UrlEncode(m_KeyORDER) + "\"");
        sb.Append("}");
        return sb.ToString();
    }

    /// <summary>
    /// 查詢明細資料
    /// </summary>
    /// <param name="sValue"></param>
    /// <returns></returns>
    private string detailJSon(string sValue)
    {
        var sRet = "";

        var db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Project));
        var dt = new System.Data.DataTable();
        var sb = new System.Text.StringBuilder();
        var parms = new DBParams();

        // The key is returned under the alias KEY for the detail form. The query matches one
        // CP_COMPARISONID exactly.
        sb.Append(@" 
        select
        CP_COMPARISONID as [KEY]
        , CP_SURGERYGROUP, CP_TABLENAME, CP_COLUMNNAME, CP_COLUMNISREF, CP_COLUMNREF
        , CP_COLUMNREFCODE, CP_TOOLTIP, CP_TYPE, CP_OTHER, CP_OTHERLENGTH
        , CP_OTHERTEXT, CP_TEXTLENGTH, CP_ISNULL, CP_ORDER, CP_DISPLAY
        from SYS_COMPARISON
        where CP_COMPARISONID=?
        ");
        parms.Add(new DBParam("@CP_COMPARISONID", sValue));

        if (!db.Query(ref dt, sb.ToString(), parms.ToArray()))
        {
            sRet = "{l10n_Common.noDataFound}";
            if (db.Exception != null)
                sRet = db.Exception.Message;
        }
        else
        {
            // A query that succeeds but finds no row still goes through ConvDtToJSon, with an
            // empty table.
            sRet = BaseClass.Convert.ConvDtToJSon(dt);
        }
        return sRet;
    }

    /// <summary>
    /// 執行新增
    /// </summary>
    /// <returns></returns>
    private string doInsert()
    {
        var db = DB.CreateDB(ProjSettings.GetOdbcConnSettings
            (ProjSettings.DsnKinds.Project));

        lock (objLock)
        try
        {
            // The next key is the current maximum plus one, or 1 when the table is empty. It is
            // read in a separate statement before the insert, under objLock, so that two inserts
            // at once do not take the same key.
            String maxKey = "select isnull((select max(CP_COMPARISONID) from SYS_COMPARISON),0)+1";
            // With no parameters, QueryFld falls back to "1" when it reads no value, which matches
            // the empty-table case of the SQL.
            var insKey = db.QueryFld<string>(maxKey, (DBParam[])null, "1");
            string sql = @"
            insert into SYS_COMPARISON (  
            CP_COMPARISONID, CP_SURGERYGROUP, CP_TABLENAME, CP_COLUMNNAME, CP_COLUMNISREF, 
            CP_COLUMNREF, CP_COLUMNREFCODE, CP_TOOLTIP, CP_TYPE, CP_OTHER, 
            CP_OTHERLENGTH, CP_OTHERTEXT, CP_TEXTLENGTH, CP_ISNULL, CP_ORDER, 
            CP_DISPLAY, CP_UPDDATE, CP_UPDUSER
            ) values ( 
            ? , ? , ? , ? , ? ,
            ? , ? , ? , ? , ? ,
            ? , ? , ? , ? , ? ,
            ? , ? , ?  
            ) 
            ";

            var p = new DBParams();
            // These eighteen parameters follow the column order of the insert exactly, because the
            // placeholders are positional.
            p.Add(new DBParam("@CP_COMPARISONID", insKey));
            p.Add(new DBParam("@CP_SURGERYGROUP", GetQueryString<String>("txtCP_SURGERYGROUP", "")));
            p.Add(new DBParam("@CP_TABLENAME", GetQueryString<String>("txtCP_TABLENAME", "")));
            p.Add(new DBParam("@CP_COLUMNNAME", GetQueryString<String>("txtCP_COLUMNNAME", "")));
            // CP_COLUMNISREF is true only when a reference code was sent; an empty
            // divCP_COLUMNREFCODE gives false.
            p.Add(new DBParam("@CP_COLUMNISREF", (GetQueryString<string>("divCP_COLUMNREFCODE", "") == "" ? 0 : 1) == 1));
            p.Add(new DBParam("@CP_COLUMNREF", GetQueryString<String>("txtCP_COLUMNREF", "")));
            p.Add(new DBParam("@CP_COLUMNREFCODE", GetQueryString<String>("divCP_COLUMNREFCODE", "")));
            p.Add(new DBParam("@CP_TOOLTIP", GetQueryString<String>("txtCP_TOOLTIP", "")));
            p.Add(new DBParam("@CP_TYPE", GetQueryString<String>("divCP_TYPE", "")));
            p.Add(new DBParam("@CP_OTHER", GetQueryString<String>("txtCP_OTHER", "")));
            p.Add(new DBParam("@CP_OTHERLENGTH", GetQueryString<String>("txtCP_OTHERLENGTH", "")));
            p.Add(new DBParam("@CP_OTHERTEXT", GetQueryString<String>("txtCP_OTHERTEXT", "")));
            p.Add(new DBParam("@CP_TEXTLENGTH", GetQueryString<String>("txtCP_TEXTLENGTH", "")));
            p.Add(new DBParam("@CP_ISNULL", GetQueryString<String>("divCP_ISNULL", "")));
            p.Add(new DBParam("@CP_ORDER", GetQueryString<String>("txtCP_ORDER", "")));
            p.Add(new DBParam("@CP_DISPLAY", GetQueryString<String>("divCP_DISPLAY", "")));
            p.Add(new DBParam("@CP_UPDDATE", GetSysDateTime()));
            p.Add(new DBParam("@CP_UPDUSER", UserInfo.GetCurrent().login_UserId));

            // A failed statement that has a database exception is rethrown. The catch below then
            // logs it and returns a failure message.
            if (!db.ExecuteSQL(sql, p.ToArray()))
            {
                if (db.Exception != null)
                    throw new Exception(db.Exception.Message);
            }

            // The new key is returned with the success message, so the client can refer to the
            // inserted row.
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.success, insKey, "@l10n_Common.insertSuccess@");
        }
        catch (Exception ex)
        {
            WriteErrorLog(ex);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.failure, "@l10n_Common.insertFailed@<br/>" + ex.Message);
        }
    }

    /// <summary>
    /// 執行修改
    /// </summary>
    /// <returns></returns>
    private string doUpdate()
    {
        var db = DB.CreateDB(ProjSettings.GetOdbcConnSettings
            (ProjSettings.DsnKinds.Project));

        try
        {
            // Only the tooltip and the update stamp are changed. The "--" lines are SQL comments,
            // so the other columns stay as they are.
            string sql = @"
            update SYS_COMPARISON set  
            --CP_SURGERYGROUP=? , CP_TABLENAME=? , CP_COLUMNNAME=? , CP_COLUMNISREF=? , 
            --CP_COLUMNREF=? , CP_COLUMNREFCODE=? , CP_TOOLTIP=? , CP_TYPE=? , CP_OTHER=? , 
            --CP_OTHERLENGTH=? , CP_OTHERTEXT=? , CP_TEXTLENGTH=? , CP_ISNULL=? , CP_ORDER=? , 
            --CP_DISPLAY=? , CP_UPDDATE=? , CP_UPDUSER=? 
            CP_TOOLTIP=? , CP_UPDDATE=? , CP_UPDUSER=? 
            where  CP_COMPARISONID=? 
            ";

            var p = new DBParams();
            p.Add(new DBParam("@CP_TOOLTIP", GetQueryString<String>("txtCP_TOOLTIP", "")));
            p.Add(new DBParam("@CP_UPDDATE", GetSysDateTime()));
            p.Add(new DBParam("@CP_UPDUSER", UserInfo.GetCurrent().login_UserId));
            // The row key comes from hidKEY and binds last, to the where placeholder.
            p.Add(new DBParam("@CP_COMPARISONID", GetQueryString<String>("hidKEY", "")));

            if (!db.ExecuteSQL(sql, p.ToArray()))
            {
                if (db.Exception != null)
                    throw new Exception(db.Exception.Message);
            }
            // The key is read from hidKEY again and echoed in the success message.
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.success, GetQueryString<String>("hidKEY", ""), "@l10n_Common.updateSuccess@");
        }
        catch (Exception ex)
        {
            WriteErrorLog(ex);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.failure, "@l10n_Common.updateFailed@<br/>" + ex.Message);
        }
    }

    /// <summary>
    /// 執行刪除
    /// </summary>
    /// <returns></returns>
    private string doDelete()
    {
        var db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Project));

        try
        {
            string sql = @"
            delete from SYS_COMPARISON
            where CP_COMPARISONID=? 
            ";

            var p = new DBParams();
            // The delete targets one CP_COMPARISONID taken from hidKEY.
            p.Add(new DBParam("@CP_COMPARISONID", GetQueryString<String>("hidKEY", "")));

            if (!db.ExecuteSQL(sql, p.ToArray()))
            {
                if (db.Exception != null)
                    throw new Exception(db.Exception.Message);
            }
            // A success message is returned even when no row matched the key, because the result
            // of the delete is not checked for a row count.
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.success, "@l10n_Common.deleteSuccess@");
        }
        catch (Exception ex)
        {
            WriteErrorLog(ex);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.failure, "@l10n_Common.deleteFailed@<br/>" + ex.Message);
        }
    }

    /// <summary>
    /// 依照時間點取得表格
    /// </summary>
    /// <returns></returns>
    public DataTable GetSurgeryGroup()
    {
        var db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Project));
        var dt = new System.Data.DataTable();
        // Lists each distinct surgery group once, as value and text. The order column numbers the
        // groups by the smallest stored CP_ORDER within each group.
        string sql = @"
        select
		CP_SURGERYGROUP as [value]
		, CP_SURGERYGROUP as [text]
		, ROW_NUMBER() over (order by min(CP_ORDER)) as [order]
        from SYS_COMPARISON
		group by CP_SURGERYGROUP
        ";
        // Returns null instead of an empty table when the query fails.
        if (!db.Query(ref dt, sql, (DBParam[])null))
            return null;
        return dt;

    }
    #endregion
}
