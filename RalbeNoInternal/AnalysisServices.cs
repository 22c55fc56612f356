using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.OleDb;
using Microsoft.AnalysisServices;
using Microsoft.Office.Interop.Excel;
using System.Diagnostics;
using System.Xml;

using RalbeNoCommon;
using RalbeNoCommon.Model;
using System.Runtime.InteropServices;
using Model = RalbeNoCommon.Model;
using Command = Microsoft.AnalysisServices.Command;

namespace RalbeNoInternal
{
    public class AnalysisServices: IAnalysisServices  
    {
        public void Initialize(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            _workbook = wb;

            // Start analysis services and connect to model
            _srv = new Server();
            // The $Embedded$ data source targets the PowerPivot model stored inside the workbook
            // file at FullName.
            _connectionString = String.Format("Data Source=$Embedded$;Location={0}", _workbook.FullName);
            _srv.Connect( _connectionString );
            // Saved so Reconnect can rejoin this same session after a disconnect.
            _sessionID = _srv.SessionID;
        }

        public void Reconnect()
        {
            // The session is kept open (endSession false) so the same session ID can be reattached
            // below.
            Disconnect(false);
            Connect(sessionID: _sessionID);
        }

        public void Connect(string connectionString = null, string sessionID = null)
        {
            // With no argument the string stored by Initialize is reused, so Initialize must have
            // run first.
            if( connectionString == null )
            {
                Debug.Assert(!String.IsNullOrEmpty(_connectionString), 
                    "Could not reconnect: connect string is null. Server wasn't initialized.");
                connectionString = _connectionString;
            }

            if( sessionID == null )
                _srv.Connect(connectionString);
            else
                _srv.Connect(connectionString, sessionID);
        }

        public void Disconnect(bool endSession = true)
        {
            _srv.Disconnect(endSession);
        }

        public Model.Model GetModel()
        {
            // Create model object
            Model.Model m = new Model.Model( _srv.Databases[0].Cubes[0].Name );

            // For every table, add a Model.Table object. Also create all columns on that table
            foreach (CubeDimension cubeDim in _srv.Databases[0].Cubes[0].Dimensions)
            {
                Model.Table tab = new Model.Table(m, cubeDim.ID, cubeDim.Name, cubeDim.Visible);
                m.AddTable(tab);

                foreach( CubeAttribute cAtt in cubeDim.Attributes )
                {
                    string attributeID = cAtt.AttributeID;
                    string attributeName = cAtt.Attribute.Name;

                    // The internal row-number attribute is hidden plumbing of the model and is not
                    // exposed as a column.
                    if( attributeName == "__XL_RowNumber" )
                        continue;

                    // Handle KeyColumns
                    Debug.Assert( cAtt.Attribute.KeyColumns.Count == 1 );
                    DataItem keyCol = cAtt.Attribute.KeyColumns[0];

                    int precision = -1;
                    Model.ColumnDataType datatype = Convert(keyCol.DataType, out precision);

                    ColumnType columnType = ColumnType.DEFAULT;
                    string expression = null;
                    if( datatype == ColumnDataType.UNDEF)
                    {
                        // There are columns that reference sql
                        if( keyCol.DataType == OleDbType.Empty )
                        {
                            ExpressionBinding eb = keyCol.Source as ExpressionBinding;
                            Debug.Assert( eb != null );
                            expression = eb.Expression;
                            columnType = ColumnType.COMPUTED;
                        }
                    }

                    // Create column in table
                    RalbeNoCommon.Model.Column col = new Model.Column(tab, attributeID, attributeName, cAtt.AttributeHierarchyVisible, 
                                                                                datatype, precision, columnType, expression);
                    tab.AddColumn(col);
                }
            }

            // For every relationship, add a Model.Relationship object to the involved Model.Tables.
            foreach (Dimension dim in _srv.Databases[0].Dimensions)
            {
                foreach( Relationship rel in dim.Relationships )
                {
                    // FromEnd
                    Model.Table fromTable = m.GetTableByID(rel.FromRelationshipEnd.DimensionID);
                    // Only the first attribute of each relationship end is read, so multi-column
                    // relationships are reduced to their first column.
                    Model.Column fromColumn = fromTable.GetColumnByID( rel.FromRelationshipEnd.Attributes[0].AttributeID ); 
                    Model.Multiplicity fromMultiplicity = Convert(rel.FromRelationshipEnd.Multiplicity);

                    // ToEnd
                    Model.Table toTable = m.GetTableByID(rel.ToRelationshipEnd.DimensionID);
                    Model.Column toColumn = toTable.GetColumnByID( rel.ToRelationshipEnd.Attributes[0].AttributeID );
                    Model.Multiplicity toMultiplicity = Convert(rel.ToRelationshipEnd.Multiplicity);

                    Model.Relationships myRel = new Model.Relationships(rel.ID, fromColumn, fromMultiplicity, toColumn, toMultiplicity );
                    // The relationship is stored only on the from-table, not on the to-table.
                    fromTable.AddRelation( myRel );
                }
            }

            // For every annotated command in the MdxScript, add a measure to the Model
            MdxScript script = _srv.Databases[0].Cubes[0].MdxScripts[0];
            Debug.Assert( script != null );
            foreach( Command cmd in script.Commands )
            {
                // no annotations: ignore
                if( cmd.Annotations.Count == 0 ) 
                    continue;

                // Get the Annotations
                string tableName = null;
                string colName = null;
                foreach( Annotation ann in cmd.Annotations )
                {
                    if( ann.Name == "Table" )
                        tableName = ann.Value.InnerText;
                    else if (ann.Name == "FullName")
                        colName = ann.Value.InnerText;
                }

                // Both annotations are required; a command with only one of them is skipped rather
                // than added with a missing table or name.
                if( !String.IsNullOrEmpty(tableName) && !String.IsNullOrEmpty(colName) )
                {
                    Model.Table tab = m.GetTableByName(tableName);
                    Debug.Assert(tab != null);
                    // The command has our annotations and must refer to a measure, so add it to the model
                    RalbeNoCommon.Model.Column measure = new Model.Column(tab, colName, colName, true, ColumnDataType.DOUBLE, -1, ColumnType.MEASURE,
                                                                cmd.Text);
                    tab.AddColumn(measure);
                    // Also add the command, as it is needed later on
                    m.AddCommand(measure);
                }
            }

            return m;
        }

        public void BeginTransaction()
        {
            Debug.Assert( _srv != null );
            _srv.BeginTransaction();            
        }

        public string GetDimensionIDByName(string name)
        {
            Debug.Assert( _srv != null );

            Dimension dim = _srv.Databases[0].Dimensions.FindByName(name);
            if( dim != null )
                return dim.ID;

            // An empty string, not null, signals that no dimension has that name.
            return String.Empty;
        }

        public void DeployCloneRelationships(string tableID, string wbkTableID)
        {
            Debug.Assert( _srv != null );


            // For every relationship in tableID, create one on wbkTableID
            Dimension dim = _srv.Databases[0].Dimensions[tableID];
            // With no relationships there is nothing to clone, and returning early also avoids
            // opening a transaction.
            if (dim.Relationships.Count == 0)
                return;

            // Retrieve the wbkTable
            Dimension wbkDim = _srv.Databases[0].Dimensions[wbkTableID];

            // Now for every Relationship in tableID
            foreach( Relationship rel in dim.Relationships )
            {
                // Start transaction in analysis services.
                BeginTransaction();

                Relationship r = wbkDim.Relationships.Add(Guid.NewGuid().ToString());
                // FromRelationshipEnd. Small detail: AttributeIDs must be identical!
                r.FromRelationshipEnd.DimensionID = wbkTableID;
                // Attributes are matched by name, not ID, between the two dimensions; wbkAttr is
                // null if the write-back table lacks a column with the same name as the source key
                // column.
                DimensionAttribute attr = dim.Attributes.Find( rel.FromRelationshipEnd.Attributes[0].AttributeID );
                // Now retrieve the corresponding dimension in the this dimension
                DimensionAttribute wbkAttr = wbkDim.Attributes.FindByName( attr.Name );
                Debug.Assert( wbkAttr != null );
                r.FromRelationshipEnd.Attributes.Add( wbkAttr.ID );
                r.FromRelationshipEnd.Multiplicity = Microsoft.AnalysisServices.Multiplicity.One;

                r.ToRelationshipEnd.DimensionID = rel.ToRelationshipEnd.DimensionID;
                r.ToRelationshipEnd.Attributes.Add( rel.ToRelationshipEnd.Attributes[0].AttributeID );
                r.ToRelationshipEnd.Multiplicity = Microsoft.AnalysisServices.Multiplicity.Many;
                // Update the dimension object
                wbkDim.Update(UpdateOptions.ExpandFull, UpdateMode.Default);

                // Also create a relationship
                ReferenceMeasureGroupDimension measureGroupDim = new ReferenceMeasureGroupDimension();
                measureGroupDim.CubeDimensionID = rel.ToRelationshipEnd.DimensionID;
                MeasureGroupAttribute att = measureGroupDim.Attributes.Add(rel.ToRelationshipEnd.Attributes[0].AttributeID);
                att.Type = MeasureGroupAttributeType.Granularity;

                measureGroupDim.IntermediateCubeDimensionID = wbkTableID;
                measureGroupDim.IntermediateGranularityAttributeID = wbkAttr.ID;
                measureGroupDim.Materialization = ReferenceDimensionMaterialization.Regular;
                measureGroupDim.RelationshipID = r.ID;

                // Header table name = wbkTableID
                Cube cube = _srv.Databases[0].Cubes[0];
                // The measure group is looked up by wbkTableID, so the write-back table must
                // already own a measure group with that ID.
                cube.MeasureGroups[wbkTableID].Dimensions.Add(measureGroupDim);
                cube.Update(UpdateOptions.ExpandFull, UpdateMode.Default);

                // Commit transaction
                CommitTransaction();
            }
        }

        public void DeployAddHashKeysRelationship(string tableID, string hashKeyID, string wbkTableID)
        {
            // Start transaction in analysis services.
            BeginTransaction();
            Debug.Assert(_srv != null);

            Dimension wbkDim = _srv.Databases[0].Dimensions[wbkTableID];
            // Set hashKeyID to have hidden null values.
            wbkDim.Attributes[hashKeyID].KeyColumns[0].NullProcessing = NullProcessing.Preserve;
            // Set the relation between RowNumber and HashKeys to a cardinality of one
            wbkDim.Attributes["__XL_RowNumber"].AttributeRelationships[hashKeyID].Cardinality = Cardinality.One;
            wbkDim.Update(UpdateOptions.ExpandFull, UpdateMode.Default);

            // Clone a relationship into tableID
            Dimension dim = _srv.Databases[0].Dimensions[tableID];
            // A new GUID gives each relationship a unique ID, so repeated deployments never
            // collide with an existing relationship ID.
            Relationship r = dim.Relationships.Add(Guid.NewGuid().ToString());
            r.FromRelationshipEnd.DimensionID = tableID;
            r.FromRelationshipEnd.Attributes.Add(hashKeyID);
            r.FromRelationshipEnd.Multiplicity = Microsoft.AnalysisServices.Multiplicity.One;

            r.ToRelationshipEnd.DimensionID = wbkTableID;
            // Both ends use the same attribute ID hashKeyID, so the hash key column must carry the
            // same ID in tableID and wbkTableID.
            r.ToRelationshipEnd.Attributes.Add(hashKeyID);
            r.ToRelationshipEnd.Multiplicity = Microsoft.AnalysisServices.Multiplicity.Many;
            dim.Update(UpdateOptions.ExpandFull, UpdateMode.Default);

            // Also create a relationship
            ReferenceMeasureGroupDimension measureGroupDim = new ReferenceMeasureGroupDimension();
            measureGroupDim.CubeDimensionID = wbkTableID;
            MeasureGroupAttribute att = measureGroupDim.Attributes.Add(hashKeyID);
            att.Type = MeasureGroupAttributeType.Granularity;            

            measureGroupDim.IntermediateCubeDimensionID = tableID;
            measureGroupDim.IntermediateGranularityAttributeID = hashKeyID;
            measureGroupDim.Materialization = ReferenceDimensionMaterialization.Regular;
            measureGroupDim.RelationshipID = r.ID;

            Cube cube = _srv.Databases[0].Cubes[0];
            cube.MeasureGroups[tableID].Dimensions.Add(measureGroupDim);
            cube.Update(UpdateOptions.ExpandFull, UpdateMode.Default);

            // Commit transaction
            CommitTransaction();
        }

        public void DeployAddHashKeyColumn(string tableID, string hashKeyID, string hkExpression)
        {
            // Start transaction in analysis services.
            BeginTransaction();
            Debug.Assert(_srv != null);

            Dimension dim = _srv.Databases[0].Dimensions[tableID];

            // Add a dummy column that displays the hashkeys
            DimensionAttribute att = dim.Attributes.Add(hashKeyID);
            
            // Set the cell formatting
            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml(@"<Format Format=""General"" xmlns="""" />");
            XmlNode node = xdoc.DocumentElement;
            Annotation ann = new Annotation("Format", node);
            att.Annotations.Add(ann);

            // Set the keycolumn hashKeyID
            DataItem di = new DataItem();
            // An Empty key type with an ExpressionBinding is the same shape GetModel reads back as
            // a calculated column, so this attribute will load as ColumnType.COMPUTED.
            di.DataType = OleDbType.Empty;
            di.Source = new ExpressionBinding(hkExpression);

            DataItem di2 = new DataItem();
            // The name column uses the same expression but typed WChar, so the attribute has a
            // text display value alongside its key.
            di2.DataType = OleDbType.WChar;
            di2.Source = new ExpressionBinding(hkExpression);

            att.KeyColumns.Add(di);
            att.NameColumn = di2;
            att.OrderBy = OrderBy.Key;

            // Associate all other attributes with HashKeyID. This is the primary key
            // in the right.
            DimensionAttribute rowNrAttrib = dim.Attributes["__XL_RowNumber"];
            // Relating __XL_RowNumber to the hash key makes the hash key functionally dependent on
            // the row, which the one-to-one cardinality set in DeployAddHashKeysRelationship
            // relies on.
            rowNrAttrib.AttributeRelationships.Add(hashKeyID);
            dim.Update(UpdateOptions.ExpandFull, UpdateMode.Default);

            Cube cube = _srv.Databases[0].Cubes[0];
            cube.Update(UpdateOptions.ExpandFull, UpdateMode.Default);

            // Commit transaction
            CommitTransaction();
        }

        public void DeployAddValueColumns(string tableID, string wbkTableID, string valueColumn)
        {
            // Start transaction in analysis services.
            BeginTransaction();
            Debug.Assert(_srv != null);

            Dimension wbkDim = _srv.Databases[0].Dimensions[wbkTableID];
            // Retrieve the original valueColumn and rename it so to _valueColumn
            Dimension dim = _srv.Databases[0].Dimensions[tableID];
            DimensionAttribute dimAtt = dim.Attributes.FindByName(valueColumn);
            // Renaming frees the user-visible name for the calculated attribute added below, while
            // the original data stays reachable as '_<valueColumn>' inside the expression.
            dimAtt.Name = "_" + valueColumn;

            // Add a new attribute with the value valueColumn. This now will be calculated as
            // IF( ISNUMBER(RELATED( 'WBK$Table1'[HashKeys] ))
            // THEN ( RELATED( 'WBK$Table1'[HashKeys] ) )
            // ELSE ( []_HashKey] )
            DimensionAttribute att = dim.Attributes.Add();
            att.Name = valueColumn;

            // Set the cell formatting
            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml(@"<Format Format=""General"" xmlns="""" />");
            XmlNode node = xdoc.DocumentElement;
            Annotation ann = new Annotation("Format", node);
            att.Annotations.Add(ann);

            // Set the table reference and its expression
            string expr = String.Format("IF( ISNUMBER( RELATED('{2}'[{1}]) ), RELATED('{2}'[{1}]), '{0}'[_{1}] )", 
                                        dim.Name, valueColumn, wbkDim.Name );

            DataItem di = new DataItem();
            di.DataType = OleDbType.Empty;
            di.Source = new ExpressionBinding( expr );

            DataItem di2 = new DataItem();
            di2.DataType = OleDbType.WChar;
            di2.Source = new ExpressionBinding( expr);

            att.KeyColumns.Add(di);
            att.NameColumn = di2;
            att.OrderBy = OrderBy.Key;

            // Associate all other attributes with value column. We must remove the old one, since there takes
            // precedence
            DimensionAttribute rowNrAttrib = dim.Attributes["__XL_RowNumber"];
            // Removing and re-adding the original attribute's relationship, then adding the new
            // one, keeps both reachable from __XL_RowNumber after the rename; Remove then Add on
            // the same ID leaves exactly one entry.
            rowNrAttrib.AttributeRelationships.Remove(dimAtt.ID);
            rowNrAttrib.AttributeRelationships.Add(dimAtt.ID);
            rowNrAttrib.AttributeRelationships.Add(att.ID);

            dim.Update(UpdateOptions.ExpandFull, UpdateMode.Default);

            Cube cube = _srv.Databases[0].Cubes[0];
            cube.Update(UpdateOptions.ExpandFull, UpdateMode.Default);

            // Commit transaction
            CommitTransaction();
        }

        /// <summary>
        /// Calling this will cause the cube to be reprocessed by default. Call false if you don't want to reprocess
        /// </summary>
        /// <param name="reCalc"></param>
        public void CommitTransaction(bool reCalc=true)
        {
            Debug.Assert( _srv != null );
            // Databases[0] is used everywhere, so the embedded model is expected to hold exactly
            // one database.
            Debug.Assert( _srv.Databases.Count == 1 );

            // This causes the cube to be recalculated
            if(reCalc)
                _srv.Databases[0].Process(ProcessType.ProcessRecalc);
            _srv.CommitTransaction();
        }
        
        /// <summary>
        /// This assumes that the measure has an MdxScript
        /// </summary>
        /// <param name="measure"></param>
        /// <param name="formulaText"></param>
        public void UpdateFormula(RalbeNoCommon.Model.Column measure, string formulaText)
        {
            Debug.Assert(_srv != null);
            Debug.Assert(_srv.Databases.Count == 1);

            // In Excel we assume there is only one Cube named Sandbox
            Cube cube = _srv.Databases[0].Cubes[0];
            // In Excel we assume there is one MdxScript named MdxScript
            MdxScript script = cube.MdxScripts["MdxScript"];

            string tableName;
            string columnName;
            RalbeNoCommon.Model.Column.ParseFullName(measure.FullName, out tableName, out columnName );

            // Update the measure in the mdx script
            // Try to find a command with an Annotation specifing the Table and Name
            // Assume there is only one such command and update this one
            foreach( Command cmd in script.Commands )
            {
                if( cmd.Annotations.Count == 0 )
                    continue;

                // Contains is checked first because indexing Annotations by a missing name would
                // not yield a usable value.
                if( cmd.Annotations.Contains("FullName") && 
                    cmd.Annotations.Contains("Table") )
                {
                    if( cmd.Annotations["FullName"].Value.InnerText == columnName &&
                        cmd.Annotations["Table"].Value.InnerText == tableName )
                    {
                        cmd.Text = formulaText;
                        // Only the first matching command is updated; if none matches, the script
                        // is still updated unchanged and the model is recalculated.
                        break;
                    }
                }
            }

            // The transaction wraps only script.Update, so the text change above is made on the
            // local object before any server call.
            BeginTransaction();
            script.Update();
            CommitTransaction();
        }

        #region Helpers

        private Model.Multiplicity Convert(Microsoft.AnalysisServices.Multiplicity multiplicity)
        {
            // Every value other than One, including unrecognised ones, maps to Many.
            if (multiplicity == Microsoft.AnalysisServices.Multiplicity.One)
                return Model.Multiplicity.One;
            else
                return Model.Multiplicity.Many;
        }

        private Model.ColumnDataType Convert( OleDbType oleDbType, out int precision )
        {
            // Assume some sort of integer
            precision = 3;
            switch( oleDbType )
            {
                case OleDbType.BigInt:
                case OleDbType.SmallInt:
                case OleDbType.Integer:
                case OleDbType.TinyInt:      
                    {
                        precision = 0;
                        return Model.ColumnDataType.INTEGER;
                    }

                case OleDbType.Numeric:   
                case OleDbType.Single:
                case OleDbType.Double:
                case OleDbType.Decimal:      
                    {
                        return Model.ColumnDataType.DOUBLE;
                    }

                case OleDbType.Char:
                case OleDbType.BSTR:         
                case OleDbType.WChar:        
                    {
                        return Model.ColumnDataType.TEXT;
                    }

                // Unlisted types map to UNDEF; GetModel then checks for Empty to detect calculated
                // columns.
                default:
                    return Model.ColumnDataType.UNDEF;
            }
        }

        #endregion

        #region Members

        // Connected status.
        private Server _srv = null;
        private string _connectionString = null;
        private string _sessionID = null;
        private Workbook _workbook = null;

        // Some defines.
        private string PowerPivotHeader = 
            "----------------------------------------------------------\r\n-- PowerPivot measures command (do not modify manually) --\r\n----------------------------------------------------------";

        private string ExcelHeader = "-- Excel measure command (do not modify manually) --";

        #endregion
    }
}
