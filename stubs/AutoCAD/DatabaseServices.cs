// Stand-in for AutoCAD's managed API: a drawing database held in memory, with transactions that
// keep or undo the changes made to the objects, and the entities that the plug-in exports.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1
    }

    public struct ObjectId
    {
        internal readonly DBObject Object;

        internal ObjectId(DBObject obj)
        {
            Object = obj;
        }

        public static ObjectId Null
        {
            get { return new ObjectId(); }
        }

        public bool IsNull
        {
            get { return Object == null; }
        }
    }

    public class Database
    {
        /// <summary>
        /// Both arguments are ignored here. The drawing always starts with only model space and
        /// layer 0, whereas AutoCAD's default drawing also has paper space and more.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager();
            BlockTable blockTable = new BlockTable();
            blockTable.database = this;
            blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            BlockTableId = blockTable.ObjectId;
            LayerTable layerTable = new LayerTable();
            layerTable.database = this;
            layerTable.Add(new LayerTableRecord { Name = "0", Color = Color.FromRgb(255, 255, 255) });
            LayerTableId = layerTable.ObjectId;
        }

        public ObjectId BlockTableId { get; private set; }

        public ObjectId LayerTableId { get; private set; }

        public TransactionManager TransactionManager { get; private set; }
    }

    public class TransactionManager
    {
        internal readonly Stack<Transaction> transactions = new Stack<Transaction>();

        public Transaction TopTransaction
        {
            get { return transactions.Count == 0 ? null : transactions.Peek(); }
        }

        public Transaction StartTransaction()
        {
            transactions.Push(new Transaction(this));
            return transactions.Peek();
        }
    }

    /// <summary>
    /// Keeps the state that each object had before this transaction changed it: Commit keeps the
    /// changes (an enclosing transaction can still undo them), Abort or disposing an uncommitted
    /// transaction puts the objects back as they were.
    /// </summary>
    public class Transaction : IDisposable
    {
        TransactionManager manager;
        Dictionary<DBObject, DBObject> before = new Dictionary<DBObject, DBObject>();
        bool ended;

        internal Transaction(TransactionManager manager)
        {
            this.manager = manager;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return GetObject(id, mode, false, false);
        }

        /// <summary>An entity on a locked layer opens for write only when forceOpenOnLockedLayer is set.</summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull)
                throw new ArgumentNullException("id");
            if (mode == OpenMode.ForWrite)
            {
                Entity entity = id.Object as Entity;
                if (entity != null && !forceOpenOnLockedLayer && entity.IsOnLockedLayer)
                    throw new InvalidOperationException("eOnLockedLayer");
                Record(id.Object);
            }
            return id.Object;
        }

        internal void Record(DBObject obj)
        {
            if (!before.ContainsKey(obj))
                before.Add(obj, obj.Copy());
        }

        /// <summary>
        /// This does nothing here. In AutoCAD it makes the transaction own the new object, so an
        /// abort erases it. Here an abort only restores the owners that recorded their earlier
        /// state.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        public void Commit()
        {
            End();
            if (manager.TopTransaction != null)
                foreach (KeyValuePair<DBObject, DBObject> state in before)
                    if (!manager.TopTransaction.before.ContainsKey(state.Key))
                        manager.TopTransaction.before.Add(state.Key, state.Value);
        }

        public void Abort()
        {
            End();
            foreach (KeyValuePair<DBObject, DBObject> state in before)
                state.Key.CopyFrom(state.Value);
        }

        void End()
        {
            if (ended)
                throw new InvalidOperationException("The transaction has ended.");
            ended = true;
            manager.transactions.Pop();
        }

        public void Dispose()
        {
            if (!ended)
                Abort();
        }
    }

    public abstract class DBObject : IDisposable
    {
        internal Database database;
        internal DBObject owner;

        public Database Database
        {
            get { return database ?? (owner == null ? null : owner.Database); }
        }

        public ObjectId ObjectId
        {
            get { return Database == null ? ObjectId.Null : new ObjectId(this); }
        }

        /// <summary>Lets the running transaction keep this object's state before a change.</summary>
        protected void RecordUndo()
        {
            Transaction top = Database == null ? null : Database.TransactionManager.TopTransaction;
            if (top != null)
                top.Record(this);
        }

        /// <summary>Adds a sub-object, replacing the list so that a kept state keeps the old one.</summary>
        internal List<ObjectId> Own(List<ObjectId> ids, DBObject obj)
        {
            RecordUndo();
            obj.owner = this;
            return new List<ObjectId>(ids) { new ObjectId(obj) };
        }

        internal DBObject Copy()
        {
            return (DBObject)MemberwiseClone();
        }

        internal void CopyFrom(DBObject state)
        {
            for (Type t = GetType(); t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(this, field.GetValue(state));
        }

        public void Dispose()
        {
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        List<ObjectId> records = new List<ObjectId>();

        public ObjectId this[string key]
        {
            get
            {
                // A missing name throws KeyNotFoundException here, where AutoCAD throws its own
                // runtime exception (eKeyNotFound).
                ObjectId id = records.FirstOrDefault(r => string.Equals(((SymbolTableRecord)r.Object).Name, key, StringComparison.OrdinalIgnoreCase));
                if (id.IsNull)
                    throw new KeyNotFoundException(key);
                return id;
            }
        }

        public bool Has(string key)
        {
            return records.Any(r => string.Equals(((SymbolTableRecord)r.Object).Name, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A duplicate name is added without any check here, whereas AutoCAD refuses it.
        /// </summary>
        public ObjectId Add(SymbolTableRecord value)
        {
            records = Own(records, value);
            return value.ObjectId;
        }

        public IEnumerator GetEnumerator()
        {
            return records.GetEnumerator();
        }
    }

    public class BlockTable : SymbolTable
    {
    }

    public class LayerTable : SymbolTable
    {
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; }

        public bool IsLocked { get; set; }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public static readonly string ModelSpace = "*Model_Space";

        List<ObjectId> entities = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            entities = Own(entities, entity);
            return entity.ObjectId;
        }

        public IEnumerator GetEnumerator()
        {
            return entities.GetEnumerator();
        }
    }

    public abstract class Entity : DBObject
    {
        string layer = "0";

        public string Layer
        {
            get { return layer; }
            set { RecordUndo(); layer = value; }
        }

        internal bool IsOnLockedLayer
        {
            get
            {
                LayerTable layers = Database == null ? null : (LayerTable)Database.LayerTableId.Object;
                return layers != null && layers.Has(layer) && ((LayerTableRecord)layers[layer].Object).IsLocked;
            }
        }

        /// <summary>Moves every point of the entity, its sub-objects included.</summary>
        public virtual void TransformBy(Matrix3d transform)
        {
            RecordUndo();
        }
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            BlockTableRecord = blockTableRecord;
            BlockTransform = Matrix3d.Displacement(position - new Point3d(0, 0, 0));
        }

        public ObjectId BlockTableRecord { get; private set; }

        /// <summary>Maps the block's own coordinates to the drawing's.</summary>
        public Matrix3d BlockTransform { get; set; }

        public override void TransformBy(Matrix3d transform)
        {
            base.TransformBy(transform);
            BlockTransform = transform * BlockTransform;
        }
    }

    /// <summary>A 3D face; a fourth corner equal to the third makes it a triangle.</summary>
    public class Face : Entity
    {
        Point3d[] corners;

        public Face(Point3d pointAt0, Point3d pointAt1, Point3d pointAt2, Point3d pointAt3,
            bool edge0visibility, bool edge1visibility, bool edge2visibility, bool edge3visibility)
        {
            // The edge visibility flags are dropped here, whereas AutoCAD keeps them.
            corners = new[] { pointAt0, pointAt1, pointAt2, pointAt3 };
        }

        public Point3d GetVertexAt(short index)
        {
            return corners[index];
        }

        public override void TransformBy(Matrix3d transform)
        {
            base.TransformBy(transform);
            corners = corners.Select(p => p.TransformBy(transform)).ToArray();
        }
    }

    /// <summary>A vertex of a polyface or polygon mesh.</summary>
    public abstract class Vertex : Entity
    {
        Point3d position;

        public Point3d Position
        {
            get { return position; }
            set { RecordUndo(); position = value; }
        }

        public override void TransformBy(Matrix3d transform)
        {
            Position = position.TransformBy(transform);
        }
    }

    public class PolyFaceMeshVertex : Vertex
    {
        public PolyFaceMeshVertex(Point3d position)
        {
            Position = position;
        }
    }

    public class PolygonMeshVertex : Vertex
    {
        public PolygonMeshVertex(Point3d position)
        {
            Position = position;
        }
    }

    /// <summary>
    /// A face of a polyface mesh: up to four 1-based vertex numbers, negative for an invisible
    /// edge, 0 for an unused corner.
    /// </summary>
    public class FaceRecord : Entity
    {
        short[] vertices;

        public FaceRecord(short vertex0, short vertex1, short vertex2, short vertex3)
        {
            vertices = new[] { vertex0, vertex1, vertex2, vertex3 };
        }

        public short GetVertexAt(int faceIndex)
        {
            return vertices[faceIndex];
        }
    }

    /// <summary>Enumerates its vertices, then its face records, as sub-objects.</summary>
    public class PolyFaceMesh : Entity, IEnumerable
    {
        List<ObjectId> vertices = new List<ObjectId>();
        List<ObjectId> faceRecords = new List<ObjectId>();

        public int NumVertices
        {
            get { return vertices.Count; }
        }

        public ObjectId AppendVertex(PolyFaceMeshVertex vertexToAppend)
        {
            vertices = Own(vertices, vertexToAppend);
            return vertexToAppend.ObjectId;
        }

        public void AppendFaceRecord(FaceRecord faceRecord)
        {
            faceRecords = Own(faceRecords, faceRecord);
        }

        public IEnumerator GetEnumerator()
        {
            return vertices.Concat(faceRecords).GetEnumerator();
        }

        public override void TransformBy(Matrix3d transform)
        {
            base.TransformBy(transform);
            foreach (ObjectId id in vertices)
                ((Vertex)id.Object).TransformBy(transform);
        }
    }

    public enum PolyMeshType
    {
        SimpleMesh = 0
    }

    /// <summary>An M x N grid of vertices, enumerated row by row (N per row).</summary>
    public class PolygonMesh : Entity, IEnumerable
    {
        List<ObjectId> vertices = new List<ObjectId>();

        public PolygonMesh(PolyMeshType type, short mSize, short nSize, Point3dCollection vertices, bool isMClosed, bool isNClosed)
        {
            // The mesh type and both closed flags are ignored here, whereas AutoCAD keeps them.
            MSize = mSize;
            NSize = nSize;
            foreach (Point3d p in vertices)
                this.vertices = Own(this.vertices, new PolygonMeshVertex(p));
        }

        public short MSize { get; private set; }

        public short NSize { get; private set; }

        public IEnumerator GetEnumerator()
        {
            return vertices.GetEnumerator();
        }

        public override void TransformBy(Matrix3d transform)
        {
            base.TransformBy(transform);
            foreach (ObjectId id in vertices)
                ((Vertex)id.Object).TransformBy(transform);
        }
    }

    public class Int32Collection : List<int>
    {
        public Int32Collection()
        {
        }

        public Int32Collection(IEnumerable<int> values)
            : base(values)
        {
        }
    }

    /// <summary>
    /// A subdivision mesh. The stand-in does not smooth: at every level the subdivided mesh is the
    /// control mesh given to SetSubDMesh.
    /// </summary>
    public class SubDMesh : Entity
    {
        Point3dCollection vertexArray = new Point3dCollection();
        Int32Collection indexArray = new Int32Collection();

        /// <summary>indexArray lists each face as its corner count followed by its vertex indices.</summary>
        public void SetSubDMesh(Point3dCollection vertexArray, Int32Collection indexArray, int smoothLevel)
        {
            RecordUndo();
            this.vertexArray = new Point3dCollection(vertexArray.ToArray());
            this.indexArray = new Int32Collection(indexArray);
        }

        public Point3dCollection SubDividedVertices
        {
            get { return new Point3dCollection(vertexArray.ToArray()); }
        }

        public Int32Collection SubDividedFaceArray
        {
            get { return new Int32Collection(indexArray); }
        }

        public override void TransformBy(Matrix3d transform)
        {
            base.TransformBy(transform);
            vertexArray = new Point3dCollection(vertexArray.Select(p => p.TransformBy(transform)).ToArray());
        }
    }

    /// <summary>A solid held as its planar four-sided faces, corners in order.</summary>
    public class Solid3d : Entity
    {
        internal Point3d[][] faces = new Point3d[0][];

        /// <summary>A box centred on the origin, its edges along the axes.</summary>
        public void CreateBox(double lengthAlongX, double lengthAlongY, double lengthAlongZ)
        {
            RecordUndo();
            double x = lengthAlongX / 2, y = lengthAlongY / 2, z = lengthAlongZ / 2;
            Func<int, Point3d> corner = i => new Point3d((i & 1) == 0 ? -x : x, (i & 2) == 0 ? -y : y, (i & 4) == 0 ? -z : z);
            int[][] sides = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            faces = sides.Select(side => side.Select(corner).ToArray()).ToArray();
        }

        public override void TransformBy(Matrix3d transform)
        {
            base.TransformBy(transform);
            faces = faces.Select(face => face.Select(p => p.TransformBy(transform)).ToArray()).ToArray();
        }
    }
}
