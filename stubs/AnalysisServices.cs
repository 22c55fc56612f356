// Stand-in for AMO (Microsoft.AnalysisServices) over the data model that the Excel stand-in keeps for each
// open workbook: only the members that the add-in calls. Server.Connect with Location=<FullName> finds the
// open workbook of that name; Update, Process and transactions only keep the objects as they are, since
// every object here is the model itself.
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Xml;
using Excel = Microsoft.Office.Interop.Excel;

namespace Microsoft.AnalysisServices
{
    public enum UpdateOptions { Default, ExpandFull }
    public enum UpdateMode { Default }
    public enum Multiplicity { Many, One }
    public enum NullProcessing { Automatic, Preserve }
    public enum Cardinality { Many, One }
    public enum OrderBy { Key }
    public enum MeasureGroupAttributeType { Regular, Granularity }
    public enum ReferenceDimensionMaterialization { Indirect, Regular }
    public enum ProcessType { ProcessRecalc }

    public class NamedComponent
    {
        public NamedComponent(string id, string name)
        {
            ID = id;
            Name = name;
        }

        public string ID { get; set; }
        public string Name { get; set; }
        public AnnotationCollection Annotations { get; } = new AnnotationCollection();
    }

    /// <summary>Indexed by position or by ID.</summary>
    public class NamedCollection<T> : List<T> where T : NamedComponent
    {
        public T this[string id]
        {
            get
            {
                T item = Find(id);
                if (item == null)
                    throw new AmoException("No object with ID " + id);
                return item;
            }
        }

        public T Find(string id)
        {
            return this.FirstOrDefault(x => x.ID == id);
        }

        public T FindByName(string name)
        {
            return this.FirstOrDefault(x => x.Name == name);
        }

        public bool Contains(string id)
        {
            return Find(id) != null;
        }
    }

    public class AmoException : Exception
    {
        public AmoException(string message) : base(message)
        {
        }
    }

    public class Server
    {
        private Excel.Workbook _workbook;

        public string SessionID { get; private set; }
        public NamedCollection<Database> Databases { get; } = new NamedCollection<Database>();

        public void Connect(string connectionString)
        {
            Connect(connectionString, null);
        }

        /// <summary>Joins the session given, or starts one; the workbook must be open and have a model.</summary>
        public void Connect(string connectionString, string sessionId)
        {
            // Only the Location property is read, and it must equal an open workbook's FullName
            // exactly; every other part of the connection string is ignored, where AMO passes the
            // whole string on to the server.
            string location = connectionString.Split(';').Select(x => x.Split(new[] { '=' }, 2))
                .Where(x => x.Length == 2 && x[0].Trim().Equals("Location", StringComparison.OrdinalIgnoreCase)).Select(x => x[1].Trim()).FirstOrDefault();
            Excel.Workbook wb = Excel.Workbook.Opened.FirstOrDefault(x => x.FullName == location);
            if (wb == null || wb.Model.Database == null)
                throw new AmoException("A connection cannot be made: no data model in " + location);
            if (sessionId != null && !wb.Model.Sessions.Contains(sessionId))
                throw new AmoException("The session " + sessionId + " has ended.");
            _workbook = wb;
            SessionID = sessionId ?? Guid.NewGuid().ToString();
            wb.Model.Sessions.Add(SessionID);
            Databases.Clear();
            Databases.Add(wb.Model.Database);
        }

        /// <summary>
        /// Only removes the session from the model, and only when endSession is true; there is no
        /// connection here to close, unlike AMO, where Disconnect closes the connection to the
        /// server.
        /// </summary>
        public void Disconnect(bool endSession)
        {
            if (endSession && _workbook != null)
                _workbook.Model.Sessions.Remove(SessionID);
        }

        /// <summary>
        /// Both transaction calls do nothing here, so each change is in the model as soon as it is
        /// made, while AMO keeps the changes on the server until CommitTransaction.
        /// </summary>
        public void BeginTransaction()
        {
        }

        public void CommitTransaction()
        {
        }
    }

    public class Database : NamedComponent
    {
        public Database(string id, string name) : base(id, name)
        {
        }

        public NamedCollection<Cube> Cubes { get; } = new NamedCollection<Cube>();
        public NamedCollection<Dimension> Dimensions { get; } = new NamedCollection<Dimension>();

        /// <summary>
        /// Does nothing here, and nothing is recomputed, where AMO sends a process command to the
        /// server.
        /// </summary>
        public void Process(ProcessType type)
        {
        }
    }

    public class Cube : NamedComponent
    {
        public Cube(string id, string name) : base(id, name)
        {
        }

        public NamedCollection<CubeDimension> Dimensions { get; } = new NamedCollection<CubeDimension>();
        public NamedCollection<MdxScript> MdxScripts { get; } = new NamedCollection<MdxScript>();
        public NamedCollection<MeasureGroup> MeasureGroups { get; } = new NamedCollection<MeasureGroup>();

        /// <summary>
        /// Does nothing here, since the cube is the model itself, where AMO sends the cube's
        /// changes to the server.
        /// </summary>
        public void Update(UpdateOptions options, UpdateMode mode)
        {
        }
    }

    public class CubeDimension : NamedComponent
    {
        public CubeDimension(Dimension dimension) : base(dimension.ID, dimension.Name)
        {
            Dimension = dimension;
        }

        public Dimension Dimension { get; private set; }
        public bool Visible { get; set; } = true;

        /// <summary>The dimension's attributes as they are now.</summary>
        public IEnumerable<CubeAttribute> Attributes
        {
            // Each read builds new CubeAttribute objects, so a setting such as
            // AttributeHierarchyVisible is lost once the call returns, unlike AMO, where the cube
            // dimension keeps its attributes.
            get { return Dimension.Attributes.Select(x => new CubeAttribute(x)).ToList(); }
        }
    }

    public class CubeAttribute
    {
        internal CubeAttribute(DimensionAttribute attribute)
        {
            Attribute = attribute;
        }

        public DimensionAttribute Attribute { get; private set; }
        public string AttributeID { get { return Attribute.ID; } }
        public bool AttributeHierarchyVisible { get; set; } = true;
    }

    public class Dimension : NamedComponent
    {
        public Dimension(string id, string name) : base(id, name)
        {
        }

        public DimensionAttributeCollection Attributes { get; } = new DimensionAttributeCollection();
        public RelationshipCollection Relationships { get; } = new RelationshipCollection();

        /// <summary>
        /// Does nothing here, as with Cube.Update, where AMO sends the dimension's changes to the
        /// server.
        /// </summary>
        public void Update(UpdateOptions options, UpdateMode mode)
        {
        }
    }

    public class DimensionAttributeCollection : NamedCollection<DimensionAttribute>
    {
        /// <summary>A new attribute with a new ID.</summary>
        public DimensionAttribute Add()
        {
            return Add(Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        }

        /// <summary>A new attribute whose ID is its name.</summary>
        public DimensionAttribute Add(string name)
        {
            return Add(name, name);
        }

        private DimensionAttribute Add(string name, string id)
        {
            if (Contains(id))
                throw new AmoException("The attribute " + id + " exists already.");
            DimensionAttribute att = new DimensionAttribute(id, name);
            Add(att);
            return att;
        }
    }

    public class DimensionAttribute : NamedComponent
    {
        public DimensionAttribute(string id, string name) : base(id, name)
        {
        }

        public List<DataItem> KeyColumns { get; } = new List<DataItem>();
        public DataItem NameColumn { get; set; }
        public OrderBy OrderBy { get; set; }
        public AttributeRelationshipCollection AttributeRelationships { get; } = new AttributeRelationshipCollection();
    }

    public class AttributeRelationship : NamedComponent
    {
        public AttributeRelationship(string attributeId) : base(attributeId, attributeId)
        {
        }

        public string AttributeID { get { return ID; } }
        public Cardinality Cardinality { get; set; }
    }

    public class AttributeRelationshipCollection : NamedCollection<AttributeRelationship>
    {
        public AttributeRelationship Add(string attributeId)
        {
            AttributeRelationship r = new AttributeRelationship(attributeId);
            Add(r);
            return r;
        }

        public void Remove(string attributeId)
        {
            RemoveAll(x => x.ID == attributeId);
        }
    }

    public class Binding
    {
    }

    public class ExpressionBinding : Binding
    {
        public ExpressionBinding(string expression)
        {
            Expression = expression;
        }

        public string Expression { get; set; }
    }

    public class DataItem
    {
        public OleDbType DataType { get; set; }
        public Binding Source { get; set; }
        public NullProcessing NullProcessing { get; set; }
    }

    public class RelationshipEndAttribute
    {
        public string AttributeID { get; set; }
    }

    /// <summary>Attributes referred to by ID.</summary>
    public class AttributeReferences<T> : List<T>
    {
        private readonly Func<string, T> _create;

        internal AttributeReferences(Func<string, T> create)
        {
            _create = create;
        }

        public T Add(string attributeId)
        {
            T a = _create(attributeId);
            Add(a);
            return a;
        }
    }

    public class RelationshipEnd
    {
        public string DimensionID { get; set; }
        public AttributeReferences<RelationshipEndAttribute> Attributes { get; } = new AttributeReferences<RelationshipEndAttribute>(id => new RelationshipEndAttribute { AttributeID = id });
        public Multiplicity Multiplicity { get; set; }
    }

    public class Relationship : NamedComponent
    {
        public Relationship(string id) : base(id, id)
        {
        }

        public RelationshipEnd FromRelationshipEnd { get; } = new RelationshipEnd();
        public RelationshipEnd ToRelationshipEnd { get; } = new RelationshipEnd();
    }

    public class RelationshipCollection : NamedCollection<Relationship>
    {
        public Relationship Add(string id)
        {
            Relationship r = new Relationship(id);
            Add(r);
            return r;
        }
    }

    public class MeasureGroupAttribute
    {
        public string AttributeID { get; set; }
        public MeasureGroupAttributeType Type { get; set; }
    }

    public class ReferenceMeasureGroupDimension
    {
        public string CubeDimensionID { get; set; }
        public AttributeReferences<MeasureGroupAttribute> Attributes { get; } = new AttributeReferences<MeasureGroupAttribute>(id => new MeasureGroupAttribute { AttributeID = id });
        public string IntermediateCubeDimensionID { get; set; }
        public string IntermediateGranularityAttributeID { get; set; }
        public ReferenceDimensionMaterialization Materialization { get; set; }
        public string RelationshipID { get; set; }
    }

    public class MeasureGroup : NamedComponent
    {
        public MeasureGroup(string id, string name) : base(id, name)
        {
        }

        public List<ReferenceMeasureGroupDimension> Dimensions { get; } = new List<ReferenceMeasureGroupDimension>();
    }

    public class MdxScript : NamedComponent
    {
        public MdxScript(string id, string name) : base(id, name)
        {
        }

        public List<Command> Commands { get; } = new List<Command>();

        /// <summary>
        /// Does nothing here, because Evaluate reads Commands directly, where AMO sends the script
        /// to the server only on Update.
        /// </summary>
        public void Update()
        {
        }
    }

    public class Command
    {
        public string Text { get; set; }
        public AnnotationCollection Annotations { get; } = new AnnotationCollection();
    }

    public class Annotation
    {
        public Annotation(string name, XmlNode value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public XmlNode Value { get; set; }
    }

    public class AnnotationCollection : List<Annotation>
    {
        public Annotation this[string name]
        {
            get { return this.First(x => x.Name == name); }
        }

        public bool Contains(string name)
        {
            return this.Any(x => x.Name == name);
        }
    }
}
