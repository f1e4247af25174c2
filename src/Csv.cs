using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace DesignGrabberDocker
{
    // The roster file: delimited text whose first row names the columns.
    internal static class Csv
    {
        // Comma, semicolon or tab, whichever the header line holds most of; comma when it holds none.
        // Rows pasted from a spreadsheet are tab-separated.
        public static char DetectDelimiter(string text)
        {
            int end = text.IndexOfAny(new[] { '\r', '\n' });
            string header = end < 0 ? text : text.Substring(0, end);
            return new[] { ',', ';', '\t' }.OrderByDescending(d => header.Count(c => c == d)).First();
        }

        // Quoted fields may hold the delimiter, line breaks and doubled quotes. Lines end in CRLF
        // or LF; empty lines are no rows.
        public static List<List<string>> Parse(string text, char delimiter)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false, content = false;
            for (int i = 0; i <= text.Length; i++)
            {
                // The end of the text ends the last row, and a quote left open there.
                if (i == text.Length) quoted = false;
                char c = i < text.Length ? text[i] : '\n';
                if (quoted)
                {
                    if (c != '"') field.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else if (c == '"') quoted = content = true;
                else if (c == delimiter) { row.Add(field.ToString()); field.Clear(); content = true; }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    if (content) { row.Add(field.ToString()); rows.Add(row); }
                    row = new List<string>();
                    field.Clear();
                    content = false;
                }
                else { field.Append(c); content = true; }
            }
            return rows;
        }

        // A table named "csv" of string columns named by the first row; no rows give no columns.
        // Cells a short row lacks are empty, and cells past the last column are dropped.
        public static DataTable ToTable(List<List<string>> rows)
        {
            var t = new DataTable("csv");
            if (rows.Count == 0) return t;
            foreach (var name in rows[0]) t.Columns.Add(name.Trim(), typeof(string));
            foreach (var r in rows.Skip(1))
                t.Rows.Add(Enumerable.Range(0, t.Columns.Count).Select(i => i < r.Count ? r[i] : "").ToArray<object>());
            return t;
        }

        // A header line and a line per row of the table's view, CRLF after each; a field is quoted
        // only when it holds a comma, a quote or a line break.
        public static string Write(DataTable table)
        {
            var sb = new StringBuilder();
            sb.Append(Line(table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRowView r in table.DefaultView)
                sb.Append(Line(table.Columns.Cast<DataColumn>().Select(c => System.Convert.ToString(r[c.ColumnName]))));
            return sb.ToString();
        }

        static string Line(IEnumerable<string> fields)
        {
            return string.Join(",", fields.Select(f => f.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0
                ? f : "\"" + f.Replace("\"", "\"\"") + "\"")) + "\r\n";
        }
    }
}
