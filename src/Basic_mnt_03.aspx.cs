/*
 * Serves a maintenance page for surgery records and their linked comparison items, both as a
 * normal page and as a set of JSON endpoints chosen by the "action" query value. Page_Load first
 * reads every request value into the fields, then either sends one endpoint's string result and
 * ends the response, or, on first load, fills control attributes for the client-side grid and
 * dialog. The list endpoints share one filtered inner query, wrapped for paging or for counting.
 * Insert, update and delete each open their own database connection and use transactions for the
 * multi-statement writes.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text;
using System.Text.RegularExpressions;

using BaseClass;
using BaseClass.Data;


[Program("02-03-03")]
public partial class Modules_Basic_mnt_Basic_mnt_03 : ProjBasePage, System.Web.SessionState.IRequiresSessionState
{
    /// <summary>
    /// Request values are stored in fields by GetRequestValue so that listJSon, strInnerSql and
    /// sParams can read them without passing them around; they are only valid after that call in
    /// Page_Load.
    /// </summary>
    private String m_Action;
    private String m_Size;
    private String m_Index;

    private String m_SGY_HOSPITALID;
    private String m_SGY_SURGERYNAME;
    private String m_Value;

    /// <summary>
    /// Sort clause and column list are spliced into SQL text, so GetRequestValue resets either one
    /// to its default whenever the incoming value fails its pattern.
    /// </summary>
    private String m_KeyORDER;
    private String m_KeyCOLUMN;
    private String m_KeyGridColumn;

    private void GetRequestValue()
    {
        // When no hospital filter is sent, the current user's login_SysType is used, so by default
        // the list is limited to that value.
        m_SGY_HOSPITALID = GetQueryString<String>("qrySGY_HOSPITALID", UserInfo.GetCurrent().login_SysType);
        m_SGY_SURGERYNAME = GetQueryString<String>("qrySGY_SURGERYNAME", "");
        m_KeyORDER = GetQueryString<String>("order", " order by [SGY_SURGERYID] ", true);
        // The pattern accepts only "order by" followed by a comma list of word identifiers,
        // optionally bracketed, each with an optional asc or desc. For example, " order by
        // [SGY_SURGERYNAME] desc, SGY_SURGERYID " passes, while anything containing other
        // punctuation falls back to the default.
        if (m_KeyORDER == null || !Regex.IsMatch(m_KeyORDER, @"^\s*order\s+by\s+\[?\w+\]?(\s+(asc|desc))?(\s*,\s*\[?\w+\]?(\s+(asc|desc))?)*\s*$", RegexOptions.IgnoreCase))
        {
            m_KeyORDER = " order by [SGY_SURGERYID] ";
        }
        m_KeyCOLUMN = GetQueryString<String>("column", "[SGY_SURGERYNAME],[function]", true);
        // Accepts only a comma list of word identifiers, optionally bracketed, such as
        // "[SGY_SURGERYNAME],[function]"; anything else restores the default list.
        if (m_KeyCOLUMN == null || !Regex.IsMatch(m_KeyCOLUMN, @"^\s*\[?\w+\]?(\s*,\s*\[?\w+\]?)*\s*$"))
        {
            m_KeyCOLUMN = "[SGY_SURGERYNAME],[function]";
        }
        m_KeyGridColumn = FilterL10nColumn(m_KeyCOLUMN, "l10n_Basic_mnt_03");
        m_Action = GetQueryString<String>("action", "");
        m_Size = GetQueryString<String>("size", "");
        m_Index = GetQueryString<String>("index", "");
        m_Value = GetQueryString<String>("value", "");

    }
    protected void Page_Load(object sender, EventArgs e)
    {
        GetRequestValue();

        // Each endpoint action clears the response, writes only the string its method returns and
        // ends the response, so no page markup follows the JSON or message text.
        switch (m_Action)
        {
            case "loadJSon":
            case "countJSon":
                Response.Clear();
                Response.Write(listJSon(m_Action, m_Size, m_Index));
                Response.End();
                return;
            case "qryDetail":
                Response.Clear();
                Response.Write(detailJSon(m_Value));
                Response.End();
                return;
            case "doInsert":
                Response.Clear();
                Response.Write(doInsert());
                Response.End();
                return;
            case "doUpdate":
                Response.Clear();
                Response.Write(doUpdate());
                Response.End();
                return;
            case "doDelete":
                Response.Clear();
                Response.Write(doDelete());
                Response.End();
                return;
        }

        // Grid and dialog setup runs only on first load. The hospital pickers in the query bar and
        // in the edit dialog are both fixed to the user's login_SysType and disabled.
        if (!IsPostBack)
        {
            Basic_mnt_03.Attributes["url"] = GetPageUrl();
            Basic_mnt_03.Attributes["params"] = sParams();
            Basic_mnt_03.Attributes["column"] = m_KeyGridColumn;

            BuildControl oBuild = new BuildControl();
            qrySGY_HOSPITALID.Attributes["source"] = oBuild.ArrayObjectFilter(oBuild.GetSysType());
            qrySGY_HOSPITALID.Attributes["value"] = UserInfo.GetCurrent().login_SysType;
            qrySGY_HOSPITALID.Disabled = true;
            divSGY_HOSPITALID.Attributes["source"] = oBuild.ArrayObjectFilter(oBuild.GetSysType());
            divSGY_HOSPITALID.Attributes["value"] = UserInfo.GetCurrent().login_SysType;
            divSGY_HOSPITALID.Disabled = true;

            // The dialog receives the grouped menu and the full item list as JSON in attributes.
            // GetMenu and GetContent throw on a query exception, and return null when the query
            // fails without one.
            dialogSurgeryItem.Attributes["menu"] = BaseClass.Convert.ConvDtToJSon(GetMenu(), false);
            dialogSurgeryItem.Attributes["content"] = BaseClass.Convert.ConvDtToJSon(GetContent(), false);
        }
    }
    /// <summary>
    /// Returns either one page of grid rows or the total row count as a string. Both branches build
    /// their SQL around strInnerSql, which appends its four filter parameters to the list passed
    /// in, so those always come first.
    /// </summary>
    private string listJSon(String sAction, String sSize, String sIndex)
    {
        String sResult = "";

        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Main));
        DataTable dt;
        switch (sAction)
        {
            case "loadJSon":
                // Rows are numbered from 1, so with size 10 and index 2 the bounds become 21 and
                // 31 and rows 21 to 30 are returned. Both values must be integer text, because
                // int.Parse throws otherwise.
                int iRow = int.Parse(sSize) * int.Parse(sIndex);
                
                StringBuilder sSqlLoad = new StringBuilder();
                DBParams oParamsLoad = new DBParams();

                sSqlLoad.Append(" select ROWNUM," + m_KeyCOLUMN + " from (");
                sSqlLoad.Append(" 	select  ");
                // ROW_NUMBER uses the validated sort clause. The outer select then keeps only
                // ROWNUM and the validated columns, so its names must match aliases produced by
                // the inner query.
                sSqlLoad.Append(" 	ROW_NUMBER() over (" + m_KeyORDER + ") as ROWNUM,*  ");
                sSqlLoad.Append(" 	from(");
                sSqlLoad.Append(strInnerSql(sAction, ref oParamsLoad));
                sSqlLoad.Append(" 	) as LoadJSon_Inner");
                sSqlLoad.Append(" ) as LoadJSon_Outer");
                sSqlLoad.Append(" where ROWNUM>=? ");
                sSqlLoad.Append(" and ROWNUM<?");
                // These two parameters must be added after strInnerSql has added its four, because
                // the placeholders are positional and the paging bounds come last in the SQL text.
                oParamsLoad.Add(new DBParam("@ROWNUM", iRow + 1));
                oParamsLoad.Add(new DBParam("@ROWNUM", iRow + 1 + int.Parse(sSize)));

                dt = new DataTable();
                if (!db.Query(ref dt, sSqlLoad.ToString(), oParamsLoad.ToArray()))
                {
                    // On failure the result is the localization token, or the database exception
                    // message when one exists, in place of JSON.
                    sResult = "{l10n_Common.noDataFound}";
                    if (db.Exception != null)
                    {
                        sResult = db.Exception.Message;
                    }
                    break;
                }
                sResult = BaseClass.Convert.ConvDtToJSon(dt);
                break;
            case "countJSon":
                DBParams oParamsCount = new DBParams();

                StringBuilder sSqlCount = new StringBuilder();
                sSqlCount.Append(" select ");
                sSqlCount.Append(" count(*)");
                sSqlCount.Append(" from (");
                sSqlCount.Append(strInnerSql(sAction, ref oParamsCount));
                sSqlCount.Append(" ) as CountJSon");
                // Returns "0" as the default when the count query yields no value.
                sResult = db.QueryFld<String>(sSqlCount.ToString(), oParamsCount.ToArray(), "0");
                break;
        }
        return sResult;
    }
    /// <summary>
    /// Builds the shared filtered select. For loading it returns the grid columns, including a
    /// "function" column that joins the edit token, "|||" and the id. For counting it returns only
    /// the id. The returned text and the parameters it adds must stay in step.
    /// </summary>
    private string strInnerSql(string sAction, ref DBParams aParams)
    {
        StringBuilder sInnerSql = new StringBuilder();
        switch (sAction)
        {
            case "loadJSon":
                sInnerSql.Append(" " +
"                select " +
"                SGY_SURGERYNAME as [SGY_SURGERYNAME]," +
"                SGY_SURGERYID as [SGY_SURGERYID]," +
"                concat('{l10n_Common.edit}', '|||',SGY_SURGERYID) as [function]" +
"                ");
                break;
            case "countJSon":
                sInnerSql.Append(" " +
"                select " +
"                SGY_SURGERYID" +
"                ");
                break;
        }
        // Each filter is skipped when its value is an empty string, since "?=''" is then true.
        // That is why every value is bound twice: once for the empty test and once for the match.
        sInnerSql.Append("" +
"        from BSC_SURGERY" +
"        where (?='' or SGY_HOSPITALID = ?) " +
"        and (?='' or SGY_SURGERYNAME like ?)" +
"        ");
        aParams.Add(new DBParam("@SGY_HOSPITALID", m_SGY_HOSPITALID));
        aParams.Add(new DBParam("@SGY_HOSPITALID", m_SGY_HOSPITALID));
        aParams.Add(new DBParam("@SGY_SURGERYNAME", m_SGY_SURGERYNAME));
        // The name is wrapped in % for a contains search, so "knee" matches any name containing
        // "knee".
        aParams.Add(new DBParam("@SGY_SURGERYNAME", "%" + m_SGY_SURGERYNAME + "%"));
        return sInnerSql.ToString();
    }
    /// <summary>
    /// Gives the grid its column list and sort clause as a small JSON object, URL-encoding both
    /// values so their brackets and spaces survive in the attribute.
    /// </summary>
    private string sParams()
    {
        StringBuilder sParams = new StringBuilder();
        sParams.Append("{");
        sParams.Append("\"column\": \"" + UrlEncode(m_KeyCOLUMN) + "\",");
        sParams.Append("\"order\": \"" + UrlEncode(m_KeyORDER) + "\"");
        sParams.Append("}");
        return sParams.ToString();
    }


    /// <summary>
    /// Returns one surgery row by id, with its linked comparison ids collected into SGY_SURGERYCOL.
    /// Only items whose comparison row has CP_DISPLAY='Y' are included.
    /// </summary>
    private string detailJSon(String sValue)
    {
        string vResult = "";
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Main));
        DataTable dt;
        StringBuilder sbSql = new StringBuilder();
        DBParams oParams = new DBParams();

        sbSql.Append(" " +
"        select " +
"        SGY_SURGERYID as [KEY]," +
"        SGY_HOSPITALID, SGY_SURGERYNAME, SGY_SURGERYID," +
"        (stuff((select ',' + rtrim(SC_COMPARISONID)" +
"		        from BSC_SGYCP" +
"		        where SC_SURGERYID=SGY_SURGERYID" +
"                and SC_COMPARISONID in (select CP_COMPARISONID from SYS_COMPARISON where CP_DISPLAY='Y')" +
"		        for XML path(''), elements" +
"		        ),1 ,1,''" +
"        )) as [SGY_SURGERYCOL]" +
"        from BSC_SURGERY  " +
"        where SGY_SURGERYID=? " +
"        ");
        oParams.Add(new DBParam("@KEY", sValue));

        dt = new DataTable();
        if (!db.Query(ref dt, sbSql.ToString(), oParams.ToArray()))
        {
            vResult = "{l10n_Common.noDataFound}";
            if (db.Exception != null)
            {
                vResult = db.Exception.Message;
            }
        }
        else
        {
            vResult = BaseClass.Convert.ConvDtToJSon(dt);
        }

        return vResult;
    }
    /// <summary>
    /// Rejects a hospital and name pair that already exists. It then allocates the next id, inserts
    /// the surgery and its comparison links in one transaction, and returns the new id in the
    /// success message.
    /// </summary>
    private string doInsert()
    {
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Main));
        String sSql = "";
        DBParams oParams;

        sSql = @"
        select 
        SGY_SURGERYID 
        from BSC_SURGERY 
        where concat(SGY_HOSPITALID,SGY_SURGERYNAME)=?
        ";
        oParams = new DBParams();
        oParams.Add(new DBParam("@KEY", GetQueryString<string>("divSGY_HOSPITALID", "") + GetQueryString<string>("txtSGY_SURGERYNAME", "")));
        if (db.Query(sSql, oParams.ToArray()))
        {
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Warning, "&lt;@l10n_Basic_mnt_03.SGY_HOSPITALID@+@l10n_Basic_mnt_03.SGY_SURGERYNAME@&gt; @l10n_Common.duplicate@");
        }

        int iKEY;
        // Reading max plus one and then inserting happen under a static lock, so concurrent
        // inserts in this application cannot get the same id.
        lock (objLock)
        {
            try
            {
                db.BeginTrans();
                sSql = @"
                select max(SGY_SURGERYID) from BSC_SURGERY;
                ";
                // An empty table yields the default 0, so the first id is 1.
                iKEY = db.QueryFld<int>(sSql, null, 0) + 1;

                sSql = @"
                insert into BSC_SURGERY (
                SGY_SURGERYID, SGY_SURGERYNAME, SGY_HOSPITALID, SGY_UPDDATE, SGY_UPDUSER  
                ) values ( 
                ? , ? , ? , ? , ? 
                ) 
                ";

                oParams = new DBParams();
                oParams.Add(new DBParam("@SGY_SURGERYID", iKEY));
                oParams.Add(new DBParam("@SGY_SURGERYNAME", GetQueryString<string>("txtSGY_SURGERYNAME", "")));
                oParams.Add(new DBParam("@SGY_HOSPITALID", GetQueryString<string>("divSGY_HOSPITALID", "")));
                oParams.Add(new DBParam("@SGY_UPDDATE", GetSysDateTime()));
                oParams.Add(new DBParam("@SGY_UPDUSER", UserInfo.GetCurrent().login_UserId));

                // Only a failure that carries an exception leads to the rollback; a false result
                // without one continues to the link inserts.
                if (!db.ExecuteSQL(sSql, oParams.ToArray()))
                {
                    if (db.Exception != null)
                    {
                        throw new Exception(db.Exception.Message);
                    }
                }

                StringBuilder sbSql = new StringBuilder();
                oParams = new DBParams();

                // The selected comparison ids arrive as one comma list. Empty entries are dropped,
                // so an empty value inserts no links and skips the second statement.
                string[] aSGY_SURGERYCOL = GetQueryString<string>("aSGY_SURGERYCOL", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string each in aSGY_SURGERYCOL)
                {
                    // All link inserts are batched into one SQL text. Each loop pass adds a
                    // surgery id and comparison id pair in the same order as its placeholders.
                    sbSql.Append(@"
                    insert into BSC_SGYCP (
                    SC_SURGERYID, SC_COMPARISONID
                    ) values ( 
                    ? , ?
                    ) ;
                    ");
                    oParams.Add(new DBParam("@SC_SURGERYID", iKEY));
                    oParams.Add(new DBParam("@SC_COMPARISONID", each));
                }

                if (sbSql.Length > 0 && !db.ExecuteSQL(sbSql.ToString(), oParams.ToArray()))
                {
                    if (db.Exception != null)
                    {
                        throw new Exception(db.Exception.Message);
                    }
                }

                db.CommitTrans();
            }
            catch (Exception ex)
            {
                db.RollbackTrans();
                WriteErrorLog(ex);
                return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Failed, "@l10n_Common.insertFailed@<br/>" + ex.Message);
            }
        }
        return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Success, iKEY.ToString(), "@l10n_Common.insertSuccess@");
    }
    /// <summary>
    /// Performs the same duplicate check as doInsert, but excludes the row being edited, which is
    /// identified by hidKEY. It then rewrites the row and replaces its whole set of links in one
    /// transaction.
    /// </summary>
    private string doUpdate()
    {
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Main));
        String sSql = "";
        DBParams oParams;
        string sResult;

        sSql = @"
        select 
        SGY_SURGERYID 
        from BSC_SURGERY 
        where concat(SGY_HOSPITALID,SGY_SURGERYNAME)=? 
        and SGY_SURGERYID!=?
        ";
        oParams = new DBParams();
        oParams.Add(new DBParam("@TERM", GetQueryString<string>("divSGY_HOSPITALID", "") + GetQueryString<string>("txtSGY_SURGERYNAME", "")));
        oParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
        if (db.Query(sSql, oParams.ToArray()))
        {
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Warning, "&lt;@l10n_Basic_mnt_03.SGY_HOSPITALID@+@l10n_Basic_mnt_03.SGY_SURGERYNAME@&gt; @l10n_Common.duplicate@");
        }

        try
        {
            db.BeginTrans();

            // The update and the removal of every existing link for this surgery run as one batch,
            // so the insert loop below rebuilds the link set from scratch. Submitting no items
            // therefore leaves the surgery with none.
            sSql = @"
            update BSC_SURGERY set  
            SGY_SURGERYNAME=? , SGY_HOSPITALID=? , SGY_UPDDATE=? , SGY_UPDUSER=? 
            where  SGY_SURGERYID=? ;
            delete from BSC_SGYCP where SC_SURGERYID=? ;
            ";
            oParams = new DBParams();
            oParams.Add(new DBParam("@SGY_SURGERYNAME", GetQueryString<string>("txtSGY_SURGERYNAME", "")));
            oParams.Add(new DBParam("@SGY_HOSPITALID", GetQueryString<string>("divSGY_HOSPITALID", "")));
            oParams.Add(new DBParam("@SGY_UPDDATE", GetSysDateTime()));
            oParams.Add(new DBParam("@SGY_UPDUSER", UserInfo.GetCurrent().login_UserId));
            // hidKEY is bound twice because the batch contains two placeholders for the id: one in
            // the update's where clause and one in the delete.
            oParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
            oParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
            if (!db.ExecuteSQL(sSql, oParams.ToArray()))
            {
                if (db.Exception != null)
                {
                    throw new Exception(db.Exception.Message);
                }
            }

            StringBuilder sbSql = new StringBuilder();
            oParams = new DBParams();

            string[] aSGY_SURGERYCOL = GetQueryString<string>("aSGY_SURGERYCOL", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string each in aSGY_SURGERYCOL)
            {
                sbSql.Append(@"
                insert into BSC_SGYCP (
                SC_SURGERYID, SC_COMPARISONID
                ) values ( 
                ? , ?
                ) ;
                ");
                oParams.Add(new DBParam("@SC_SURGERYID", GetQueryString<string>("hidKEY", "")));
                oParams.Add(new DBParam("@SC_COMPARISONID", each));
            }

            if (sbSql.Length > 0 && !db.ExecuteSQL(sbSql.ToString(), oParams.ToArray()))
            {
                if (db.Exception != null)
                {
                    throw new Exception(db.Exception.Message);
                }
            }

            db.CommitTrans();

            sResult = ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Success, GetQueryString<string>("hidKEY", ""), "@l10n_Common.updateSuccess@");
            return sResult;
        }
        catch (Exception ex)
        {
            db.RollbackTrans();
            WriteErrorLog(ex);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Failed, "@l10n_Common.updateFailed@<br/>" + ex.Message);
        }
    }
    /// <summary>
    /// Deletes the surgery row and then its comparison links in one batch, binding hidKEY to both
    /// placeholders. Success is reported even when no row matches the id.
    /// </summary>
    private string doDelete()
    {
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Main));
        try
        {
            String sSql = @"
            delete from BSC_SURGERY
            where SGY_SURGERYID=?; 
            delete from BSC_SGYCP
            where SC_SURGERYID=?; 
            ";
            DBParams oParams = new DBParams();
            oParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
            oParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
            if (!db.ExecuteSQL(sSql, oParams.ToArray()))
            {
                if (db.Exception != null)
                {
                    throw new Exception(db.Exception.Message);
                }
            }

            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Success, "@l10n_Common.deleteSuccess@");
        }
        catch (Exception ex)
        {
            WriteErrorLog(ex);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Failed, "@l10n_Common.deleteFailed@<br/>" + ex.Message);
        }
    }
    /// <summary>
    /// Builds the dialog's menu with one row per displayed group and cleaned table name. The group
    /// is ranked preoperative, intraoperative, postoperative, and ties are ordered by the highest
    /// comparison id in each group and table.
    /// </summary>
    private DataTable GetMenu()
    {
        DataTable dt = new DataTable();
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Main));
        string sSql = "";

        sSql = @"
        select
        distinct CP_SURGERYGROUP,
        REPLACE(REPLACE(CP_TABLENAME,'SGY_',''),'_',' ') as CP_TABLENAME,
        case LOWER(CP_SURGERYGROUP)
            when 'preoperative' then 1
            when 'intraoperative' then 2
            when 'postoperative' then 3
        end as CP_ORDER,
        (select max(CP_COMPARISONID) from SYS_COMPARISON B where A.CP_SURGERYGROUP+A.CP_TABLENAME=B.CP_SURGERYGROUP+B.CP_TABLENAME) as CP_MAXID
        from SYS_COMPARISON A
        where CP_DISPLAY='Y'
        order by CP_ORDER,CP_MAXID
        ";

        if (!db.Query(ref dt, sSql, null))
        {
            if (db.Exception != null)
            {
                throw new Exception(db.Exception.Message);
            }
            else
            {
                return null;
            }
        }

        // The ranking columns are needed only for sorting and are removed before the table is
        // turned into JSON.
        dt.Columns.Remove("CP_ORDER");
        dt.Columns.Remove("CP_MAXID");

        return dt;
    }


    /// <summary>
    /// Lists every displayed comparison item for the dialog in group rank and id order. Names are
    /// cleaned the same way as in GetMenu, and each item gets the text of its word choices in
    /// CP_TEXT.
    /// </summary>
    private DataTable GetContent()
    {
        DataTable dt = new DataTable();
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.Main));
        string sSql = "";

        sSql = @"
        select
        CP_COMPARISONID, CP_TOOLTIP, CP_SURGERYGROUP, LOWER(CP_ISNULL) as CP_ISNULL,
        REPLACE(REPLACE(CP_TABLENAME,'SGY_',''),'_',' ') as CP_TABLENAME,
        case LOWER(CP_SURGERYGROUP)
        when 'preoperative' then 1
        when 'intraoperative' then 2
        when 'postoperative' then 3
        end as CP_ORDER,
        REPLACE(CP_COLUMNNAME,'_',' ') as CP_COLUMNNAME,
        (stuff((select ' / ' + rtrim(WD_NAME)
	        from BSC_WORD
	        where WD_TYPE=CP_COLUMNREFCODE
	        for XML path(''), elements
	        ),2 ,2,''
        )) as [CP_TEXT]
        from SYS_COMPARISON A
        where CP_DISPLAY='Y'
        order by CP_ORDER,CP_COMPARISONID
        ";

        if (!db.Query(ref dt, sSql, null))
        {
            if (db.Exception != null)
            {
                throw new Exception(db.Exception.Message);
            }
            else
            {
                return null;
            }
        }

        return dt;
    }
    /// <summary>
    /// Shared by every request in the application, so that doInsert's id allocation runs one at a
    /// time.
    /// </summary>
    private static Object objLock = new Object();
}
