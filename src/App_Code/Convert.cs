using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Script.Serialization;

namespace BaseClass
{
    public static class Convert
    {
        /// <summary>
        /// A JSON array, one object per row keyed by column name; string values HTML-encoded for the grid
        /// </summary>
        public static string ConvDtToJSon(DataTable dt)
        {
            return ConvDtToJSon(dt, true);
        }

        /// <summary>
        /// A JSON array, one object per row keyed by column name; a null or empty table gives []
        /// </summary>
        public static string ConvDtToJSon(DataTable dt, bool htmlEncode)
        {
            var rows = new List<Dictionary<string, object>>();
            if (dt != null)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    var row = new Dictionary<string, object>();
                    foreach (DataColumn dc in dt.Columns)
                    {
                        var value = dr[dc] == DBNull.Value ? null : dr[dc];
                        row[dc.ColumnName] = htmlEncode && value is string ? HttpUtility.HtmlEncode((string)value) : value;
                    }
                    rows.Add(row);
                }
            }
            return new JavaScriptSerializer().Serialize(rows);
        }
    }
}
