/*
 * Drives the add-in through Session and checks how it follows the workbook's life. A newly opened
 * workbook gets a master whose id is written into the first sheet's custom properties. The
 * ribbon's Settings control is enabled only with an active workbook, and Writeback stays disabled
 * until the workbook is prepared. The settings pane and its model session are hidden on
 * deactivation and removed on close. A workbook built without a data model makes the Measures
 * button report that PowerPivot is not running.
 */
using System.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace RalbeNo.Tests
{
    /// <summary>The add-in starts with Excel and follows the workbook's events.</summary>
    public class AddInTests
    {
        /// <summary>
        /// Properties the add-in writes carry the "ralvevik." prefix. The result is null when the
        /// sheet has no such property.
        /// </summary>
        private static string Property(Excel.Worksheet sheet, string name)
        {
            return sheet.CustomProperties.FirstOrDefault(x => x.Name == "ralvevik." + name)?.Value;
        }

        [Fact]
        public void AnOpenedWorkbookGetsItsMaster()
        {
            Session s = new Session();

            Assert.NotNull(s.Master);
            Excel.Worksheet first = s.Workbook.Worksheets[1];
            Assert.NotNull(Property(first, "rootsheet"));
            Assert.Equal(s.Master.Id.ToString(), Property(first, "ID"));
            Assert.False(s.Master.IsPrepared);
            Assert.False(s.Ribbon.Enabled("Writeback"));
            Assert.True(s.Ribbon.Enabled("Settings"));
        }

        [Fact]
        public void ControlsAreDisabledWithoutAnActiveWorkbook()
        {
            Session s = new Session();
            s.App.Deactivate(s.Workbook);
            Assert.False(s.Ribbon.Enabled("Settings"));
        }

        [Fact]
        public void DeactivatingHidesThePaneAndClosingEndsTheSession()
        {
            // Clicking Settings both shows the pane and opens one session on the workbook's model.
            // Deactivating only hides the pane; closing removes the pane and the session and
            // clears the master.
            Session s = new Session();
            s.Ribbon.Click("Settings");
            Assert.True(s.Panes.Single().Visible);
            Assert.Single(s.Workbook.Model.Sessions);

            s.App.Deactivate(s.Workbook);
            Assert.False(s.Panes.Single().Visible);

            s.App.Activate(s.Workbook);
            s.App.Close(s.Workbook);
            Assert.Empty(s.Workbook.Model.Sessions);
            Assert.Empty(s.Panes);
            Assert.Null(s.Master);
        }

        [Fact]
        public void AWorkbookWithoutAModelSaysPowerPivotIsNotRunning()
        {
            // Built by hand with one empty sheet and no model, unlike the workbook a bare Session
            // opens.
            Excel.Application app = new Excel.Application();
            Excel.Workbook wb = new Excel.Workbook(app, Session.NewName());
            wb.Worksheets.Add();
            Session s = new Session(wb);

            // Answer wraps each click, and the message the Measures click shows lands in Messages.
            // Settings then does not stay pressed.
            s.Answer(() => s.Ribbon.Click("Measures"));
            Assert.Contains("PowerPivot not running!", s.Messages);
            s.Answer(() => s.Ribbon.Click("Settings"));
            Assert.False(s.Ribbon.Pressed("Settings"));
        }
    }
}
