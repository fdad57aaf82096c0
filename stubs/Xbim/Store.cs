// Stand-in for Xbim (IFC4 toolkit): IfcStore, an in-memory IFC4 model that is saved as and opened from
// IFC STEP files, with its entity collection and transactions; the editor credentials base class; and
// the Xbim.IO enums.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xbim.Common;
using Xbim.Common.Step21;
using Xbim.IO;

namespace Xbim.IO
{
    /// <summary>
    /// Where a created store keeps its model.
    /// </summary>
    public enum XbimStoreType
    {
        /// <summary>In memory only.</summary>
        InMemoryModel
    }

    /// <summary>
    /// How a file is opened.
    /// </summary>
    public enum XbimDBAccess
    {
        /// <summary>Read only: no transaction can begin.</summary>
        Read,

        /// <summary>Read and write.</summary>
        ReadWrite
    }

    /// <summary>
    /// The file format <c>IfcStore.SaveAs</c> writes.
    /// </summary>
    public enum StorageType
    {
        /// <summary>IFC STEP physical file (ISO 10303-21).</summary>
        Ifc
    }
}

namespace Xbim.IO.Memory
{
    // Imported by the add-ins but no type of it is used.
    internal static class NamespaceMarker
    {
    }
}

namespace Xbim.Ifc
{
    /// <summary>
    /// Who edits a model. The add-ins derive their own credentials class from this one and set its
    /// fields there; the store itself records nothing from them.
    /// </summary>
    public class XbimEditorCredentials
    {
    }

    /// <summary>
    /// An IFC4 model held in memory. <see cref="SaveAs"/> writes it as an IFC STEP file and
    /// <see cref="Open"/> reads such a file back with the same entity labels.
    /// </summary>
    public sealed class IfcStore : IModel, IDisposable
    {
        private readonly EntityCollection _instances;
        private readonly XbimDBAccess _accessMode;
        private Transaction _transaction;

        private IfcStore(XbimDBAccess accessMode)
        {
            _accessMode = accessMode;
            _instances = new EntityCollection(this);
        }

        /// <summary>
        /// The model's entities.
        /// </summary>
        public IEntityCollection Instances => _instances;

        /// <summary>
        /// Creates an empty in-memory model.
        /// </summary>
        public static IfcStore Create(XbimEditorCredentials editorDetails, XbimSchemaVersion ifcVersion, XbimStoreType storageType)
        {
            return new IfcStore(XbimDBAccess.ReadWrite);
        }

        /// <summary>
        /// Creates an empty model for a database file. The model is kept in memory; no file is
        /// created at <paramref name="filePath"/>.
        /// </summary>
        public static IfcStore Create(string filePath, XbimEditorCredentials editorDetails, XbimSchemaVersion ifcVersion)
        {
            return new IfcStore(XbimDBAccess.ReadWrite);
        }

        /// <summary>
        /// Reads an IFC4 STEP file into a new model. Every entity keeps its label; entities of types
        /// this toolkit does not model, and attribute values its classes do not hold, are kept as
        /// text and written back unchanged by <see cref="SaveAs"/>.
        /// </summary>
        public static IfcStore Open(string path, XbimEditorCredentials editorDetails = null, XbimDBAccess accessMode = XbimDBAccess.Read)
        {
            var store = new IfcStore(accessMode);
            using (var reader = new StreamReader(path, Encoding.UTF8))
            {
                foreach (var entity in StepReader.Read(reader))
                {
                    store._instances.Add(entity);
                }
            }

            return store;
        }

        /// <summary>
        /// Begins a transaction. Only one may be open at a time, and none on a read-only model.
        /// </summary>
        public ITransaction BeginTransaction(string txnName)
        {
            if (_accessMode == XbimDBAccess.Read)
            {
                throw new InvalidOperationException("The model was opened read-only.");
            }

            if (_transaction != null)
            {
                throw new InvalidOperationException($"Transaction '{_transaction.Name}' is still open.");
            }

            return _transaction = new Transaction(this, txnName);
        }

        /// <summary>
        /// Writes the model as an IFC4 STEP file, entities in label order. The file is written next to
        /// the target first and then moved over it, so a failed write leaves an existing file intact.
        /// </summary>
        public void SaveAs(string fileName, StorageType storageType = StorageType.Ifc)
        {
            var fullPath = Path.GetFullPath(fileName);
            var temporary = fullPath + ".tmp";
            using (var writer = new StreamWriter(temporary, false, new UTF8Encoding(false)))
            {
                StepWriter.Write(writer, _instances.All, Path.GetFileName(fullPath));
            }

            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }

            File.Move(temporary, fullPath);
        }

        /// <inheritdoc />
        public void Delete(IPersistEntity entity)
        {
            if (!(entity is PersistEntity removed) || !_instances.Remove(removed))
            {
                return;
            }

            foreach (var other in _instances.All)
            {
                foreach (var slot in EntityMeta.Get(other.GetType()).Slots.Where(s => s.Property != null))
                {
                    var value = slot.Property.GetValue(other);
                    if (ReferenceEquals(value, removed) && slot.Property.CanWrite)
                    {
                        slot.Property.SetValue(other, null);
                    }
                    else if (value is IItemList list)
                    {
                        list.RemoveEvery(removed);
                    }
                }
            }
        }

        /// <summary>
        /// Ends the store. The model lives in memory only, so nothing is left behind.
        /// </summary>
        public void Dispose()
        {
            _transaction = null;
        }

        internal void EndTransaction(Transaction transaction)
        {
            if (_transaction == transaction)
            {
                _transaction = null;
            }
        }
    }

    /// <summary>
    /// The entities of one store, in label order.
    /// </summary>
    internal sealed class EntityCollection : IEntityCollection
    {
        private readonly SortedDictionary<int, PersistEntity> _entities = new SortedDictionary<int, PersistEntity>();
        private readonly IModel _model;
        private int _nextLabel = 1;

        public EntityCollection(IModel model)
        {
            _model = model;
        }

        public IEnumerable<PersistEntity> All => _entities.Values;

        public T New<T>() where T : IPersistEntity
        {
            return New<T>(null);
        }

        public T New<T>(Action<T> initPropertiesFunc) where T : IPersistEntity
        {
            if (!typeof(PersistEntity).IsAssignableFrom(typeof(T)) || typeof(T).IsAbstract)
            {
                throw new ArgumentException($"{typeof(T).Name} is not an entity type that can be created.");
            }

            var entity = (PersistEntity)Activator.CreateInstance(typeof(T), true);
            entity.EntityLabel = _nextLabel;
            Add(entity);
            initPropertiesFunc?.Invoke((T)(object)entity);
            return (T)(object)entity;
        }

        public IEnumerable<T> OfType<T>()
        {
            return _entities.Values.OfType<T>().ToList();
        }

        public void Add(PersistEntity entity)
        {
            entity.Model = _model;
            _entities.Add(entity.EntityLabel, entity);
            _nextLabel = Math.Max(_nextLabel, entity.EntityLabel + 1);
        }

        public bool Remove(PersistEntity entity)
        {
            return _entities.TryGetValue(entity.EntityLabel, out var held) && held == entity && _entities.Remove(entity.EntityLabel);
        }
    }

    /// <summary>
    /// Marks the open unit of work of a store.
    /// </summary>
    internal sealed class Transaction : ITransaction
    {
        private IfcStore _store;

        public Transaction(IfcStore store, string name)
        {
            _store = store;
            Name = name;
        }

        public string Name { get; }

        public void Commit()
        {
            if (_store == null)
            {
                throw new InvalidOperationException($"Transaction '{Name}' has already ended.");
            }

            Dispose();
        }

        public void Dispose()
        {
            _store?.EndTransaction(this);
            _store = null;
        }
    }
}
