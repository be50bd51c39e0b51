/*
 * Gathers static helpers for SQL Server access, DataSet serialization and string escaping. Each
 * query method opens a new SqlConnection for the call, takes its connection string from the
 * application configuration ("lists" is the default entry), and returns a DataSet, DataTable or
 * scalar. Results can then be written as attribute-style XML, JSON or an HTML table. The XML path
 * goes from DataSet to tables to rows, and Dataset2Json joins the table fragments built by
 * DataTable2Json. Other helpers escape text for scripts, XML and SQL literals, encode and decode
 * XML entities, strip diacritics, hash with MD5 and record exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Configuration;
using System.Security.Cryptography;

namespace ZalvoVel
{
    public static class StatUtil
    {
        /// <summary>
        /// Collapses double spaces, trims and lowercases the text, then turns each character
        /// outside the regex class into a space and collapses and trims again, so "Hello,  World!"
        /// becomes "hello world".
        /// </summary>
        public static string SafeString(string s)
        {
            string res = s.Replace("  ", " ");
            res = res.Trim().ToLower();
            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex("[^a-zA_Z0-9'\"]");
            res = rgx.Replace(res, " ");
            res = res.Replace("  ", " ").Trim();
            return res;
        }

        /// <summary>
        /// Doubles every single quote and changes nothing else, so it's becomes it''s for use
        /// inside a quoted SQL literal.
        /// </summary>
        public static string SafeDBString(string s)
        {
            string res = s.Replace("'", "''");
            return res;
        }

        internal static string SafeScriptString(string s)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash put in front of
            // a quote is not doubled again: a'b becomes a\'b.
            return s.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Generates DataSet that contains the exceptions data   
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static DataSet ErrorDataset(Exception ex)
        {
            DataSet ds = new DataSet();
            DataTable dt = new DataTable("errors");
            dt.Columns.Add("error");
            dt.Columns.Add("Call Stack");

            // Adds one row for the outer exception and then one per InnerException, outermost
            // first, so a chain of three exceptions gives three rows.
            dt.Rows.Add(new object[] { ex.Message, ex.StackTrace });
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                dt.Rows.Add(new object[] { ex.Message, ex.StackTrace });
            }
            ds.Tables.Add(dt);
            return ds;
        }
        /// <summary>
        /// Converts string to english, capitalizing and spliting underscores.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string PascalStringToEnglish(string s)
        {
            // Split pascal and remove underscore
            string sWork = "";
            // Traced with "ProdUnit_Name": the loop builds "Prod Unit  Name", the " Prod " removal
            // leaves "Unit  Name", and the final replace gives "Unit Name".
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0)
                {
                    // A character that equals its own upper-case form starts a new word. Digits
                    // and the underscore count too, so "Item2" becomes "Item 2".
                    if (s[i].ToString() == s[i].ToString().ToUpper())
                    {
                        sWork += " ";
                    }
                }
                if (s[i] != '_') sWork += s[i];
            }

            // Hardcoded fixes
            sWork = (" " + sWork).Replace(" Prod ", " ").Trim();

            // return it
            return sWork.Replace("  ", " ");
        }

        /// <summary>
        /// The connection is opened here and closed when the using block ends, which is after the
        /// overload below has filled the DataSet through it.
        /// </summary>
        public static System.Data.DataSet ExecuteDataset(string sqlStatement)
        {
            using (SqlConnection SqlConnection1 = new SqlConnection(ConfigurationManager.ConnectionStrings["lists"].ConnectionString))
            {
                SqlConnection1.Open();
                using (SqlCommand myCommand = new SqlCommand())
                {
                    myCommand.Connection = SqlConnection1;
                    myCommand.CommandType = System.Data.CommandType.Text;
                    myCommand.CommandText = sqlStatement;
                    return ExecuteDataset(myCommand);
                }
            }
        }
        /// <summary>
        /// The adapter uses the command's own connection. When that connection is closed, Fill
        /// opens it and closes it again.
        /// </summary>
        public static DataSet ExecuteDataset(SqlCommand cmd)
        {
            DataSet ds = new DataSet();
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(ds);
            return ds;
        }

        /// <summary>
        /// Parameters are added only when arrParam is not null. The result is the first column of
        /// the first row, or null when the query returns no rows.
        /// </summary>
        public static object ExecuteScalar(
            string connString,
            string sqlStatement,
            params SqlParameter[] arrParam)
        {
            object res = null;
            using (SqlConnection SqlConnection1 = new SqlConnection(connString))
            {
                SqlConnection1.Open();
                using (SqlCommand myCommand = new SqlCommand())
                {
                    myCommand.Connection = SqlConnection1;
                    myCommand.CommandType = System.Data.CommandType.Text;
                    myCommand.CommandText = sqlStatement;
                    if (arrParam != null)
                        foreach (SqlParameter p in arrParam) myCommand.Parameters.Add(p);
                    res = myCommand.ExecuteScalar();
                }
            }
            return res;
        }

        public static string DatasetToSimpleXmlString(DataSet ds)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            DatasetToSimpleXmlString(ds, ref sb);
            return sb.ToString();

        }

        /// <summary>
        /// A DataSet named "data" with a table "user" becomes &lt;data&gt;&lt;users&gt;&lt;user
        /// .../&gt;&lt;/users&gt;&lt;/data&gt;.
        /// </summary>
        public static void DatasetToSimpleXmlString(DataSet ds, ref System.Text.StringBuilder sb)
        {
            // Spaces in the name become underscores. All other characters are written as they are.
            string datasetName = SafeForXmlElementName(ds.DataSetName);
            sb.Append("<" + datasetName + ">");
            foreach (DataTable dt in ds.Tables)
            {
                DataTableToSimpleXmlString(dt, ref sb);
            }
            sb.Append("</" + datasetName + ">");
        }

        public static void DataTableToSimpleXmlString(DataTable tbl, ref System.Text.StringBuilder sb)
        {
            // The wrapper element is the table name plus "s", so the rows of table "order item" go
            // inside <order_items>, and each row is written as <order_item .../>.
            string dtTableName = SafeForXmlElementName(tbl.TableName) + "s";
            sb.Append("<" + dtTableName + ">");
            foreach (DataRow dr in tbl.Rows)
            {
                DataRowToSimpleXmlString(dr, ref sb);
            }
            sb.Append("</" + dtTableName + ">");
        }

        private static void DataRowToSimpleXmlString(DataRow row, ref System.Text.StringBuilder sb)
        {
            DataTable tbl = row.Table;
            string rowTableName = SafeForXmlElementName(tbl.TableName);
            sb.Append("<" + rowTableName);
            foreach (DataColumn col in tbl.Columns)
            {
                // Each column becomes one attribute, escaped with SecurityElement.Escape. DBNull
                // values are written as empty strings.
                sb.Append(" " + SafeForXmlElementName(col.ColumnName) + "=\"" + SafeForXmlAtributeValue(row[col].ToString()) + "\"");
            }
            sb.Append("/>");
        }

        /// <summary>
        /// Returns only a "name":[...] member, not a whole object, so callers must wrap it in
        /// braces as Dataset2Json does. Every value is written as a JSON string, and a table with
        /// no rows gives "name":[].
        /// </summary>
        public static string DataTable2Json(DataTable dt)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("\"");
            sb.Append(dt.TableName.ToString());
            sb.Append("\":[");


            for (int i = 0; i < dt.Rows.Count; i++)
            {
                sb.Append("{");
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    sb.Append("\"");
                    sb.Append(dt.Columns[j].ColumnName);
                    sb.Append("\":\"");
                    // Values get backslash, double-quote, line break and tab escaping. Only the
                    // XMLDefinition column of the "ownerdata" table also turns single quotes into
                    // "&quot;".
                    string value = dt.Rows[i][j].ToString().Replace("\\", "\\\\").Replace("\"", @"\""").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
                    if (dt.TableName == "ownerdata" && dt.Columns[j].ColumnName == "XMLDefinition")
                        value = value.Replace("'", "&quot;");
                    sb.Append(value);

                    sb.Append("\"");
                    if (j < dt.Columns.Count - 1)
                    {
                        sb.Append(",");
                    }
                }
                sb.Append("}");
                if (i < dt.Rows.Count - 1)
                {
                    sb.Append(",");
                }
            }

            sb.Append("]");
            return sb.ToString();
        }

        public static string DataTable2htmlTable(DataTable dt)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<table style='width:100%;'>");
            sb.Append("<tr>");
            for (int j = 0; j < dt.Columns.Count; j++)
            {
                sb.Append("<th>");
                sb.Append(dt.Columns[j].ColumnName);
                sb.Append("</th>");
            }
            sb.Append("</tr>");

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Row 0 gets class even and row 1 gets odd, alternating from there, so the first
                // data row is always even.
                string cssClass = (i % 2 == 0) ? "even" : "odd";
                sb.Append("<tr class='" + cssClass + "'>");
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    sb.Append("<td>");
                    // Cell text is HTML-encoded; column names are written as they are.
                    sb.Append(System.Net.WebUtility.HtmlEncode(dt.Rows[i][j].ToString()));
                    sb.Append("</td>");
                }
                sb.Append("</tr>");
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Tables a and b give {"a":[...],"b":[...]}, and a DataSet with no tables gives {}.
        /// </summary>
        public static string Dataset2Json(DataSet ds)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            int i = 0;
            foreach (DataTable dt in ds.Tables)
            {
                // The comma goes before every table except the first, so the output has no
                // trailing comma.
                if (i++ > 0) sb.Append(",");
                sb.Append(DataTable2Json(dt));
            }
            sb.Append("}");
            return sb.ToString();

        }

        public static string RemoveDiacritics(String stIn)
        {
            // FormD splits an accented letter into its base letter and combining marks. The loop
            // then drops the marks, so "é" becomes "e" and "ñ" becomes "n", and FormC recomposes
            // whatever remains.
            String stFormD = stIn.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();

            for (int ich = 0; ich < stFormD.Length; ich++)
            {
                if (stFormD[ich] == 65533)
                {
                    sb.Append('e');
                }
                else
                {
                    System.Globalization.UnicodeCategory uc = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(stFormD[ich]);
                    if (uc != System.Globalization.UnicodeCategory.NonSpacingMark)
                    {
                        sb.Append(stFormD[ich]);
                    }
                }
            }

            return (sb.ToString().Normalize(NormalizationForm.FormC));
        }

        public static string SafeForOneLineScriptString(string s)
        {
            return SafeForOneLineScript(s);
        }

        public static string SafeForOneLineScript(string s)
        {
            // Backslashes are escaped first so that the backslashes added below for line breaks
            // and quotes are not doubled. A line feed becomes the two characters \n.
            string res = s.Replace("\\", "\\\\").Replace("\r", "\\r");
            res = res.Replace("\n", "\\n");
            res = res.Replace("\"", "\\\"");
            res = res.Replace("'", "\\'");
            return res;
        }

        public static string SafeForXmlValue(string s)
        {
            string res = System.Security.SecurityElement.Escape(s);
            return res;
        }


        /// <summary>
        /// Script escaping runs first, then XML escaping, so "it's" becomes it\'s and then
        /// it\&amp;apos;s.
        /// </summary>
        public static string SafeForXmlValueAndOneLineScript(string s)
        {
            string res = StatUtil.SafeForXmlValue(StatUtil.SafeForOneLineScriptString(s));
            return res;
        }

        private static string SafeForXmlAtributeValue(string s)
        {
            return SafeForXmlValue(s);
        }

        private static string SafeForXmlElementName(string s)
        {
            // Only spaces are changed. Other characters that XML names do not allow pass through
            // as they are.
            return s.Replace(" ", "_");
        }

        /// <summary>
        /// Writes the message and stack trace as an Information entry under the source "Application
        /// Error". Any failure while writing is caught and ignored, so this method does not throw.
        /// </summary>
        public static void HandleException(Exception ex)
        {
            try
            {
                System.Diagnostics.EventLog.WriteEntry("Application Error", ex.Message + "\r\n" + ex.StackTrace,
                    System.Diagnostics.EventLogEntryType.Information);
            }
            catch (Exception)
            {
                //Error on event log record. Do nothing...  

            }
        }

        private static string ExceptionDescription(Exception ex)
        {
            string exDesc = ex.Message + " - ";
            exDesc += ex.StackTrace + "  \r\n\r\n";
            // Recursion appends each inner exception after "--> inner exception: ", so a chain of
            // any depth ends up in one string.
            if (ex.InnerException != null) exDesc += "--> inner exception: " + ExceptionDescription(ex.InnerException);
            return exDesc;
        }


        /// <summary>
        /// Runs the query against the default "lists" connection string.
        /// </summary>
        public static DataTable ExecuteDataTable(string sqlStatement, params SqlParameter[] arrParam)
        {
            return ExecuteDataTableAtDB("lists", sqlStatement, arrParam);
        }
        public static DataTable ExecuteDataTableAtDB(string db, string sqlStatement, params SqlParameter[] arrParam)
        {
            string connstr = "";
            // For a name with no configured entry, every "lists" in the default connection string
            // is replaced by that name. With db "archive", a catalog of lists becomes archive.
            if (ConfigurationManager.ConnectionStrings[db] != null)
                connstr = ConfigurationManager.ConnectionStrings[db].ConnectionString;
            else
                connstr = ConfigurationManager.ConnectionStrings["lists"].ConnectionString.Replace("lists", db); //else use the defaults and just change the db name
            DataTable dt = new DataTable();
            using (SqlConnection SqlConnection1 = new SqlConnection(connstr))
            {
                SqlConnection1.Open();
                using (SqlCommand myCommand = new SqlCommand())
                {
                    myCommand.Connection = SqlConnection1;
                    myCommand.CommandType = System.Data.CommandType.Text;
                    myCommand.CommandText = sqlStatement;
                    if (arrParam != null)
                        foreach (SqlParameter p in arrParam) myCommand.Parameters.Add(p);
                    using (SqlDataAdapter da = new SqlDataAdapter(myCommand))
                    {
                        da.Fill(dt);
                    }
                }
            }
            return dt;

        }
        /// <summary>
        /// The caller's command is pointed at a new connection and then disposed by the using
        /// block, so it cannot be reused after this call. Its text, type and parameters stay as the
        /// caller set them.
        /// </summary>
        public static DataTable ExecuteDataTableAtDB(string db, SqlCommand cmd)
        {
            string connstr = "";
            if (ConfigurationManager.ConnectionStrings[db] != null)
                connstr = ConfigurationManager.ConnectionStrings[db].ConnectionString;
            else
                connstr = ConfigurationManager.ConnectionStrings["lists"].ConnectionString.Replace("lists", db); //else use the defaults and just change the db name
            DataTable dt = new DataTable();
            using (SqlConnection SqlConnection1 = new SqlConnection(connstr))
            {
                SqlConnection1.Open();
                cmd.Connection = SqlConnection1;
                using (SqlCommand myCommand = cmd)
                {
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }
                }
            }
            return dt;

        }

        public static string XmlProperyDecode(string s)
        {
            string res = s;

            // Each pass shortens one level of nesting. For example, "&amp;amp;amp;" becomes
            // "&amp;amp;", then "&amp;", which the next line turns into "&".
            while (res.Contains("amp;amp;"))
            {
                // there is an error coded XML that needs multiple fixes.
                res = res.Replace("amp;amp;", "amp;");
            }

            // "&amp;" is decoded before the other entities, so "&amp;lt;" ends up as "<" rather
            // than "&lt;". Decoding is therefore not the exact reverse of XmlProperyEncode.
            res = res.Replace("&amp;", "&");
            res = res.Replace("&quot;", "\"");
            res = res.Replace("&gt;", ">");
            res = res.Replace("&lt;", "<");
            res = res.Replace("&#39;", "'");
            res = res.Replace("&#92;", "\\");

            return res;
        }

        public static string XmlProperyEncode(string s)
        {
            // Ampersands are escaped first, so the & in the entities added below is not escaped a
            // second time.
            string res = s.Replace("&", "&amp;");
            // A double ampersand becomes "&&amp;amp;" after the first replace, and this turns it
            // into "&amp;amp;".
            res = res.Replace("&&amp;", "&amp;");
            res = res.Replace("\"", "&quot;");
            res = res.Replace(">", "&gt;");
            res = res.Replace("<", "&lt;");
            res = res.Replace("'", "&#39;");
            res = res.Replace("\\", "&#92;");
            return res;
        }

        /// <summary>
        /// Returns "" when the query yields no row or a NULL value, because Convert.ToString maps
        /// both null and DBNull to an empty string.
        /// </summary>
        public static string ExecuteScalar(string sqlStatement)
        {
            using (SqlConnection SqlConnection1 = new SqlConnection(ConfigurationManager.ConnectionStrings["lists"].ConnectionString))
            {
                SqlConnection1.Open();
                using (SqlCommand myCommand = new SqlCommand())
                {
                    myCommand.Connection = SqlConnection1;
                    myCommand.CommandType = System.Data.CommandType.Text;
                    myCommand.CommandText = sqlStatement;
                    object res = myCommand.ExecuteScalar();
                    return Convert.ToString(res);
                }
            }

        }
        public static string ExecuteLog(string sqlStatement, string ConnectionStringName)
        {
            // The name "none" skips the database entirely and returns "".
            if (ConnectionStringName == "none") return "";
            using (SqlConnection SqlConnection1 = new SqlConnection(
              ConfigurationManager.ConnectionStrings[ConnectionStringName].ConnectionString))
            {
                SqlConnection1.Open();
                using (SqlCommand myCommand = new SqlCommand())
                {
                    myCommand.Connection = SqlConnection1;
                    myCommand.CommandType = System.Data.CommandType.Text;
                    myCommand.CommandText = sqlStatement;
                    object res = myCommand.ExecuteScalar();
                    return Convert.ToString(res);
                }
            }

        }
        /// <summary>
        /// Gets a md5 hash for the input string
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string getMd5Hash(string input)
        {
            // Create a new instance of the MD5 object.
            MD5 md5Hasher = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hasher.ComputeHash(Encoding.Default.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // The format "x2" writes each of the 16 hash bytes as two lowercase hex digits,
                // giving a 32-character string.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        /// <summary>
        /// Builds one table named "Result" with columns name and value, holding a single row with
        /// OK in both.
        /// </summary>
        public static DataSet OKDataset()
        {
            DataSet ds = new DataSet();
            DataTable dt = new DataTable();
            dt.Columns.Add("name");
            dt.Columns.Add("value");
            dt.TableName = "Result";

            dt.Rows.Add(new object[] { "OK", "OK" });

            ds.Tables.Add(dt);
            return ds;

        }

        /// <summary>
        /// Copies the XML character by character. After the output ends with find=", each &lt; and
        /// &amp; is escaped as an entity, and this goes on until the output ends with replace=", so
        /// only the text between those two markers is changed.
        /// </summary>
        public static string SafeXMLFindAttributes(string xml)
        {
            // Rules in .Net frameword treat <rulePack and other invalid xml with a exception. This function removes these entries and shows the rest of the code.
            string res = "";
            bool bInside = false;
            foreach (char c in xml)
            {
                if (bInside)
                {
                    // The flag is cleared before the current character is handled, so the first
                    // character after replace=" still goes through the escaping branch.
                    if (res.EndsWith(" replace=\"")) bInside = false;
                    if (c == '<')
                        res += "&lt;"; //special caracter
                    else
                        if (c == '&')
                        res += "&amp;"; //special caracter
                    else
                        res += c;
                }
                else
                {
                    res += c;
                }
                // The check runs after the character is appended, so escaping starts with the
                // character that follows the opening quote.
                if (res.EndsWith("find=\"")) bInside = true;
            }
            // The final replace maps "&&amp;" to "&amp" without a trailing semicolon, so an input
            // ampersand right before an escaped one loses the semicolon.
            return res.Replace("&&amp;","&amp");
        }
    }
}
