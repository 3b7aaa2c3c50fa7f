/*
 * Spreadsheet description taken from a shared review: a workbook file name and named sheets of
 * rows of cells. GenerateExcel turns each sheet into a worksheet, in list order.
 */
using System.Collections.Generic;

namespace midafen.LocalWebServer
{
    public class ExcelModel
    {
        public string filename { get; set; }
        public List<ExcelSheetModel> sheets { get; set; }
    }

    public class ExcelSheetModel
    {
        public string sheetname { get; set; }
        public List<ExcelSheetRowModel> rows { get; set; }       
    }

    public class ExcelSheetRowModel
    {
        public List<ExcelSheetColModel> cols { get; set; }
    }

    public class ExcelSheetColModel
    {
        public string value { get; set; }
        /// <summary>
        /// Used as the cell's font color when it is not null or empty.
        /// </summary>
        public string color { get; set; }
        public string type { get; set; }
    }
}
