// Stand-in for the Google Sheets API v4 client package (Google.Apis.Sheets.v4), which no registry
// here serves, and for the sheet service behind it. It holds only the members that the program calls
// and does their work on local files: the spreadsheet with id X is the folder X under the working
// directory, and its sheet S is the file X/S.csv, one line a row, cells separated by commas.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Apis.Services;
using Google.Apis.Sheets.v4.Data;

namespace Google.Apis.Sheets.v4.Data
{
    public class ValueRange
    {
        public IList<IList<Object>> Values { get; set; }
    }
}

namespace Google.Apis.Sheets.v4
{
    public class SheetsService
    {
        public static class Scope
        {
            public const String Spreadsheets = "https://www.googleapis.com/auth/spreadsheets";
        }

        // The credentials are taken and never used: no request leaves this machine.
        public SheetsService(BaseClientService.Initializer initializer)
        {
        }

        public SpreadsheetsResource Spreadsheets { get; } = new SpreadsheetsResource();
    }

    public class SpreadsheetsResource
    {
        public ValuesResource Values { get; } = new ValuesResource();

        public class ValuesResource
        {
            public GetRequest Get(String spreadsheetId, String range)
            {
                return new GetRequest { range = new SheetRange(spreadsheetId, range) };
            }

            public UpdateRequest Update(ValueRange body, String spreadsheetId, String range)
            {
                return new UpdateRequest { body = body, range = new SheetRange(spreadsheetId, range) };
            }

            public AppendRequest Append(ValueRange body, String spreadsheetId, String range)
            {
                return new AppendRequest { body = body, range = new SheetRange(spreadsheetId, range) };
            }

            public class GetRequest
            {
                internal SheetRange range;

                // The cells of the range row by row, up to its last row that holds a value and
                // without trailing empty cells; Values is null when the range holds nothing.
                public ValueRange Execute()
                {
                    List<List<String>> rows = range.Read();
                    int last = range.LastFilled(rows);
                    var result = new ValueRange();
                    if (last >= range.FirstRow)
                    {
                        result.Values = Enumerable.Range(range.FirstRow, last - range.FirstRow + 1)
                            .Select(row => (IList<Object>)range.Cells(rows, row).Reverse().SkipWhile(String.IsNullOrEmpty).Reverse().ToList<Object>()).ToList();
                    }
                    return result;
                }
            }

            public abstract class WriteRequest
            {
                public enum ValueInputOptionEnum
                {
                    USERENTERED
                }

                public ValueInputOptionEnum? ValueInputOption { get; set; }

                internal ValueRange body;
                internal SheetRange range;

                // The row that the body's first row is written into.
                private protected abstract int Top(List<List<String>> rows);

                public ValueRange Execute()
                {
                    List<List<String>> rows = range.Read();
                    int top = Top(rows);
                    for (int i = 0; i < body.Values.Count; i++)
                    {
                        while (rows.Count <= top + i)
                        {
                            rows.Add(new List<String>());
                        }
                        List<String> row = rows[top + i];
                        IList<Object> values = body.Values[i];
                        while (row.Count < range.FirstCol + values.Count)
                        {
                            row.Add("");
                        }
                        for (int j = 0; j < values.Count; j++)
                        {
                            // Entered as if typed: surrounding white space is dropped.
                            String text = Convert.ToString(values[j]);
                            row[range.FirstCol + j] = ValueInputOption == ValueInputOptionEnum.USERENTERED ? text.Trim() : text;
                        }
                    }
                    range.Save(rows);
                    return body;
                }
            }

            public class UpdateRequest : WriteRequest
            {
                private protected override int Top(List<List<String>> rows)
                {
                    return range.FirstRow;
                }
            }

            public class AppendRequest : WriteRequest
            {
                private protected override int Top(List<List<String>> rows)
                {
                    return range.LastFilled(rows) + 1;
                }
            }
        }
    }

    // A range in A1 notation, such as Scores!A2:A21, Scores!A5:C5 or Scores!A:Z, on its sheet file.
    // Rows and columns are counted from 0 here.
    internal class SheetRange
    {
        private readonly String file;

        internal readonly int FirstRow, LastRow, FirstCol, LastCol;

        internal SheetRange(String spreadsheetId, String range)
        {
            String[] parts = range.Split('!');
            file = Path.Combine(Directory.GetCurrentDirectory(), spreadsheetId, parts[0] + ".csv");
            String[] cells = parts[1].Split(':');
            (FirstCol, FirstRow) = ParseCell(cells[0], 0);
            (LastCol, LastRow) = ParseCell(cells[cells.Length - 1], int.MaxValue);
        }

        // A cell such as C5 or a bare column such as Z, whose row is then noRow.
        private static (int, int) ParseCell(String cell, int noRow)
        {
            String letters = new String(cell.TakeWhile(Char.IsLetter).ToArray());
            String digits = cell.Substring(letters.Length);
            int col = letters.ToUpperInvariant().Aggregate(0, (sum, letter) => sum * 26 + letter - 'A' + 1) - 1;
            return (col, digits.Length == 0 ? noRow : int.Parse(digits) - 1);
        }

        // A missing file reads as an empty sheet.
        internal List<List<String>> Read()
        {
            if (!File.Exists(file))
            {
                return new List<List<String>>();
            }
            return File.ReadAllLines(file).Select(line => line.Split(',').ToList()).ToList();
        }

        internal void Save(List<List<String>> rows)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, rows.Select(row => String.Join(",", row)));
        }

        // The range's cells of one row, an empty cell as an empty string.
        internal IEnumerable<String> Cells(List<List<String>> rows, int row)
        {
            return Enumerable.Range(FirstCol, LastCol - FirstCol + 1)
                .Select(col => row < rows.Count && col < rows[row].Count ? rows[row][col] : "");
        }

        // The last row of the range that holds a value, or the row above the range when none does.
        internal int LastFilled(List<List<String>> rows)
        {
            int last = Math.Min(LastRow, rows.Count - 1);
            while (last >= FirstRow && Cells(rows, last).All(String.IsNullOrEmpty))
            {
                last--;
            }
            return last;
        }
    }
}
