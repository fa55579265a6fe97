/*
 * Serves a patient maintenance page. On the first request it fills the controls' attributes with
 * dropdown sources, column lists and the user's rights. When the action query value names a data
 * call, it writes JSON or a message object straight to the response and ends the request.
 * GetRequestValue loads the shared fields before any action runs. A patient row and its
 * Seek_Medical_Advice_Record rows are handled together: GetDetailData reads the form,
 * doRecordSplitToDT parses the grid string, and inserts and updates replace all of the patient's
 * grid rows inside one transaction once validation passes.
 */
using System;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using BaseClass.Data;
using BaseClass;

[Program("02-03-04")]
public partial class Modules_Basic_mnt_Basic_mnt_04 : ProjBasePage {
    /// <summary>
    /// m_Action picks the branch in Page_Load. m_Size and m_Index are the page size and the
    /// zero-based page number that loadJSon uses.
    /// </summary>
    string m_Action;
    string m_Size;
    string m_Index;

    /// <summary>
    /// m_HOSPITAL_ID comes from the login session, never from the request, and scopes the list,
    /// detail, grid, update and delete queries. m_PATIENT_ID and m_PATIENT_NAME are optional list
    /// filters. m_Value carries the HOSPITAL_ID+PATIENT_ID key for qryDetail.
    /// </summary>
    string m_HOSPITAL_ID;
    string m_PATIENT_ID;
    string m_PATIENT_NAME;
    string m_Value;

    /// <summary>
    /// m_KeyORDER and m_KeyCOLUMN are spliced into the list SQL as text, so they are kept only
    /// after the regex checks below. The two Grid fields hold the column lists after
    /// FilterL10nColumn, ready for the client grids.
    /// </summary>
    string m_KeyPREFIX;
    string m_KeyORDER;
    string m_KeyCOLUMN;
    string m_KeyGridColumn;
    string m_KeyDynamicGridColumn;

    private void GetRequestValue() {
        m_HOSPITAL_ID = UserInfo.GetCurrent().login_SysType;
        m_PATIENT_ID = GetQueryString<string>("qryPATIENT_ID", "");
        m_PATIENT_NAME = GetQueryString<string>("qryPATIENT_NAME", "");

        m_KeyPREFIX = GetQueryString<string>("prefix", "sys").ToUpper();
        m_KeyORDER = GetQueryString<string>("order", " order by [PATIENT_ID]", true);
        m_KeyCOLUMN = GetQueryString<string>("column", "[PATIENT_ID],[PATIENT_NAME],[GENDER],[RACE_ID],[Function]", true);
        // The order value must be "order by" followed by comma-separated plain or bracketed word
        // names, each with an optional asc or desc. For example, " order by [PATIENT_NAME] desc,
        // PATIENT_ID" passes. A value with parentheses, quotes or semicolons, or a null value, is
        // replaced by the default.
        if (m_KeyORDER == null || !Regex.IsMatch(m_KeyORDER, @"^\s*order\s+by\s+\[?\w+\]?(\s+(asc|desc))?(\s*,\s*\[?\w+\]?(\s+(asc|desc))?)*\s*$", RegexOptions.IgnoreCase)) {
            m_KeyORDER = " order by [PATIENT_ID]";
        }
        // The column list must be comma-separated plain or bracketed word names. listJSon selects
        // these names from the strInnerSql subquery, so they must also be columns that the
        // loadJSon select produces.
        if (m_KeyCOLUMN == null || !Regex.IsMatch(m_KeyCOLUMN, @"^\s*\[?\w+\]?(\s*,\s*\[?\w+\]?)*\s*$")) {
            m_KeyCOLUMN = "[PATIENT_ID],[PATIENT_NAME],[GENDER],[RACE_ID],[Function]";
        }
        // The main grid gets the validated column list. The visit grid always gets the fixed
        // five-column list. Both go through FilterL10nColumn with the same key.
        m_KeyGridColumn = FilterL10nColumn(m_KeyCOLUMN, "l10n_Basic_mnt_04");
        m_KeyDynamicGridColumn = FilterL10nColumn("[Trans_ID],[Doctor_ID],[SM_SURGERYID],[Date_of_Admission],[Date_of_Discharge]", "l10n_Basic_mnt_04");

        m_Action = GetQueryString<string>("action", "");
        m_Size = GetQueryString<string>("size", "");
        m_Index = GetQueryString<string>("index", "");
        m_Value = GetQueryString<string>("value", "");
    }


    protected void Page_Load(object sender, EventArgs e) {
        GetRequestValue();

        // Each data action clears the buffered output, writes only its payload and calls
        // Response.End, which stops the request. The IsPostBack block and the page markup are
        // therefore never produced for these calls. An empty or unknown action falls through to
        // the normal page render.
        switch (m_Action) {
            case "loadJSon":
            case "countJSon":
                Response.Clear();
                Response.Write(listJSon(m_Action, m_Size, m_Index));
                Response.End();
                break;
            case "qryDetail":
                Response.Clear();
                // qryDetail answers with the patient form JSON and the visit grid JSON joined by
                // "|||", so the client must split on that marker. Both halves are looked up with
                // the same key, m_Value.
                Response.Write(detailJSon(m_Value) + "|||" + gridJSon(m_Value));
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

        // Runs on the first render only. It pushes the URL, the request parameters, the column
        // lists and the dropdown sources into attributes that client script reads.
        if (!IsPostBack) {
            Basic_mnt_04.Attributes["url"] = GetPageUrl();
            Basic_mnt_04.Attributes["params"] = sParams();

            Basic_mnt_04.Attributes["column"] = m_KeyGridColumn;
            Basic_mnt_04.Attributes["dynamicColumn"] = m_KeyDynamicGridColumn;

            BuildControl aBuild = new BuildControl();
            divHOSPITAL_ID.Attributes["source"] = aBuild.ArrayObjectFilter(aBuild.GetSysType());
            // The hospital dropdown shows the login hospital and is disabled. GetDetailData also
            // forces that hospital for users outside root when the form is posted.
            divHOSPITAL_ID.Attributes["value"] = UserInfo.GetCurrent().login_SysType;
            divHOSPITAL_ID.Disabled = true;

            divGENDER.Attributes["source"] = aBuild.ArrayObjectFilter("l10n_Word_BSC", "BSC", "PG");
            divRACE_ID.Attributes["source"] = aBuild.ArrayObjectFilter("l10n_Word_BSC", "BSC", "PR");

            Basic aQuery = new Basic();
            DataTable aDoctorData = aQuery.GetDoctorList(m_HOSPITAL_ID);
            selectDoctor_ID.Attributes["source"] = aBuild.ArrayObjectFilter(aDoctorData);
            selectDoctor_ID.Attributes["firstempty"] = "true";

            DataTable aSurgeryData = aQuery.GetSurgeryList(m_HOSPITAL_ID);
            selectSM_SURGERYID.Attributes["source"] = aBuild.ArrayObjectFilter(aSurgeryData);
            selectSM_SURGERYID.Attributes["firstempty"] = "true";

            DB aDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.D1));
            DataTable aLengthData = new DataTable();
            // GetTableInfo fills a table of column information. The Select keeps only the Trans_ID
            // and Doctor_ID rows, and each becomes "Name":"Size", giving an object shaped like
            // {"Trans_ID":"n","Doctor_ID":"m"}. When GetTableInfo returns false, the attribute is
            // not set.
            if (aDB.GetTableInfo(ref aLengthData, "Seek_Medical_Advice_Record")) {
                Basic_mnt_04.Attributes["columnLength"] = "{" + string.Join(",", Array.ConvertAll(aLengthData.Select("ColumnName in ('Trans_ID','Doctor_ID')"), dr => "\"" + dr["ColumnName"] + "\":\"" + dr["ColumnSize"] + "\"")) + "}";
            }

            // Users in neither admin nor root lose the Delete button. Inside this branch both
            // group checks are already false, so delRow is always set to "False". doDelete repeats
            // the same group check on the server.
            if (!UserInfo.InAuthorityGroup("admin") && !UserInfo.InAuthorityGroup("root")) {
                btnDelete.Visible = false;
                Basic_mnt_04.Attributes["delRow"] = (UserInfo.InAuthorityGroup("admin") || UserInfo.InAuthorityGroup("root")).ToString();
            }
        }
    }
    #region 以下為功能函式
    /// <summary>
    /// For loadJSon, returns one page of rows as JSON. For countJSon, returns the total number of
    /// matches as text. Both wrap strInnerSql, so the page and the count use the same filter.
    /// </summary>
    private string listJSon(string sAction, string sSize, string sIndex) {

        string json = "";
        DB aDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.D1));
        switch (sAction) {
            case "loadJSon":
                // Worked example: size 10 and index 2 give aStart 20, so the bounds are 21 and 31
                // and rows 21 to 30 come back. int.Parse throws FormatException when size or index
                // is empty or not a number, and empty is the default value.
                int aStart = int.Parse(sSize) * int.Parse(sIndex);

                DataTable aLoadData = new DataTable();
                StringBuilder aLoadSql = new StringBuilder();
                DBParams aLoadParams = new DBParams();

                #region loadJSon內置sql
                // ROW_NUMBER numbers the filtered rows in the validated order. The outer select
                // returns that number plus the requested columns, which must exist in the inner
                // select.
                aLoadSql.Append(" select ROWNUM," + m_KeyCOLUMN + " from (");
                aLoadSql.Append(" \tselect  ");
                aLoadSql.Append(" \tROW_NUMBER() over (" + m_KeyORDER + ") as ROWNUM,*  ");
                aLoadSql.Append(" \tfrom(");
                aLoadSql.Append(strInnerSql(sAction, ref aLoadParams));
                aLoadSql.Append(" \t) as LoadJSon_Inner");
                aLoadSql.Append(" ) as LoadJSon_Outer");
                aLoadSql.Append(" where ROWNUM>=? ");
                aLoadSql.Append(" and ROWNUM<?");

                // The ? markers are filled by position. strInnerSql has already added its five
                // values, because its text comes before this where clause, so the two bounds must
                // be added after them.
                aLoadParams.Add(new DBParam("@ROWNUM", aStart + 1));
                aLoadParams.Add(new DBParam("@ROWNUM", aStart + 1 + int.Parse(sSize)));
                #endregion

                // A false result yields the noDataFound placeholder text, unless the DB object
                // holds an exception, whose message is returned instead.
                if (!aDB.Query(ref aLoadData, aLoadSql.ToString(), aLoadParams.ToArray())) {
                    json = "{l10n_Common.noDataFound}";
                    if (aDB.Exception != null) {
                        json = aDB.Exception.Message;
                    }
                } else {
                    json = BaseClass.Convert.ConvDtToJSon(aLoadData);
                }
                break;
            case "countJSon":
                DBParams aCountParams = new DBParams();
                StringBuilder aCountSql = new StringBuilder();

                aCountSql.Append(" select ");
                aCountSql.Append(" count(*)");
                aCountSql.Append(" from (");
                aCountSql.Append(strInnerSql(sAction, ref aCountParams));
                aCountSql.Append(" ) as CountJSon");

                // "0" is passed as the fallback value, so the client still gets a number-like
                // string.
                json = aDB.QueryFld<string>(aCountSql.ToString(), aCountParams.ToArray(), "0");
                break;
        }
        return json;
    }

    /// <summary>
    /// Builds the select list for the chosen action, followed by the shared from and where clauses.
    /// It appends exactly five values to the caller's collection through ref, so a caller that adds
    /// markers after this text must add its values after the call.
    /// </summary>
    private string strInnerSql(string sAction, ref DBParams aParams) {
        StringBuilder aSql = new StringBuilder();
        switch (sAction) {
            case "loadJSon":
                // [Function] pairs an edit-label placeholder with the HOSPITAL_ID+PATIENT_ID key
                // after "|||". This is the same key that detailJSon, doUpdate and doDelete look
                // up. GENDER and RACE_ID show BSC_WORD names. When RACE_OTHER has no matching PR
                // word, the raw stored value is shown.
                aSql.Append(@" 
                select 
                concat('{l10n_Common.edit}', '|||', HOSPITAL_ID+PATIENT_ID) as [Function] 
                , PATIENT_ID
                , PATIENT_NAME
                , (select WD_NAME from BSC_WORD where WD_TYPE='PG' and WD_CODE=GENDER) as [GENDER]
                , isnull((select WD_NAME from BSC_WORD where WD_TYPE='PR' and WD_CODE=RACE_OTHER), RACE_OTHER) as [RACE_ID]
                ");
                break;
            case "countJSon":
                aSql.Append(@" 
                select 
                PATIENT_ID
                ");
                break;
        }

        // Each filter uses two markers. The first is compared with '' and turns the filter off
        // when the value is empty. The second is wrapped in % for a contains match. Example:
        // qryPATIENT_NAME "ab" matches names containing "ab"; an empty value lists every patient
        // of the hospital.
        aSql.Append(@"
        from Patient A
        where HOSPITAL_ID=?
        and ((?='' or PATIENT_ID like ?)
        and (?='' or PATIENT_NAME like ?))
        ");

        aParams.Add(new DBParam("@HOSPITAL_ID", m_HOSPITAL_ID));
        aParams.Add(new DBParam("@PATIENT_ID", m_PATIENT_ID));
        aParams.Add(new DBParam("@PATIENT_ID", "%" + m_PATIENT_ID + "%"));
        aParams.Add(new DBParam("@PATIENT_NAME", m_PATIENT_NAME));
        aParams.Add(new DBParam("@PATIENT_NAME", "%" + m_PATIENT_NAME + "%"));

        return aSql.ToString();
    }

    private string sParams() {
        StringBuilder aParams = new StringBuilder();
        aParams.Append("{");
        // Both values are URL-encoded so that brackets or spaces in them sit safely inside the
        // JSON string. The client sends them back as the column and order query values.
        aParams.Append("\"column\": \"" + UrlEncode(m_KeyCOLUMN) + "\",");
        aParams.Append("\"order\": \"" + UrlEncode(m_KeyORDER) + "\"");
        aParams.Append("}");
        return aParams.ToString();
    }

    /// <summary>
    /// Returns one patient, matched on the concatenated key and on the login hospital, so a key
    /// from another hospital finds nothing. Style 111 formats BIRTH_DATE as yyyy/mm/dd text.
    /// RACE_OTHER is returned under the name RACE_ID, so the form gets the raw stored value.
    /// </summary>
    private string detailJSon(string sValue) {
        string json = "";

        DB aDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.D1));
        DataTable aData = new DataTable();
        StringBuilder aSql = new StringBuilder();
        DBParams aParams = new DBParams();
        aSql.Append(@" 
        select
        HOSPITAL_ID+PATIENT_ID as [KEY]
        , convert(varchar(20),BIRTH_DATE,111) as BIRTH_DATE
        , PATIENT_ID, PATIENT_NAME, Medical_Record_Number, TEL, TEL1
        , TEL2, ADDR, GENDER, RACE_OTHER as RACE_ID
        from Patient
        where HOSPITAL_ID+PATIENT_ID=? and HOSPITAL_ID=?
        ");
        aParams.Add(new DBParam("@KEY", sValue));
        aParams.Add(new DBParam("@HOSPITAL_ID", m_HOSPITAL_ID));

        if (!aDB.Query(ref aData, aSql.ToString(), aParams.ToArray())) {
            json = "{l10n_Common.noDataFound}";
            if (aDB.Exception != null) {
                json = aDB.Exception.Message;
            }
        } else {
            json = BaseClass.Convert.ConvDtToJSon(aData);
        }
        return json;
    }

    /// <summary>
    /// Returns every visit row of the patient, ordered by Trans_ID and then SM_OPERATIVENO.
    /// RecordKey is Trans_ID followed by the number: Trans_ID "T1" with number 2 gives "T12".
    /// doRecordSplitToDT builds the same form in its Key column.
    /// </summary>
    private string gridJSon(string sValue) {
        string json = "";

        DB aDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.D1));
        DataTable aData = new DataTable();
        StringBuilder aSql = new StringBuilder();
        DBParams aParams = new DBParams();
        aSql.Append(@" 
        select
        Trans_ID+cast(SM_OPERATIVENO as varchar) as RecordKey
        , concat('Surgery Detail', '!!!', Trans_ID+cast(SM_OPERATIVENO as varchar)) as [Function]
        , convert(varchar(20),Date_of_Admission,111) as Date_of_Admission
        , convert(varchar(20),Date_of_Discharge,111) as Date_of_Discharge
        , Trans_ID, SM_OPERATIVENO  , Doctor_ID, SM_SURGERYID      
        from Seek_Medical_Advice_Record
        where Hospital_ID+Patient_ID=? and Hospital_ID=?
        order by Trans_ID, SM_OPERATIVENO
        ");
        aParams.Add(new DBParam("@KEY", sValue));
        aParams.Add(new DBParam("@Hospital_ID", m_HOSPITAL_ID));

        if (!aDB.Query(ref aData, aSql.ToString(), aParams.ToArray())) {
            if (aDB.Exception != null) {
                json = aDB.Exception.Message;
            }
        }
        // json is non-empty here only after a failure that carries an exception. In every other
        // case, including a false result without an exception, whatever aData holds is converted
        // to JSON.
        json = (json != "") ? json : BaseClass.Convert.ConvDtToJSon(aData);
        return json;
    }

    /// <summary>
    /// Runs every check first and gathers all messages, so the user sees them together in one
    /// MsgBox. Data is written only when no message was raised.
    /// </summary>
    private string doInsert() {
        DBParams aParams;
        DB aDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.D1));
        string aSql;
        DataRow aRowData = GetDetailData();
        DataTable aGridData = doRecordSplitToDT(GetQueryString<string>("hidGridValue", ""));
        List<string> aMsg = new List<string>();
        aSql = @"
        select
        PATIENT_ID
        from Patient
        where HOSPITAL_ID+PATIENT_ID=?
        ";
        aParams = new DBParams();
        // The key is divHOSPITAL_ID+txtPATIENT_ID taken straight from the request. A true result
        // from Query is treated as an existing patient.
        aParams.Add(new DBParam("@KEY", aRowData["KEY"].ToString()));
        if (aDB.Query(aSql, aParams.ToArray())) {
            aMsg.Add("&lt;@l10n_Basic_mnt_04.PATIENT_ID@&gt; @l10n_Common.duplicate@");
        }
        // Each RowFilter replaces the one before it. Blank strings count as missing. A missing or
        // malformed admission date is already DBNull from doRecordSplitToDT, so it shows up under
        // "is null". Date_of_Discharge is not checked and may stay null.
        aGridData.DefaultView.RowFilter = "Trans_ID=''";
        if (aGridData.DefaultView.Count > 0) {
            aMsg.Add("&lt;@l10n_Basic_mnt_04.Trans_ID@&gt; @l10n_Common.required@");
        }
        aGridData.DefaultView.RowFilter = "Doctor_ID=''";
        if (aGridData.DefaultView.Count > 0) {
            aMsg.Add("&lt;@l10n_Basic_mnt_04.Doctor_ID@&gt; @l10n_Common.required@");
        }
        aGridData.DefaultView.RowFilter = "SM_SURGERYID=''";
        if (aGridData.DefaultView.Count > 0) {
            aMsg.Add("&lt;@l10n_Basic_mnt_04.SM_SURGERYID@&gt; @l10n_Common.required@");
        }
        aGridData.DefaultView.RowFilter = "Date_of_Admission is null";
        if (aGridData.DefaultView.Count > 0) {
            aMsg.Add("&lt;@l10n_Basic_mnt_04.Date_of_Admission@&gt; @l10n_Common.required@");
        }
        // Flags a clash with any record in the hospital that shares a bare Trans_ID or a
        // Trans_ID+number key. Values go in this order: the hospital, then every row's Trans_ID,
        // then every row's combined key, matching the two IN lists. With zero grid rows, SqlInList
        // yields '' and no values are added.
        aSql = @"
        select
        Trans_ID
        from Seek_Medical_Advice_Record
        where Hospital_ID=?
        and (Trans_ID in (" + SqlInList(aGridData.Rows.Count) + @") or concat(Trans_ID,SM_OPERATIVENO) in (" + SqlInList(aGridData.Rows.Count) + @"))";
        aParams = new DBParams();
        aParams.Add(new DBParam("@Hospital_ID", aRowData["divHOSPITAL_ID"]));
        foreach (DataRow dr in aGridData.Rows) {
            aParams.Add(new DBParam("@Trans_ID", dr["Trans_ID"].ToString()));
        }
        foreach (DataRow dr in aGridData.Rows) {
            aParams.Add(new DBParam("@RecordKey", dr["Trans_ID"].ToString() + dr["SM_OPERATIVENO"].ToString()));
        }
        if (aDB.Query(aSql, aParams.ToArray())) {
            aMsg.Add("&lt;@l10n_Basic_mnt_04.Trans_ID@&gt; @l10n_Common.duplicate@");
        }

        if (aMsg.Count > 0) {
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgBox, string.Join("<br/>", aMsg.ToArray()));
        } else {
            try {
                // One transaction covers the patient insert and all grid inserts, so any exception
                // thrown below rolls both back.
                aDB.BeginTrans();

                // RACE_ID receives the code only when a PR word with that code exists, and is null
                // otherwise. RACE_OTHER keeps the raw value. The trailing delete clears any visit
                // rows already stored under the new key before the grid rows are inserted. There
                // are seventeen markers, filled in the order of the values below.
                aSql = @"
                insert into Patient ( 
                HOSPITAL_ID, PATIENT_ID, PATIENT_NAME, Medical_Record_Number, TEL, 
                TEL1, TEL2, ADDR, GENDER, BIRTH_DATE, 
                RACE_ID, RACE_OTHER, ENTRY_ID, ENTRY_DATE, VERIFY_ID,
                VERIFY_DATE
                ) values (
                ? , ? , ? , ? , ? ,
                ? , ? , ? , ? , ? ,
                (select WD_CODE from BSC_WORD where WD_TYPE='PR' and WD_CODE=?) , ? , ? , ? , ? ,
                ?
                );
                delete from Seek_Medical_Advice_Record where Hospital_ID+Patient_ID=?;
                ";
                aParams = new DBParams();
                aParams.Add(new DBParam("@HOSPITAL_ID", aRowData["divHOSPITAL_ID"]));
                aParams.Add(new DBParam("@PATIENT_ID", aRowData["txtPATIENT_ID"]));
                aParams.Add(new DBParam("@PATIENT_NAME", aRowData["txtPATIENT_NAME"]));
                aParams.Add(new DBParam("@Medical_Record_Number", aRowData["txtMedical_Record_Number"]));
                aParams.Add(new DBParam("@TEL", aRowData["txtTEL"]));
                aParams.Add(new DBParam("@TEL1", aRowData["txtTEL1"]));
                aParams.Add(new DBParam("@TEL2", aRowData["txtTEL2"]));
                aParams.Add(new DBParam("@ADDR", aRowData["txtADDR"]));
                aParams.Add(new DBParam("@GENDER", aRowData["divGENDER"]));
                aParams.Add(new DBParam("@BIRTH_DATE", aRowData["txtBIRTH_DATE"]));
                aParams.Add(new DBParam("@RACE_ID", aRowData["divRACE_ID"]));
                aParams.Add(new DBParam("@RACE_OTHER", aRowData["divRACE_ID"]));
                aParams.Add(new DBParam("@ENTRY_ID", UserInfo.GetCurrent().login_UserId));
                aParams.Add(new DBParam("@ENTRY_DATE", GetSysDateTime()));
                aParams.Add(new DBParam("@VERIFY_ID", UserInfo.GetCurrent().login_UserId));
                aParams.Add(new DBParam("@VERIFY_DATE", GetSysDateTime()));
                aParams.Add(new DBParam("@KEY", aRowData["KEY"].ToString()));
                // A failed call throws only when the DB object carries an exception. That throw
                // sends control to the rollback in the catch.
                if (!aDB.ExecuteSQL(aSql, aParams.ToArray())) {
                    if (aDB.Exception != null) {
                        throw new Exception(aDB.Exception.Message);
                    }
                }

                StringBuilder aSendSql = new StringBuilder();
                aParams = new DBParams();
                // Adds one insert per grid row, and all of them run in one batch. SM_OPERATIVENO
                // is computed as the stored maximum for the same hospital, patient and Trans_ID,
                // plus one, starting at 1. Because the statements run in sequence, two rows with
                // the same Trans_ID get 1 and 2. Any number sent by the client is not used for
                // this insert.
                foreach (DataRow dr in aGridData.Rows) {
                aSendSql.Append(@"
                insert into Seek_Medical_Advice_Record (  
                Hospital_ID, Trans_ID, Patient_ID, Doctor_ID, Date_of_Admission,
                Date_of_Discharge, SM_OPERATIVENO, SM_SURGERYID, SM_UPDDATE, SM_UPDUSER 
                ) values ( 
                ? , ? , ? , ? , ? ,
                ? , isnull((select max(SM_OPERATIVENO) from Seek_Medical_Advice_Record where Hospital_ID=? and Patient_ID=? and Trans_ID=?), 0)+1 , ? , ? , ?  
                );
                ");
                    aParams.Add(new DBParam("@Hospital_ID", aRowData["divHOSPITAL_ID"]));
                    aParams.Add(new DBParam("@Trans_ID", dr["Trans_ID"]));
                    aParams.Add(new DBParam("@Patient_ID", aRowData["txtPATIENT_ID"]));
                    aParams.Add(new DBParam("@Doctor_ID", dr["Doctor_ID"]));
                    aParams.Add(new DBParam("@Date_of_Admission", dr["Date_of_Admission"]));
                    aParams.Add(new DBParam("@Date_of_Discharge", dr["Date_of_Discharge"]));
                    //給預設值，以利此欄項目insert
                    aParams.Add(new DBParam("@Hospital_ID", aRowData["divHOSPITAL_ID"]));
                    aParams.Add(new DBParam("@Patient_ID", aRowData["txtPATIENT_ID"]));
                    aParams.Add(new DBParam("@Trans_ID", dr["Trans_ID"]));
                    aParams.Add(new DBParam("@SM_SURGERYID", dr["SM_SURGERYID"]));
                    aParams.Add(new DBParam("@SM_UPDDATE", GetSysDateTime()));
                    aParams.Add(new DBParam("@SM_UPDUSER", UserInfo.GetCurrent().login_UserId));
                }
                if (!aDB.ExecuteSQL(aSendSql.ToString(), aParams.ToArray())) {
                    if (aDB.Exception != null) {
                        throw new Exception(aDB.Exception.Message);
                    }
                }

                aDB.CommitTrans();
                // The success message carries the new key so that the client can reload the
                // record.
                return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Succeed, aRowData["KEY"].ToString(), "@l10n_Common.insertSuccess@");
            } catch (Exception ex) {
                aDB.RollbackTrans();
                WriteErrorLog(ex);
                return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "@l10n_Common.insertFailed@<br/>" + ex.Message);
            }
        }
    }

    /// <summary>
    /// hidKEY is the key the record was loaded under. KEY is rebuilt from the posted form, so the
    /// two differ when the hospital or the patient ID was edited.
    /// </summary>
    private string doUpdate() {
        DBParams aParams;
        DB aDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.D1));
        string aSql;
        DataRow aRowData = GetDetailData();
        DataTable aGridData = doRecordSplitToDT(GetQueryString<string>("hidGridValue", ""));
        List<string> aMsg = new List<string>();
        // The keys are compared case-insensitively. If the key changed and the new key already
        // exists, the method returns at once, skipping the grid checks.
        if (aRowData["KEY"].ToString().ToLower() != GetQueryString<string>("hidKEY", "").ToLower()) {
            aSql = @"
            select
            PATIENT_ID
            from Patient
            where HOSPITAL_ID+PATIENT_ID=?
            ";
            aParams = new DBParams();
            aParams.Add(new DBParam("@KEY", aRowData["KEY"].ToString()));
            if (aDB.Query(aSql, aParams.ToArray())) {
                return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgBox, "&lt;@l10n_Basic_mnt_04.PATIENT_ID@&gt; @l10n_Basic_mnt_04.canNotModify@");
            }
        }
        aGridData.DefaultView.RowFilter = "Trans_ID=''";
        if (aGridData.DefaultView.Count > 0) {
            aMsg.Add("&lt;@l10n_Basic_mnt_04.Trans_ID@&gt; @l10n_Common.required@");
        }
        aGridData.DefaultView.RowFilter = "Doctor_ID=''";
        if (aGridData.DefaultView.Count > 0) {
            aMsg.Add("&lt;@l10n_Basic_mnt_04.Doctor_ID@&gt; @l10n_Common.required@");
        }
        aGridData.DefaultView.RowFilter = "SM_SURGERYID=''";
        if (aGridData.DefaultView.Count > 0) {
            aMsg.Add("&lt;@l10n_Basic_mnt_04.SM_SURGERYID@&gt; @l10n_Common.required@");
        }
        aGridData.DefaultView.RowFilter = "Date_of_Admission is null";
        if (aGridData.DefaultView.Count > 0) {
            aMsg.Add("&lt;@l10n_Basic_mnt_04.Date_of_Admission@&gt; @l10n_Common.required@");
        }
        // Looks for Trans_ID clashes with records of any other patient key, across all hospitals'
        // rows. Values go in this order: hidKEY, then the Trans_IDs, then the combined keys,
        // matching the markers.
        aSql = @"
        select
        Trans_ID
        from Seek_Medical_Advice_Record
        where Hospital_ID+Patient_ID!=?
        and (Trans_ID in (" + SqlInList(aGridData.Rows.Count) + @") or concat(Trans_ID,SM_OPERATIVENO) in (" + SqlInList(aGridData.Rows.Count) + @"))";
        aParams = new DBParams();
        aParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
        foreach (DataRow dr in aGridData.Rows) {
            aParams.Add(new DBParam("@Trans_ID", dr["Trans_ID"].ToString()));
        }
        foreach (DataRow dr in aGridData.Rows) {
            aParams.Add(new DBParam("@RecordKey", dr["Trans_ID"].ToString() + dr["SM_OPERATIVENO"].ToString()));
        }
        if (aDB.Query(aSql, aParams.ToArray())) {
            aMsg.Add("&lt;@l10n_Basic_mnt_04.Trans_ID@&gt; @l10n_Common.duplicate@");
        }
        // The next batch refers to its values by name (@KEY, @Hospital_ID, @Trans_ID0…), so it
        // runs on a connection built from the SqlClient settings. The ODBC connection is created
        // again before the transaction.
        aDB = DB.CreateDB(ProjSettings.GetSqlClientConnSettings(ProjSettings.DsnKinds.D1));
        // {0} limits a table to the hospital and to the Trans_IDs in @tempTable. {1} leaves out
        // the Trans_IDs still present in the grid, so @tempTable holds the Trans_IDs the update
        // would drop. Example: stored T1, T2 and T3 with grid T1 and T3 leaves T2. A hit in the
        // seven SGY tables for those IDs, or any hospital SGY Trans_ID with no Seek record,
        // refuses the update. With an empty grid, {1} is empty and all of the patient's Trans_IDs
        // are checked.
        aSql = string.Format(@"
        --查出將刪除的住院號
        declare @tempTable table(TRANS_ID varchar(max))
        insert into @tempTable select Trans_ID from Seek_Medical_Advice_Record where Hospital_ID+Patient_ID=@KEY {1}
        
        --查出術前資料已存在將刪除的住院號
        select TRANS_ID from SGY_Hospitalization {0}
        union select TRANS_ID from SGY_ICU_VISTS {0}
        union select TRANS_ID from SGY_Preoperative_Cardiac_Status {0}
        union select TRANS_ID from SGY_Preoperative_Examine {0}
        union select TRANS_ID from SGY_Preoperative_Medications {0}
        union select TRANS_ID from SGY_Previous_CV_Interventions {0}
        union select TRANS_ID from SGY_Risk_Factors {0}
        union
        --查出出入院資料與術前資料的差集(術前資料有，出入院資料沒有)
        (select TRANS_ID from SGY_Hospitalization where Hospital_ID=@Hospital_ID
        union select TRANS_ID from SGY_ICU_VISTS where Hospital_ID=@Hospital_ID
        union select TRANS_ID from SGY_Preoperative_Cardiac_Status where Hospital_ID=@Hospital_ID
        union select TRANS_ID from SGY_Preoperative_Examine where Hospital_ID=@Hospital_ID
        union select TRANS_ID from SGY_Preoperative_Medications where Hospital_ID=@Hospital_ID
        union select TRANS_ID from SGY_Previous_CV_Interventions where Hospital_ID=@Hospital_ID
        union select TRANS_ID from SGY_Risk_Factors where Hospital_ID=@Hospital_ID
        EXCEPT
        select Trans_ID from Seek_Medical_Advice_Record where Hospital_ID=@Hospital_ID)",
                            @" where Hospital_ID=@Hospital_ID and TRANS_ID in (select TRANS_ID from @tempTable)",
                            (aGridData.Rows.Count>0)?("and Trans_ID not in (" + string.Join(",", Enumerable.Range(0, aGridData.Rows.Count).Select(i => "@Trans_ID" + i).ToArray()) +")"):"");
        aParams = new DBParams();
        aParams.Add(new DBParam("@Hospital_ID", aRowData["divHOSPITAL_ID"]));
        aParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
        // Adds @Trans_ID0 … @Trans_IDn-1, the same names the Enumerable.Range list put into the
        // NOT IN clause.
        for (int i = 0; i < aGridData.Rows.Count; i++) {
            aParams.Add(new DBParam("@Trans_ID" + i, aGridData.Rows[i]["Trans_ID"].ToString()));
        }
        // This refusal returns before aMsg is checked, so validation messages gathered above are
        // not shown in this case.
        if (aDB.Query(aSql, aParams.ToArray())) {
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgBox, aRowData["KEY"].ToString(), "@l10n_Common.updateFailed@<br/>&lt;@l10n_Basic_mnt_04.Trans_ID@&gt; @l10n_Basic_mnt_04.hasPreoperativeData@");
        }
        aDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.D1));
        if (aMsg.Count > 0) {
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgBox, string.Join("<br/>", aMsg.ToArray()));
        } else {
            try {
                aDB.BeginTrans();

                // Updates the row found by hidKEY and the login hospital, so an edited PATIENT_ID
                // or hospital is written onto the existing row. It then deletes all visit rows
                // under the old key, and the loop below inserts the grid rows again under the
                // posted txtPATIENT_ID. Values follow in order: fourteen for set, two for the
                // update's where, two for the delete's where.
                aSql = @"
                update Patient set  
                Hospital_ID=? , PATIENT_ID=? , PATIENT_NAME=? , Medical_Record_Number=? , TEL=? ,
                TEL1=? , TEL2=? , ADDR=? , GENDER=? , BIRTH_DATE=? , 
                RACE_ID=(select WD_CODE from BSC_WORD where WD_TYPE='PR' and WD_CODE=?) , RACE_OTHER=? , VERIFY_ID=? , VERIFY_DATE=? 
                where  HOSPITAL_ID+PATIENT_ID=? and HOSPITAL_ID=?;
                delete from Seek_Medical_Advice_Record
                where Hospital_ID+Patient_ID=? and Hospital_ID=?";
                aParams = new DBParams();
                aParams.Add(new DBParam("@Hospital_ID", aRowData["divHOSPITAL_ID"]));
                aParams.Add(new DBParam("@PATIENT_ID", aRowData["txtPATIENT_ID"]));
                aParams.Add(new DBParam("@PATIENT_NAME", aRowData["txtPATIENT_NAME"]));
                aParams.Add(new DBParam("@Medical_Record_Number", aRowData["txtMedical_Record_Number"]));
                aParams.Add(new DBParam("@TEL", aRowData["txtTEL"]));
                aParams.Add(new DBParam("@TEL1", aRowData["txtTEL1"]));
                aParams.Add(new DBParam("@TEL2", aRowData["txtTEL2"]));
                aParams.Add(new DBParam("@ADDR", aRowData["txtADDR"]));
                aParams.Add(new DBParam("@GENDER", aRowData["divGENDER"]));
                aParams.Add(new DBParam("@BIRTH_DATE", aRowData["txtBIRTH_DATE"]));
                aParams.Add(new DBParam("@RACE_ID", aRowData["divRACE_ID"]));
                aParams.Add(new DBParam("@RACE_OTHER", aRowData["divRACE_ID"]));
                aParams.Add(new DBParam("@VERIFY_ID", UserInfo.GetCurrent().login_UserId));
                aParams.Add(new DBParam("@VERIFY_DATE", GetSysDateTime()));
                aParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
                aParams.Add(new DBParam("@HOSPITAL_ID", m_HOSPITAL_ID));
                aParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
                aParams.Add(new DBParam("@HOSPITAL_ID", m_HOSPITAL_ID));
                if (!aDB.ExecuteSQL(aSql, aParams.ToArray())) {
                    if (aDB.Exception != null) {
                        throw new Exception(aDB.Exception.Message);
                    }
                }
                
                StringBuilder aSendSql = new StringBuilder();
                aParams = new DBParams();
                // Each pass appends a fresh template, and Replace runs over the whole builder.
                // Earlier templates have already lost their marker, so only the new row's
                // %SM_OPERATIVENO% changes. A blank number becomes the max+1 subquery with three
                // values; a given number becomes one marker with one value. doRecordSplitToDT
                // leaves numbers blank when no grid row carried one, and those rows take the
                // subquery path.
                foreach (DataRow dr in aGridData.Rows) {
                    aSendSql.Append(@"
                insert into Seek_Medical_Advice_Record (  
                Hospital_ID, Trans_ID, Patient_ID, Doctor_ID, Date_of_Admission,
                Date_of_Discharge, SM_OPERATIVENO, SM_SURGERYID, SM_UPDDATE, SM_UPDUSER 
                ) values ( 
                ? , ? , ? , ? , ? ,
                ? , %SM_OPERATIVENO% , ? , ? , ?  
                );
                ");
                    //若insert用給預設值，update用給設定值
                    if (dr["SM_OPERATIVENO"].ToString() == "") {
                        aSendSql = aSendSql.Replace("%SM_OPERATIVENO%","isnull((select max(SM_OPERATIVENO) from Seek_Medical_Advice_Record where Hospital_ID=? and Patient_ID=? and Trans_ID=?), 0)+1");
                    } else {
                        aSendSql = aSendSql.Replace("%SM_OPERATIVENO%", "?");
                    }
                    aParams.Add(new DBParam("@Hospital_ID", aRowData["divHOSPITAL_ID"]));
                    aParams.Add(new DBParam("@Trans_ID", dr["Trans_ID"]));
                    aParams.Add(new DBParam("@Patient_ID", aRowData["txtPATIENT_ID"]));
                    aParams.Add(new DBParam("@Doctor_ID", dr["Doctor_ID"]));
                    aParams.Add(new DBParam("@Date_of_Admission", dr["Date_of_Admission"]));
                    aParams.Add(new DBParam("@Date_of_Discharge", dr["Date_of_Discharge"]));
                    if (dr["SM_OPERATIVENO"].ToString() == "") {
                        //給預設值，以利此欄項目insert
                        aParams.Add(new DBParam("@Hospital_ID", aRowData["divHOSPITAL_ID"]));
                        aParams.Add(new DBParam("@Patient_ID", aRowData["txtPATIENT_ID"]));
                        aParams.Add(new DBParam("@Trans_ID", dr["Trans_ID"]));
                    }else{
                        aParams.Add(new DBParam("@SM_OPERATIVENO", dr["SM_OPERATIVENO"]));
                    }                    
                    aParams.Add(new DBParam("@SM_SURGERYID", dr["SM_SURGERYID"]));
                    aParams.Add(new DBParam("@SM_UPDDATE", GetSysDateTime()));
                    aParams.Add(new DBParam("@SM_UPDUSER", UserInfo.GetCurrent().login_UserId));
                }
                if (!aDB.ExecuteSQL(aSendSql.ToString(), aParams.ToArray())) {
                    if (aDB.Exception != null) {
                        throw new Exception(aDB.Exception.Message);
                    }
                }

                aDB.CommitTrans();
                return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Succeed, aRowData["KEY"].ToString(), "@l10n_Common.updateSuccess@");
            } catch (Exception ex) {
                aDB.RollbackTrans();
                WriteErrorLog(ex);
                return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "@l10n_Common.updateFailed@<br/>" + ex.Message);
            }
        }
    }

    private string doDelete() {
        if (!UserInfo.InAuthorityGroup("admin") && !UserInfo.InAuthorityGroup("root")) {
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "@l10n_Common.deleteFailed@");
        }
        DBParams aParams;
        DB aDB = DB.CreateDB(ProjSettings.GetSqlClientConnSettings(ProjSettings.DsnKinds.D1));
        DataTable aGridData = doRecordSplitToDT(GetQueryString<string>("hidGridValue", ""));
        try {
            aDB.BeginTrans();

            //查出這張表有哪些表有此資料，以刪除之
            #region 刪除該表各資料表的資料
            string aSql;
            DataTable aData = new DataTable();
            // SYS_COMPARISON supplies table names, and grouping gives each name once. Each name
            // becomes a delete of that table's rows for the login hospital whose TRANS_ID is in
            // @tempTable, and the deletes are joined with ";".
            aSql = "select CP_TABLENAME from SYS_COMPARISON group by CP_TABLENAME";
            if (!aDB.Query(ref aData, aSql, null)) {
                if (aDB.Exception != null) {
                    throw new Exception(aDB.Exception.Message);
                }
            } else {
                aSql = string.Join(";", Array.ConvertAll(aData.Select(), dr => " delete from " + dr["CP_TABLENAME"].ToString() + " where HOSPITAL_ID=@HOSPITAL_ID and TRANS_ID in (select TRANS_ID from @tempTable)"));
            }
            #endregion
            // Order matters here. @tempTable captures the patient's Trans_IDs before the Seek rows
            // are deleted, so the dependent deletes can still find them. Then the Seek rows go,
            // then the Patient row. The whole batch runs in one call inside the transaction, keyed
            // by hidKEY and the login hospital.
            aSql = string.Format(@"
            declare @tempTable table(TRANS_ID varchar(max))
            insert into @tempTable select Trans_ID from Seek_Medical_Advice_Record where Hospital_ID+Patient_ID=@KEY and Hospital_ID=@HOSPITAL_ID
            {0}
            delete from Seek_Medical_Advice_Record
            where Hospital_ID+Patient_ID=@KEY and Hospital_ID=@HOSPITAL_ID;
            delete from Patient
            where HOSPITAL_ID+PATIENT_ID=@KEY and HOSPITAL_ID=@HOSPITAL_ID",aSql);
            aParams = new DBParams();
            aParams.Add(new DBParam("@HOSPITAL_ID", m_HOSPITAL_ID));
            aParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
            if (!aDB.ExecuteSQL(aSql, aParams.ToArray())) {
                if (aDB.Exception != null) {
                    throw new Exception(aDB.Exception.Message);
                }
            }
            
            aDB.CommitTrans();
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Succeed, "@l10n_Common.deleteSuccess@");
        } catch (Exception ex) {
            aDB.RollbackTrans();
            WriteErrorLog(ex);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "@l10n_Common.deleteFailed@<br/>" + ex.Message);
        }
    }

    /// <summary>
    /// Returns one detached DataRow holding KEY plus eleven form fields, all read as strings from
    /// the request, with empty strings for missing values. KEY joins the raw divHOSPITAL_ID and
    /// txtPATIENT_ID values, so "H1" and "P9" give "H1P9". It is set before the hospital
    /// adjustments below.
    /// </summary>
    private DataRow GetDetailData() {
        string[] sGetFields = new string[] { "divHOSPITAL_ID", "txtPATIENT_ID", "txtPATIENT_NAME", "txtMedical_Record_Number", "txtTEL", "txtTEL1", "txtTEL2", "txtADDR", "divGENDER", "txtBIRTH_DATE", "divRACE_ID" };
        DataTable dtData = new DataTable();
        dtData.Columns.Add("KEY");
        foreach (string sField in sGetFields) {
            dtData.Columns.Add(sField);
        }
        DataRow drData = dtData.NewRow();
        drData["KEY"] = GetQueryString<string>("divHOSPITAL_ID", "") + GetQueryString<string>("txtPATIENT_ID", "");
        foreach (string sField in sGetFields) {
            drData[sField] = GetQueryString<string>(sField, "");
        }
        // An empty hospital falls back to the login hospital. A user outside root who posts a
        // different hospital is moved back to their own.
        if (drData["divHOSPITAL_ID"].ToString() == "") {
            drData["divHOSPITAL_ID"] = UserInfo.GetCurrent().login_SysType;
        }
        if (!UserInfo.InAuthorityGroup("root") && drData["divHOSPITAL_ID"].ToString()!=UserInfo.GetCurrent().login_SysType) {
            drData["divHOSPITAL_ID"] = UserInfo.GetCurrent().login_SysType;
        }
        // The birth date is kept only in compact digit form ending in a four-digit year, a month
        // from 01 to 12 and a day from 01 to 31, such as yyyymmdd. Anything else, including an
        // empty value, becomes DBNull and is stored as null.
        if (drData["txtBIRTH_DATE"].ToString().Length <= 0 || !System.Text.RegularExpressions.Regex.IsMatch(drData["txtBIRTH_DATE"].ToString(), "(^0000|0001|9999|[0-9]{4})+(0[1-9]|1[0-2])+(0[1-9]|[12][0-9]|3[01])$")) {
            drData["txtBIRTH_DATE"] = DBNull.Value;
        }
        return drData;
    }

    /// <summary>
    /// Rows are separated by ';' and fields by '|', in this order: Trans_ID, number, Doctor_ID,
    /// SM_SURGERYID, admission date, discharge date. A row without exactly six fields is dropped
    /// without notice, which includes the empty piece after a trailing ';'. "|undefined|" is turned
    /// into an empty field first.
    /// </summary>
    private DataTable doRecordSplitToDT(string sList) {
        DataTable dtList = new DataTable();
        int aRowIndex = 0;
        dtList.Columns.Add("RowIndex");
        dtList.Columns.Add("Key");
        dtList.Columns.Add("Trans_ID");
        dtList.Columns.Add("SM_OPERATIVENO", typeof(int));
        dtList.Columns.Add("Doctor_ID");
        dtList.Columns.Add("SM_SURGERYID");
        dtList.Columns.Add("Date_of_Admission");
        dtList.Columns.Add("Date_of_Discharge");
        foreach (string sRow in sList.Split(';')) {
            string aListTemp = sRow.Replace("|undefined|", "||");
            if (aListTemp.Split('|').Length == 6) {
                DataRow drNew = dtList.NewRow();
                drNew["RowIndex"] = ++aRowIndex;
                drNew["Trans_ID"] = aListTemp.Split('|')[0].Trim();
                string aSM_OPERATIVENO = aListTemp.Split('|')[1].Trim();
                // The number is kept only when it is all digits, and is DBNull otherwise. A date
                // is kept only in the form of one to four digits, then - or /, then one or two
                // digits, the same separator again, then one or two digits. Any other date becomes
                // DBNull.
                drNew["SM_OPERATIVENO"] = (aSM_OPERATIVENO.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(aSM_OPERATIVENO, @"^[0-9]+$")) ? (object)aSM_OPERATIVENO : DBNull.Value;
                drNew["Doctor_ID"] = aListTemp.Split('|')[2].Trim();
                drNew["SM_SURGERYID"] = aListTemp.Split('|')[3].Trim();
                aSM_OPERATIVENO = aListTemp.Split('|')[4].Trim();
                drNew["Date_of_Admission"] = (aSM_OPERATIVENO.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(aSM_OPERATIVENO, @"^(\d{1,4})(-|\/)(\d{1,2})\2(\d{1,2})$")) ? (object)aSM_OPERATIVENO : DBNull.Value;
                aSM_OPERATIVENO = aListTemp.Split('|')[5].Trim();
                drNew["Date_of_Discharge"] = (aSM_OPERATIVENO.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(aSM_OPERATIVENO, @"^(\d{1,4})(-|\/)(\d{1,2})\2(\d{1,2})$")) ? (object)aSM_OPERATIVENO : DBNull.Value;
                // Key is Trans_ID followed by the number as text. DBNull gives "", so an
                // unnumbered row's key is just its Trans_ID.
                drNew["Key"] = drNew["Trans_ID"].ToString() + drNew["SM_OPERATIVENO"].ToString();
                dtList.Rows.Add(drNew);
            }
        }
        //排序
        dtList.DefaultView.Sort = "Trans_ID,Date_of_Admission";
        //前端沒填時，後端將住院號碼重複的資料分次數給予
        dtList.DefaultView.RowFilter = "SM_OPERATIVENO is null";
        // True only when at least one row has a number. Each blank row then gets its Trans_ID's
        // maximum plus one. When that Trans_ID has no numbered row, Compute returns DBNull, the
        // "as int?" cast gives null, and Convert.ToInt16 gives 0, so numbering starts at 1.
        // Example: T1 with 2, T1 blank and T2 blank give 3 and 1. The view's Sort decides the
        // order blank rows are numbered in, and its RowFilter stays set on the returned table.
        if (dtList.Rows.Count > dtList.DefaultView.Count) {
            foreach (DataRowView drv in dtList.DefaultView) {
                drv["SM_OPERATIVENO"] = System.Convert.ToInt16(dtList.Compute("max(SM_OPERATIVENO)", "Trans_ID='" + drv["Trans_ID"].ToString() + "'") as int?) + 1;
                drv["Key"] = drv["Trans_ID"].ToString() + drv["SM_OPERATIVENO"].ToString();
            }
        }
        return dtList;
    }

    /// <summary>
    /// Returns one "?" per value, joined by commas, so 3 gives "?,?,?". A count of zero gives "''",
    /// which keeps the IN list valid while adding no markers to fill.
    /// </summary>
    private string SqlInList(int aCount) {
        return aCount > 0 ? string.Join(",", Enumerable.Repeat("?", aCount).ToArray()) : "''";
    }
    #endregion
}
