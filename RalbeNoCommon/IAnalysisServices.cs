/*
 * Declares the operations of the analysis services object that Factory loads from a separate
 * assembly: binding to an Excel workbook, reading the Model, resolving dimension IDs, deploying
 * hash key, relationship and value columns, managing the connection and transactions, and updating
 * a measure's formula.
 */
namespace RalbeNoCommon
{
    public interface IAnalysisServices
    {
        void Initialize(Microsoft.Office.Interop.Excel.Workbook wb);
        RalbeNoCommon.Model.Model GetModel();
        string GetDimensionIDByName(string name);

        void DeployAddHashKeyColumn(string tableID, string hashKeyID, string hkExpression);
        void DeployAddHashKeysRelationship(string tableID, string hashKeyID, string wbkTableID);
        void DeployAddValueColumns(string tableID, string wbkTableID, string valueColumn);
        void DeployCloneRelationships(string tableID, string wbkTableID);

        void Connect(string connectionString = null, string sessionID = null );
        void Disconnect(bool endSession = true);
        void Reconnect();
        void BeginTransaction();
        void CommitTransaction(bool reCalc = true);


        void UpdateFormula(RalbeNoCommon.Model.Column measure, string formulaText);
    }
}
