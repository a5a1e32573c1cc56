using System;
using System.Text;
using System.Data;
using System.IO;

namespace Valrovio.Framework.Database
{
    /// <summary>
    /// Static helpers that write a DataTable as delimited or fixed-width text, either to a file or
    /// to a string. Each line ends with CRLF.
    /// </summary>
    public class DBExport
    {

        #region Export to file with qualified delimeter

        /// <summary>
        /// Exports a datatable to a file
        /// </summary>
        /// <param name="DataTable">DataTable to export</param>
        /// <param name="FilePath">Path to output filename</param>
        /// <param name="DelimeterCharacter">Character or combination of characters to use to seperate fields</param>
        /// <param name="QualifierCharacter">Character or combination of characters to use to surround fields</param>
        public static void ExportDataTableToFile(DataTable DataTable, string FilePath, string DelimeterCharacter, string QualifierCharacter)
        {
            // CreateText overwrites any existing file and writes UTF-8.
            StreamWriter StreamWriter = File.CreateText(FilePath);
            foreach (DataColumn TargetColumn in DataTable.Columns)
            {
                // The header uses Caption, not ColumnName. Captions default to the column name
                // unless one was set.
                StreamWriter.Write(TargetColumn.Caption);
                if (DataTable.Columns.IndexOf(TargetColumn) < DataTable.Columns.Count - 1)
                {
                    StreamWriter.Write(DelimeterCharacter);
                }
            }
            StreamWriter.Write("\r\n");

            foreach (DataRow targetRow in DataTable.Rows)
            {
                foreach (DataColumn TargetColumn in targetRow.Table.Columns)
                {
                    // With no qualifier, values are written raw, so a value that contains the
                    // delimiter or a line break cannot be told apart when the file is read back.
                    if (String.IsNullOrEmpty(QualifierCharacter))
                    {
                        StreamWriter.Write(targetRow[TargetColumn].ToString());
                    }
                    else
                    {
                        StreamWriter.Write(QualifierCharacter);
                        // A qualifier inside a value is doubled. For example, with a qualifier of
                        // " the value a"b is written as "a""b".
                        StreamWriter.Write(targetRow[TargetColumn].ToString().Replace(QualifierCharacter, QualifierCharacter + QualifierCharacter));
                        StreamWriter.Write(QualifierCharacter);
                    }

                    // The delimiter goes only between fields, not after the last one.
                    if (DataTable.Columns.IndexOf(TargetColumn) < DataTable.Columns.Count - 1)
                    {
                        StreamWriter.Write(DelimeterCharacter);
                    }
                }
                StreamWriter.Write("\r\n");
            }
            StreamWriter.Close();
        }




        /// <summary>
        /// Export a datatable to a filepath with select columns in the target datatable
        /// </summary>
        /// <param name="DataTable">DataTable to export</param>
        /// <param name="FilePath">Path to output filename</param>
        /// <param name="DelimeterCharacter">Character or combination of characters to use to seperate fields</param>
        /// <param name="Columns">Target columns to export</param>
        public static void ExportDataTableToFile(DataTable DataTable, string FilePath, string DelimeterCharacter, string[] Columns)
        {
            int k;
            // Only the named columns are exported, in the order given. An unknown name throws
            // because Columns[name] returns null.
            StreamWriter sw = File.CreateText(FilePath);
            try
            {
                k = 0;
                foreach (string ColumnName in Columns)
                {
                    sw.Write(DataTable.Columns[ColumnName].Caption);
                    // Here the delimiter goes only between fields. With 3 columns, k takes the values
                    // 0 and 1 before a delimiter is written, and no delimiter follows k = 2.
                    if (k < Columns.Length - 1)
                    {
                        sw.Write(DelimeterCharacter);
                    }
                    k += 1;
                }
                sw.Write("\r\n");

                foreach (DataRow dr in DataTable.Rows)
                {
                    k = 0;
                    foreach (string ColumnName in Columns)
                    {
                        // Values are written with no qualifier, and DBNull is written as an empty
                        // string.
                        sw.Write(dr[ColumnName]);
                        if (k < Columns.Length - 1)
                        {
                            sw.Write(DelimeterCharacter);
                        }

                        k += 1;
                    }
                    sw.Write("\r\n");
                }
            }
            finally
            {
                sw.Close();
            }
        }

        #endregion



        #region Export to string with qualified delimeter


        /// <summary>
        /// Exports a datatable to a string with a fixed width for each column
        /// </summary>
        /// <param name="DataTable">DataTable to export</param>
        /// <param name="FixedColumnWidthCharacters">Width of the output columns</param>
        public static string ExportDataTableToString(DataTable DataTable, int FixedColumnWidthCharacters)
        {
            // The initial capacity of 1024 is only a starting size. The builder grows as needed.
            StringBuilder sb = new StringBuilder(1024);
            foreach (DataColumn targetColumn in DataTable.Columns)
            {
                // PadRight never truncates, so a value longer than the width pushes every later
                // column to the right. For example, a 12-character value in width 10 shifts the
                // rest of the row by 2.
                sb.Append(targetColumn.Caption.PadRight(FixedColumnWidthCharacters, ' '));
            }
            sb.Append("\r\n");

            foreach (DataRow targetRow in DataTable.Rows)
            {
                foreach (DataColumn targetColumn in targetRow.Table.Columns)
                {
                    // Each value is padded to the same fixed width as the headers, so columns stay
                    // aligned only while every value fits.
                    sb.Append(targetRow[targetColumn].ToString().PadRight(FixedColumnWidthCharacters, ' '));
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }



        /// <summary>
        /// Exports a datatable to a string with a delimited string of committed characters for each table
        /// </summary>
        /// <param name="DataTable">DataTable to export</param>
        /// <param name="DelimeterCharacter">Character or combination of characters to use to seperate fields</param>
        public static string ExportDataTableToString(DataTable DataTable, string DelimeterCharacter)
        {
            StringBuilder sb = new StringBuilder(1024);
            foreach (DataColumn targetColumn in DataTable.Columns)
            {
                sb.Append(targetColumn.Caption);
                if (DataTable.Columns.IndexOf(targetColumn) < DataTable.Columns.Count - 1)
                {
                    sb.Append(DelimeterCharacter);
                }
            }
            sb.Append("\r\n");


            foreach (DataRow targetRow in DataTable.Rows)
            {
                foreach (DataColumn targetColumn in targetRow.Table.Columns)
                {
                    sb.Append(targetRow[targetColumn]);
                    // As in the file export, no delimiter follows the last field.
                    if (DataTable.Columns.IndexOf(targetColumn) < DataTable.Columns.Count - 1)
                    {
                        sb.Append(DelimeterCharacter);
                    }
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }





        /// <summary>
        /// Exports a datatable to a string with a delimited string of committed characters for each table with
        /// select columns in the target datatable.
        /// </summary>
        /// <param name="DataTable">DataTable to export</param>
        /// <param name="DelimeterCharacter">Character or combination of characters to use to seperate fields</param>
        /// <param name="Columns">Target column names to export</param>
        public static string ExportDataTableToString(DataTable DataTable, string DelimeterCharacter, string[] Columns)
        {
            int k;
            StringBuilder sb = new StringBuilder(1024);
            k = 0;
            foreach (string ColumnName in Columns)
            {
                // An unknown column name throws a NullReferenceException here, before any row is
                // written.
                sb.Append(DataTable.Columns[ColumnName].Caption);
                if (k < Columns.Length - 1)
                {
                        sb.Append(DelimeterCharacter);
                }
                k += 1;
            }
            sb.Append("\r\n");

            foreach (DataRow dr in DataTable.Rows)
            {
                k = 0;
                foreach (string ColumnName in Columns)
                {
                    // Values are appended without a qualifier, so a delimiter inside a value
                    // splits the field.
                    sb.Append(dr[ColumnName]);
                    if (k < Columns.Length - 1)
                    {
                        sb.Append(DelimeterCharacter);
                    }
                    k += 1;
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }
        
        #endregion
    }
}
