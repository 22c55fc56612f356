/*
 * Loads a workbook's data model through Factory.CreateInstance, Initialize and GetModel. It checks
 * table lookup by name and by ID, column data types and precision, the single Sales-to-Regions
 * relationship, and measure lookup. A second fact expects Initialize to throw on a workbook that
 * has only an added worksheet.
 */
using System;
using System.Linq;
using RalbeNoCommon;
using RalbeNoCommon.Model;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace RalbeNo.Tests
{
    /// <summary>The workbook's model through Factory and aw4pInternal.</summary>
    public class ModelTests
    {
        [Fact]
        public void GetModelReadsTablesColumnsRelationshipsAndMeasures()
        {
            Excel.Workbook wb = Session.SampleWithRegions();

            // Initialize must run on the workbook before GetModel is called.
            IAnalysisServices srv = Factory.CreateInstance();
            srv.Initialize(wb);
            Model model = srv.GetModel();

            Table sales = model.GetTableByName("Sales");
            // Lookups by name and by ID return the same Table instance, and the ID is not the
            // table name.
            Assert.Same(sales, model.GetTableByID(sales.ID));
            Assert.NotEqual("Sales", sales.ID);
            // The two measures are listed among the Sales columns, after the four data columns.
            Assert.Equal(new[] { "Region", "Product", "Amount", "Weight", "Sum of Amount", "Sum of Weight" }, sales.Columns.Select(x => x.Name));
            Column region = sales.GetColumnByName("Region"), amount = sales.GetColumnByName("Amount"), weight = sales.GetColumnByName("Weight");
            Assert.Equal(Tuple.Create(ColumnDataType.TEXT, ColumnType.DEFAULT), Tuple.Create(region.DataType, region.ColumnType));
            Assert.Equal(Tuple.Create(ColumnDataType.INTEGER, 0), Tuple.Create(amount.DataType, amount.Precision));
            Assert.Equal(Tuple.Create(ColumnDataType.DOUBLE, 3), Tuple.Create(weight.DataType, weight.Precision));
            Assert.Equal("'Sales'[Amount]", amount.FullName);

            // The relationship is held only on its From side: Sales has exactly one and Regions
            // has none.
            Relationships rel = sales.Relations.Single();
            Assert.Same(region, rel.From);
            Assert.Same(model.GetTableByName("Regions").GetColumnByName("Region"), rel.To);
            Assert.Equal(Tuple.Create(Multiplicity.Many, Multiplicity.One), Tuple.Create(rel.FromMultiplicity, rel.ToMultiplicity));
            Assert.Empty(model.GetTableByName("Regions").Relations);

            Column measure = model.GetMeasureByName("Sum of Amount");
            Assert.Equal(ColumnType.MEASURE, measure.ColumnType);
            Assert.True(measure.IsPowerPivotMeasure());
            Assert.Equal(" SUM('Sales'[Amount])", new Measure(measure.FullName, measure.Expression).FormulaText);
            // The same measure object is also one of the model's Commands.
            Assert.Contains(measure, model.Commands);
        }

        [Fact]
        public void InitializeThrowsWithoutAModel()
        {
            // A fresh workbook with one added worksheet and no model tables.
            Excel.Workbook wb = new Excel.Workbook(new Excel.Application(), Session.NewName());
            wb.Worksheets.Add();
            Assert.ThrowsAny<Exception>(() => Factory.CreateInstance().Initialize(wb));
        }
    }
}
