// The example's workbook, built in the Excel stand-in: a Data sheet with the Sales table in the model,
// the measures Sum of Amount and Sum of Weight, and a Pivot sheet with an OLAP pivot of Sum of Amount by
// Region and Product.
using RalbeNoCommon.Model;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExampleHost
{
    public static class SampleWorkbook
    {
        public static readonly object[,] Sales =
        {
            { "Region", "Product", "Amount", "Weight" },
            { "North", "Apples", 100.0, 1.0 },
            { "North", "Pears", 200.0, 3.0 },
            { "South", "Apples", 150.0, 2.5 },
            { "South", "Pears", 50.0, 1.5 },
        };

        public static Excel.Workbook Create(Excel.Application app, string fullName)
        {
            Excel.Workbook wb = new Excel.Workbook(app, fullName);
            AddTable(wb, "Data", "Sales", Sales);
            AddMeasure(wb, "Sales", "Sum of Amount", "SUM('Sales'[Amount])");
            AddMeasure(wb, "Sales", "Sum of Weight", "SUM('Sales'[Weight])");

            Excel.Worksheet pivot = wb.Worksheets.Add();
            pivot.Name = "Pivot";
            new Excel.PivotTable(pivot.Range["A3"], new[] { "[Measures].[Sum of Amount]" }, "[Sales].[Region]", "[Sales].[Product]");
            return wb;
        }

        /// <summary>A sheet with a table of the rows (headers first), added to the model.</summary>
        public static void AddTable(Excel.Workbook wb, string sheetName, string table, object[,] rows)
        {
            Excel.Worksheet sheet = wb.Worksheets.Add();
            sheet.Name = sheetName;
            Excel.Range range = sheet.Range[$"A1:{(char)('A' + rows.GetLength(1) - 1)}{rows.GetLength(0)}"];
            range.Value2 = rows;
            sheet.ListObjects.AddEx(Excel.XlListObjectSourceType.xlSrcRange, range, XlListObjectHasHeaders: Excel.XlYesNoGuess.xlYes).Name = table;
            wb.Connections.Add2(table, "", "WORKSHEET;" + wb.FullName, wb.Name + "!" + table, Excel.XlCmdType.xlCmdExcel, true, false);
        }

        public static void AddMeasure(Excel.Workbook wb, string table, string name, string formula)
        {
            wb.Model.AddMeasure(table, name, Measure.GetPowerPivotExpression($"'{table}'[{name}]", formula));
        }
    }
}
