/*
 * Tests DBExport's DataTable-to-text output: a delimited file export with an optional text
 * qualifier, fixed-width and delimited string exports, and exports limited to chosen columns. Each
 * check builds a fresh two-row table from Table() and compares the exact text, including the CRLF
 * after the last row.
 */
using System;
using System.Data;
using System.IO;
using Valrovio.Framework.Database;
using Xunit;

namespace Valrovio.Framework.Tests
{
    public class DBExportTests
    {
        /// <summary>
        /// Note's caption "Remark" differs from its name, so the expected headers show the caption
        /// is printed. The second row's Note is DBNull.
        /// </summary>
        static DataTable Table()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Note", typeof(string)).Caption = "Remark";
            table.Rows.Add(1, "Ann", "say \"hi\"");
            table.Rows.Add(2, "Bob", DBNull.Value);
            return table;
        }

        [Fact]
        public void ExportToFile_QualifiedAndSelectedColumns()
        {
            string path = Path.GetTempFileName();
            DBExport.ExportDataTableToFile(Table(), path, ",", "\"");
            // With a qualifier, the header stays bare, each value is wrapped, and inner quotes are
            // doubled, so say "hi" becomes "say ""hi""". DBNull becomes an empty qualified pair.
            Assert.Equal("Id,Name,Remark\r\n\"1\",\"Ann\",\"say \"\"hi\"\"\"\r\n\"2\",\"Bob\",\"\"\r\n", File.ReadAllText(path));

            DBExport.ExportDataTableToFile(Table(), path, ";", "");
            Assert.Equal("Id;Name;Remark\r\n1;Ann;say \"hi\"\r\n2;Bob;\r\n", File.ReadAllText(path));

            DBExport.ExportDataTableToFile(Table(), path, "|", new[] { "Name", "Id" });
            Assert.Equal("Name|Id\r\nAnn|1\r\nBob|2\r\n", File.ReadAllText(path));
            File.Delete(path);
        }

        [Fact]
        public void ExportToString_FixedWidthDelimitedAndSelectedColumns()
        {
            // Each cell is padded to 6 characters: "Id" gets four spaces and "Remark" gets none.
            // The null Note becomes six spaces, and "say "hi"" (8 characters) is not cut.
            Assert.Equal("Id    Name  Remark\r\n1     Ann   say \"hi\"\r\n2     Bob         \r\n", DBExport.ExportDataTableToString(Table(), 6));
            Assert.Equal("Id\tName\tRemark\r\n1\tAnn\tsay \"hi\"\r\n2\tBob\t\r\n", DBExport.ExportDataTableToString(Table(), "\t"));
            // The output follows the order of the array, and selecting "Note" prints its caption
            // "Remark".
            Assert.Equal("Remark,Id\r\nsay \"hi\",1\r\n,2\r\n", DBExport.ExportDataTableToString(Table(), ",", new[] { "Note", "Id" }));
            // Asking for a column name the table lacks makes the call throw
            // NullReferenceException.
            Assert.Throws<NullReferenceException>(() => DBExport.ExportDataTableToString(Table(), ",", new[] { "Nope" }));
        }
    }
}
