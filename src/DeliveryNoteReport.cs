/*
 * Turns the loaded data set into a one-sheet .xls delivery note. GetDeliveryNoteReport reads the
 * five key values from the parameter dictionary and uses FindRow to pick the customer, shipment
 * and colour rows for the header. It then writes one sheet row per WBBST row and saves the
 * workbook. dsSource must be set before the call and must hold a WBBST table, while the VKPOS,
 * VVTLIEF and COLOR tables may be absent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace WPFExcelReport
{
    /// <summary>
    /// Writes the delivery note of one order, shipment and colour from the data set that
    /// DeliveryNoteData.BuildDeliveryNoteData loads.
    /// </summary>
    public class DeliveryNoteReport
    {
        public DataSet dsSource;

        private Dictionary<string, object> dicParamater;

        public DeliveryNoteReport(Dictionary<string, object> dicParamater)
        {
            this.dicParamater = dicParamater;
        }

        /// <summary>
        /// "EXCEL" saves the note as an .xls workbook in the current directory, named by the
        /// delivery note number and the colour, and returns its path.
        /// </summary>
        public string GetDeliveryNoteReport(string type)
        {
            // Any type other than "EXCEL" returns null without building or writing anything.
            if (type != "EXCEL")
            {
                return null;
            }

            // The dictionary must hold WBBALIEFSCH, WBBTAX, WBBAUFKRS, WBBAUFLFD and WBBAUFPOS; a
            // missing key throws KeyNotFoundException.
            string WBBALIEFSCH = dicParamater["WBBALIEFSCH"].ToString();
            string WBBTAX = dicParamater["WBBTAX"].ToString();
            DataRow dwVKPOS = FindRow("VKPOS", null, null);
            DataRow dwVVTLIEF = FindRow("VVTLIEF", "VVTLIEFSCH", WBBALIEFSCH);
            DataRow dwCOLOR = FindRow("COLOR", "COLOR", WBBTAX);

            IWorkbook workbook = new HSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("送货单");
            sheet.CreateRow(0).CreateCell(0).SetCellValue("送货单");
            // These rows go to sheet rows 1 to 5, under the title in row 0. A missing lookup row
            // leaves the value empty, except the colour, which falls back to the WBBTAX code. The
            // order number joins three keys, so "26", "000101" and "001" give "26000101001".
            string[,] header =
            {
                { "客户", dwVKPOS == null ? "" : dwVKPOS["KDKUNDNA"].ToString() },
                { "任务书编号", dicParamater["WBBAUFKRS"].ToString() + dicParamater["WBBAUFLFD"] + dicParamater["WBBAUFPOS"] },
                { "送货单号", WBBALIEFSCH },
                { "发货日期", dwVVTLIEF == null ? "" : dwVVTLIEF["VVVERSDAT"].ToString() },
                { "颜色", dwCOLOR == null ? WBBTAX : dwCOLOR["DES"].ToString() },
            };
            for (int i = 0; i < header.GetLength(0); i++)
            {
                IRow row = sheet.CreateRow(i + 1);
                row.CreateCell(0).SetCellValue(header[i, 0]);
                row.CreateCell(1).SetCellValue(header[i, 1]);
            }

            string[] columns = { "PIECENO", "ARTICLE", "LOT", "WIDTH", "ACTYAND", "ACTWEI", "QUALITY" };
            string[] labels = { "匹号", "品名", "缸号", "门幅", "码数", "公斤", "等级" };
            // Five header rows plus 2 put the labels on row 7 and leave row 6 blank; the
            // pre-increment below starts the pieces at row 8.
            int rowIndex = header.GetLength(0) + 2;
            IRow labelRow = sheet.CreateRow(rowIndex);
            for (int i = 0; i < labels.Length; i++)
            {
                labelRow.CreateCell(i).SetCellValue(labels[i]);
            }

            foreach (DataRow dr in dsSource.Tables["WBBST"].Rows)
            {
                IRow row = sheet.CreateRow(++rowIndex);
                for (int i = 0; i < columns.Length; i++)
                {
                    object value = dr[columns[i]];
                    // Strings and DBNull become trimmed text, with DBNull giving an empty string;
                    // any other value is written as a number and must convert to double.
                    if (value is string || value == DBNull.Value)
                    {
                        row.CreateCell(i).SetCellValue(value.ToString().Trim());
                    }
                    else
                    {
                        row.CreateCell(i).SetCellValue(Convert.ToDouble(value));
                    }
                }
            }

            // For example, L26001 and A01 give L26001_A01.xls; FileMode.Create overwrites an
            // existing file of that name.
            string path = Path.Combine(Directory.GetCurrentDirectory(), WBBALIEFSCH.Trim() + "_" + WBBTAX.Trim() + ".xls");
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(file);
            }
            return path;
        }

        /// <summary>The first row of the table whose column holds the value; any row when no column is named.</summary>
        private DataRow FindRow(string tableName, string column, string value)
        {
            if (!dsSource.Tables.Contains(tableName))
            {
                return null;
            }
            foreach (DataRow dr in dsSource.Tables[tableName].Rows)
            {
                // Both sides are trimmed before comparing, so padded database values still match;
                // a DBNull cell compares as an empty string.
                if (column == null || dr[column].ToString().Trim() == value.Trim())
                {
                    return dr;
                }
            }
            return null;
        }
    }
}
