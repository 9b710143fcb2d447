// Stand-in for the maker's Futil library (not published): Excel import and export through NPOI.
using System;
using System.Data;
using System.Globalization;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace Futil
{
    /// <summary>One Excel file: .xlsx is written as XSSF, anything else as HSSF (.xls).</summary>
    public class ExcelHelper : IDisposable
    {
        private readonly string fileName;
        private IWorkbook workbook;

        public ExcelHelper(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// The named (or first) sheet as a table of strings; with isFirstRowColumn the first row gives the
        /// column names. Date cells come as "yyyy-MM-dd HH:mm:ss"; blank rows are skipped.
        /// </summary>
        public DataTable ExcelToDataTable(string sheetName, bool isFirstRowColumn)
        {
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                workbook = WorkbookFactory.Create(fs);
            }
            ISheet sheet = (string.IsNullOrEmpty(sheetName) ? null : workbook.GetSheet(sheetName)) ?? workbook.GetSheetAt(0);
            var dt = new DataTable();
            IRow first = sheet.GetRow(sheet.FirstRowNum);
            if (first == null) return dt;
            int cellCount = first.LastCellNum;
            for (int i = 0; i < cellCount; i++)
            {
                string name = isFirstRowColumn ? CellText(first.GetCell(i)).Trim() : "";
                if (name == "" || dt.Columns.Contains(name)) name = "Column" + (i + 1);
                dt.Columns.Add(name, typeof(string));
            }
            int start = isFirstRowColumn ? sheet.FirstRowNum + 1 : sheet.FirstRowNum;
            for (int r = start; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                if (row == null) continue;
                DataRow dr = dt.NewRow();
                bool blank = true;
                for (int i = 0; i < cellCount; i++)
                {
                    string text = CellText(row.GetCell(i));
                    dr[i] = text;
                    if (text.Trim() != "") blank = false;
                }
                if (!blank) dt.Rows.Add(dr);
            }
            return dt;
        }

        /// <summary>Writes the table (with a header row of column names when isColumnWritten); the data-row count, or -1 on error.</summary>
        public int DataTableToExcel(DataTable data, string sheetName, bool isColumnWritten)
        {
            return DataTableToExcel(data, sheetName, null, isColumnWritten);
        }

        /// <summary>
        /// Writes the table under a two-row header given as "a#b#top sub1,sub2": '#' separates groups, a group
        /// without a space spans both rows, "top sub1,sub2" puts top over the merged sub-columns. The data-row
        /// count, or -1 on error.
        /// </summary>
        public int DataTableToExcel(DataTable data, string sheetName, string headerSpec, bool isColumnWritten)
        {
            try
            {
                workbook = fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
                ISheet sheet = workbook.CreateSheet(string.IsNullOrEmpty(sheetName) ? "Sheet1" : sheetName);
                ICellStyle headStyle = workbook.CreateCellStyle();
                headStyle.Alignment = HorizontalAlignment.Center;
                headStyle.VerticalAlignment = VerticalAlignment.Center;
                ICellStyle dateStyle = workbook.CreateCellStyle();
                dateStyle.DataFormat = workbook.CreateDataFormat().GetFormat("yyyy-mm-dd hh:mm:ss");

                int r = 0;
                if (!string.IsNullOrEmpty(headerSpec))
                {
                    WriteGroupedHeader(sheet, headerSpec, headStyle);
                    r = 2;
                }
                if (isColumnWritten)
                {
                    IRow head = sheet.CreateRow(r++);
                    for (int i = 0; i < data.Columns.Count; i++)
                    {
                        head.CreateCell(i).SetCellValue(data.Columns[i].ColumnName);
                    }
                }
                foreach (DataRow dr in data.Rows)
                {
                    IRow row = sheet.CreateRow(r++);
                    for (int i = 0; i < data.Columns.Count; i++)
                    {
                        SetCell(row.CreateCell(i), dr[i], dateStyle);
                    }
                }
                for (int i = 0; i < data.Columns.Count; i++)
                {
                    sheet.SetColumnWidth(i, 20 * 256);
                }
                using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    workbook.Write(fs);
                }
                return data.Rows.Count;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public void Dispose()
        {
            if (workbook != null) workbook.Close();
            workbook = null;
        }

        private static void WriteGroupedHeader(ISheet sheet, string spec, ICellStyle style)
        {
            IRow top = sheet.CreateRow(0), sub = sheet.CreateRow(1);
            int col = 0;
            foreach (string group in spec.Split('#'))
            {
                int space = group.IndexOf(' ');
                if (space < 0)
                {
                    HeaderCell(top, col, group, style);
                    HeaderCell(sub, col, "", style);
                    sheet.AddMergedRegion(new CellRangeAddress(0, 1, col, col));
                    col++;
                    continue;
                }
                string[] names = group.Substring(space + 1).Split(',');
                HeaderCell(top, col, group.Substring(0, space), style);
                for (int i = 0; i < names.Length; i++)
                {
                    if (i > 0) HeaderCell(top, col + i, "", style);
                    HeaderCell(sub, col + i, names[i], style);
                }
                if (names.Length > 1) sheet.AddMergedRegion(new CellRangeAddress(0, 0, col, col + names.Length - 1));
                col += names.Length;
            }
        }

        private static void HeaderCell(IRow row, int col, string text, ICellStyle style)
        {
            ICell cell = row.CreateCell(col);
            cell.SetCellValue(text);
            cell.CellStyle = style;
        }

        private static void SetCell(ICell cell, object v, ICellStyle dateStyle)
        {
            if (v == null || v == DBNull.Value) return;
            if (v is DateTime)
            {
                cell.SetCellValue((DateTime)v);
                cell.CellStyle = dateStyle;
            }
            else if (v is int || v is long || v is short || v is byte || v is uint || v is ulong || v is ushort || v is sbyte
                || v is decimal || v is double || v is float)
            {
                cell.SetCellValue(Convert.ToDouble(v));
            }
            else if (v is bool)
            {
                cell.SetCellValue((bool)v);
            }
            else
            {
                cell.SetCellValue(v.ToString());
            }
        }

        private static string CellText(ICell cell)
        {
            if (cell == null) return "";
            CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            switch (type)
            {
                case CellType.Numeric:
                    if (DateUtil.IsCellDateFormatted(cell))
                    {
                        return Convert.ToDateTime(cell.DateCellValue).ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    return cell.NumericCellValue.ToString(CultureInfo.InvariantCulture);
                case CellType.String:
                    return cell.StringCellValue ?? "";
                case CellType.Boolean:
                    return cell.BooleanCellValue ? "TRUE" : "FALSE";
                default:
                    return "";
            }
        }
    }
}
