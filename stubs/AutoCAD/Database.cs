// Stand-in for the AutoCAD .NET API (see Geometry.cs). This file: the drawing database, its
// object ids and handles, and transactions. Every object of a database lives in memory under its
// handle; GetObject always returns that one object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Runtime
{
    public class Exception : System.Exception
    {
        public Exception(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// One class object per managed type, so that classes compare by reference.
    /// </summary>
    public sealed class RXClass
    {
        internal RXClass()
        {
        }
    }

    public static class RXObject
    {
        private static readonly Dictionary<Type, RXClass> Classes = new Dictionary<Type, RXClass>();

        public static RXClass GetClass(Type type)
        {
            lock (Classes)
            {
                if (!Classes.TryGetValue(type, out var rxClass))
                {
                    Classes[type] = rxClass = new RXClass();
                }
                return rxClass;
            }
        }
    }

    public interface IExtensionApplication
    {
        void Initialize();

        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite,
    }

    /// <summary>
    /// The drawing units, numbered as the INSUNITS variable.
    /// </summary>
    public enum UnitsValue
    {
        Undefined, Inches, Feet, Miles, Millimeters, Centimeters, Meters, Kilometers, MicroInches, Mils, Yards, Angstroms,
        Nanometers, Microns, Decimeters, Dekameters, Hectometers, Gigameters, Astronomical, LightYears, Parsecs,
        USSurveyFeet, USSurveyInch, USSurveyYard, USSurveyMile,
    }

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        public static readonly ObjectId Null = default(ObjectId);

        internal ObjectId(Database database, long handle)
        {
            Database = database;
            Handle = new Handle(handle);
        }

        public Database Database { get; }

        public Handle Handle { get; }

        public bool IsNull => Database == null;

        public bool IsErased => !IsNull && Database.Find(Handle.Value).IsErased;

        /// <summary>
        /// Erased, or owned by an object that is erased.
        /// </summary>
        public bool IsEffectivelyErased => !IsNull && (IsErased || Database.Find(Handle.Value).OwnerId.IsEffectivelyErased);

        public RXClass ObjectClass => RXObject.GetClass(Database.Find(Handle.Value).GetType());

        public bool Equals(ObjectId other) => Database == other.Database && Handle.Value == other.Handle.Value;

        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);

        public override int GetHashCode() => Handle.Value.GetHashCode();

        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);

        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    }

    public class ObjectIdCollection : List<ObjectId>
    {
    }

    public abstract class DBObject : IDisposable
    {
        public ObjectId ObjectId { get; internal set; }

        public ObjectId Id => ObjectId;

        public ObjectId OwnerId { get; internal set; }

        public Database Database => ObjectId.Database;

        public Handle Handle => ObjectId.Handle;

        public bool IsErased { get; private set; }

        internal bool IsWriteEnabled { get; set; }

        public void Erase()
        {
            // This stub erases an object even when it was opened only for read, unlike AutoCAD,
            // which throws eNotOpenForWrite.
            IsErased = true;
            Database?.OnObjectErased(this);
        }

        public void UpgradeOpen()
        {
            IsWriteEnabled = true;
        }

        /// <summary>
        /// Closes nothing: the object stays in its database.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// The objects that this one owns and that join the database with it.
        /// </summary>
        internal virtual IEnumerable<DBObject> OwnedObjects => Enumerable.Empty<DBObject>();

        /// <summary>
        /// A copy that is not in a database yet.
        /// </summary>
        internal virtual DBObject Copy()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.ObjectId = ObjectId.Null;
            copy.IsWriteEnabled = false;
            return copy;
        }
    }

    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject dbObject)
        {
            DBObject = dbObject;
        }

        public DBObject DBObject { get; }
    }

    public class ObjectErasedEventArgs : ObjectEventArgs
    {
        public ObjectErasedEventArgs(DBObject dbObject) : base(dbObject)
        {
        }
    }

    public class IdPair
    {
        public IdPair(ObjectId key, ObjectId value)
        {
            Key = key;
            Value = value;
        }

        public ObjectId Key { get; }

        public ObjectId Value { get; }
    }

    public class IdMapping : IEnumerable<IdPair>
    {
        private readonly List<IdPair> pairs = new List<IdPair>();

        public void Add(IdPair pair) => pairs.Add(pair);

        public IEnumerator<IdPair> GetEnumerator() => pairs.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class IdMappingEventArgs : EventArgs
    {
        public IdMappingEventArgs(IdMapping idMapping)
        {
            IdMapping = idMapping;
        }

        public IdMapping IdMapping { get; }
    }

    public class Database
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long nextHandle = 0x10;
        private readonly ObjectId modelSpaceId;

        public Database()
        {
            TransactionManager = new TransactionManager();
            var blockTable = new BlockTable();
            BlockTableId = Add(blockTable, ObjectId.Null);
            CurrentSpaceId = modelSpaceId = blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
        }

        public TransactionManager TransactionManager { get; }

        public ObjectId BlockTableId { get; }

        public ObjectId CurrentSpaceId { get; private set; }

        /// <summary>
        /// Cleared, a paper space layout is current; its block is made the first time.
        /// </summary>
        public bool TileMode
        {
            get => CurrentSpaceId == modelSpaceId;
            set
            {
                var blockTable = (BlockTable)Find(BlockTableId.Handle.Value);
                CurrentSpaceId = value ? modelSpaceId : blockTable.Has(BlockTableRecord.PaperSpace) ? blockTable[BlockTableRecord.PaperSpace] : blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            }
        }

        public UnitsValue Insunits { get; set; }

        internal ObjectId ImageDictionaryId { get; set; }

        public event EventHandler<ObjectEventArgs> ObjectModified;

        public event EventHandler<ObjectErasedEventArgs> ObjectErased;

        public event EventHandler<IdMappingEventArgs> BeginDeepCloneTranslation;

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = objects.ContainsKey(handle.Value) ? new ObjectId(this, handle.Value) : ObjectId.Null;
            return !id.IsNull;
        }

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            // This stub ignores createIfNotFound and identifier, so an unknown handle always
            // throws eUnknownHandle, unlike AutoCAD, which makes a new id for the handle when
            // createIfNotFound is set.
            if (!TryGetObjectId(objHandle, out var id))
            {
                throw new Runtime.Exception("eUnknownHandle");
            }
            return id;
        }

        /// <summary>
        /// Copies the objects into the owner block, raises BeginDeepCloneTranslation with each
        /// original and its copy, and returns the copies' ids in the mapping.
        /// </summary>
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation)
        {
            var owner = (BlockTableRecord)Find(id.Handle.Value);
            foreach (var original in identifiers)
            {
                mapping.Add(new IdPair(original, owner.AppendEntity((Entity)original.Database.Find(original.Handle.Value).Copy())));
            }
            BeginDeepCloneTranslation?.Invoke(this, new IdMappingEventArgs(mapping));
        }

        internal DBObject Find(long handle) => objects[handle];

        internal ObjectId Add(DBObject dbObject, ObjectId ownerId)
        {
            var id = new ObjectId(this, nextHandle++);
            objects[id.Handle.Value] = dbObject;
            dbObject.ObjectId = id;
            dbObject.OwnerId = ownerId;
            foreach (var owned in dbObject.OwnedObjects)
            {
                Add(owned, id);
            }
            return id;
        }

        internal void OnObjectModified(DBObject dbObject) => ObjectModified?.Invoke(this, new ObjectEventArgs(dbObject));

        internal void OnObjectErased(DBObject dbObject) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(dbObject));
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();

        public Transaction StartOpenCloseTransaction() => new Transaction();
    }

    /// <summary>
    /// Commit raises ObjectModified for each object that it opened for write. Nothing is undone
    /// when a transaction ends without Commit.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly List<DBObject> opened = new List<DBObject>();

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            var dbObject = id.Database.Find(id.Handle.Value);
            if (dbObject.IsErased)
            {
                throw new Runtime.Exception("eWasErased");
            }
            if (mode == OpenMode.ForWrite)
            {
                dbObject.IsWriteEnabled = true;
            }
            opened.Add(dbObject);
            return dbObject;
        }

        /// <summary>
        /// The empty body registers nothing with the transaction, unlike AutoCAD, where the
        /// transaction takes over the new object so that Commit closes it and an abort removes it.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        public void Commit()
        {
            foreach (var dbObject in opened.Distinct().Where(o => o.IsWriteEnabled).ToList())
            {
                dbObject.IsWriteEnabled = false;
                dbObject.Database.OnObjectModified(dbObject);
            }
            opened.Clear();
        }

        public void Dispose()
        {
            opened.ForEach(o => o.IsWriteEnabled = false);
        }
    }

    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        /// <summary>
        /// The release of the AutoCAD that this stand-in plays.
        /// </summary>
        public string releaseMarketVersion => "2025";
    }
}
