/*
 * Drives CorelHost against the in-memory Application, Document and Shape model from the CorelDraw
 * namespace, then checks the Csv reader and writer and the Settings store used by the Corel
 * Automation window. The constructor builds two pages with three text shapes and one rectangle.
 * xUnit makes a new instance for each test, so every test starts from that same document. The host
 * tests list text objects, write texts, export a page and hit the no-document error. The CSV tests
 * cover delimiter detection, quoting, row padding and a write-then-read round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CorelDraw;
using DesignGrabberDocker;
using Xunit;

namespace Addin.Tests
{
    // CorelHost on the CorelDRAW stand-in, and the roster CSV and settings that the Corel
    // Automation window rests on.
    public class AutomationTests
    {
        /// <summary>
        /// Each test gets its own application with an empty open document, so page and shape
        /// changes never carry over to another test.
        /// </summary>
        readonly Application app = new Application { ActiveDocument = new Document() };
        /// <summary>
        /// These are kept so tests can compare against their StaticID values and read back their
        /// text.
        /// </summary>
        readonly Shape name1, number1, name2;

        public AutomationTests()
        {
            // The first page is named and sized 2 by 3; ExportPage later turns that size into
            // pixels.
            var front = app.ActiveDocument.AddPage("Front", 2, 3);
            name1 = front.AddShape(6, "NAME", "{NAME}");
            front.AddShape(1, "NUMBER", null);    // a rectangle: no text object
            // This shape has an empty name, so its listed form shows an empty field between the
            // page index and the text.
            number1 = front.AddShape(6, "", "NUMBER");
            name2 = app.ActiveDocument.AddPage("", 2, 3).AddShape(6, "NAME", "Back name");
        }

        [Fact]
        public void ListTextObjects_lists_the_text_shapes_of_all_pages_or_the_active_one()
        {
            var all = CorelHost.ListTextObjects(app, true);
            // Only the three shapes added with type 6 are listed, in page order and then shape
            // order; the type 1 rectangle is skipped.
            Assert.Equal(new[] { name1.StaticID, number1.StaticID, name2.StaticID }, all.Select(o => o.Id));
            // PageIndex counts from 1, so the second, unnamed page shows as "|2|".
            Assert.Equal(new[] { "Front|1|NAME|{NAME}", "Front|1||NUMBER", "|2|NAME|Back name" },
                all.Select(o => o.PageName + "|" + o.PageIndex + "|" + o.Name + "|" + o.Text));

            // Pages is indexed from 0, so Pages[1] is the second page, the one holding name2.
            app.ActiveDocument.ActivePage = app.ActiveDocument.Pages[1];
            Assert.Equal(new[] { name2.StaticID }, CorelHost.ListTextObjects(app, false).Select(o => o.Id));
        }

        [Fact]
        public void SetTexts_writes_the_texts_and_hands_back_the_ids_that_are_gone()
        {
            // Removing number1 first means one of the two requested ids no longer exists when
            // SetTexts runs.
            app.ActiveDocument.Pages[0].Shapes.Remove(number1);
            List<int> gone;
            int n = CorelHost.SetTexts(app, new Dictionary<int, string> { { name1.StaticID, "SMITH" }, { number1.StaticID, "7" } }, true, out gone);
            // The return value counts texts actually written: 1 here, because only name1 is still
            // present.
            Assert.Equal(1, n);
            Assert.Equal("SMITH", name1.Text.Story.Text);
            Assert.Equal(new[] { number1.StaticID }, gone);

            // Only the active page is written when all pages are not asked for.
            CorelHost.SetTexts(app, new Dictionary<int, string> { { name2.StaticID, "JONES" } }, false, out gone);
            // name2 is on a page that is not active here, so it keeps its text and is reported in
            // gone like a removed shape.
            Assert.Equal("Back name", name2.Text.Story.Text);
            Assert.Equal(new[] { name2.StaticID }, gone);
        }

        [Fact]
        public void ExportPage_writes_the_active_page_as_a_png_at_the_resolution()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            CorelHost.ExportPage(app, file, 150);
            var png = File.ReadAllBytes(file);
            File.Delete(file);
            // The file must begin with the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            // IHDR: width then height, big-endian, from byte 16 on.
            Assert.Equal(300, (png[18] << 8) | png[19]);
            // At 150 the 2 by 3 page becomes 2 × 150 = 300 wide and 3 × 150 = 450 high; the test
            // reads only the low two bytes of each four-byte field.
            Assert.Equal(450, (png[22] << 8) | png[23]);
        }

        [Fact]
        public void No_open_document_is_a_host_error()
        {
            app.ActiveDocument = null;
            var e = Assert.Throws<HostError>(() => CorelHost.ListTextObjects(app, true));
            Assert.Contains("No document is open", e.Message);
        }

        /// <summary>
        /// Detects the delimiter, parses the rows with it and builds a DataTable, the same path a
        /// pasted or loaded roster takes.
        /// </summary>
        static System.Data.DataTable Read(string text)
        {
            return Csv.ToTable(Csv.Parse(text, Csv.DetectDelimiter(text)));
        }

        [Fact]
        public void Csv_detects_a_tab_separated_paste_and_a_semicolon_file()
        {
            // Over both lines tabs and semicolons tie at three, while the header alone has two
            // tabs, one comma and no semicolon; tab is expected either way.
            Assert.Equal('\t', Csv.DetectDelimiter("NAME\tNUMBER\tSIZE, FIT\r\nA;B;C;D\t1\r\n"));
            var t = Read("NAME;NUMBER\nSMITH;7\n\nJONES\n");
            Assert.Equal("csv", t.TableName);
            Assert.Equal(new[] { "NAME", "NUMBER" }, t.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            // The blank line yields no row, and the short JONES row is padded with an empty string
            // for the missing NUMBER column.
            Assert.Equal(new object[] { "SMITH", "7", "JONES", "" }, t.Rows.Cast<System.Data.DataRow>().SelectMany(r => r.ItemArray));
            Assert.Empty(Read("").Columns);
        }

        [Fact]
        public void Csv_reads_quoted_fields_with_quotes_delimiters_and_line_breaks()
        {
            // The second record's quoted NOTE field holds a CRLF, so the parser must not end the
            // row there; doubled quotes become one quote.
            var rows = Csv.Parse("NAME,NOTE\r\n\"Smith, J\",\"said \"\"hi\"\"\r\nthen left\"\r\n", ',');
            Assert.Equal(2, rows.Count);
            Assert.Equal(new[] { "Smith, J", "said \"hi\"\r\nthen left" }, rows[1]);
        }

        [Fact]
        public void Csv_written_then_read_gives_the_same_table()
        {
            var t = Read("NAME,NOTE,SIZE\nplain,\"a, b\",\"5\"\"\"\n\"two\nlines\",,L\n");
            // DataRow.Delete only marks the row as deleted, so Write has to skip rows in that
            // state; the read-back table holds only the second row.
            t.Rows[0].Delete();    // as the grid deletes a row
            var back = Read(Csv.Write(t));
            Assert.Equal(new[] { "NAME", "NOTE", "SIZE" }, back.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "two\nlines", "", "L" }, back.Rows.Cast<System.Data.DataRow>().SelectMany(r => r.ItemArray));
            // Fields with a delimiter or a quote are quoted and their quotes doubled, while
            // "plain" stays bare; every record ends in CRLF even without a final newline in the
            // input, and splitting at the first CRLF drops the header.
            Assert.Equal("plain,\"a, b\",\"5\"\"\"\r\n", Csv.Write(Read("X,Y,Z\nplain,\"a, b\",\"5\"\"\"")).Split(new[] { "\r\n" }, 2, StringSplitOptions.None)[1]);
        }

        [Fact]
        public void Settings_keeps_a_value_for_the_next_read()
        {
            // A fresh random value ensures a value stored by an earlier run can't satisfy the
            // check.
            string value = Guid.NewGuid().ToString("N");
            Settings.Set("tests.roundTrip", value);
            Assert.Equal(value, Settings.Get("tests.roundTrip", ""));
            // A key that was never set returns the given fallback.
            Assert.Equal("fallback", Settings.Get("tests.absent", "fallback"));
        }
    }
}
