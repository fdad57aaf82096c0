// Stand-in for Xbim (IFC4 toolkit): the model-wide contracts in Xbim.Common (entities, the entity
// collection, transactions, item sets), the service configuration hook, the schema version enum, and
// the namespaces the add-ins only import.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace Xbim.Common
{
    /// <summary>
    /// An entity stored in a model: a STEP instance with a label that is unique in its model.
    /// </summary>
    public interface IPersistEntity
    {
        /// <summary>
        /// The instance number written as <c>#n</c> in the STEP file. It never changes, and an
        /// opened file keeps the numbers it was written with.
        /// </summary>
        int EntityLabel { get; }

        /// <summary>
        /// The model that owns the entity.
        /// </summary>
        IModel Model { get; }
    }

    /// <summary>
    /// A model of entities, seen from one of its entities.
    /// </summary>
    public interface IModel
    {
        /// <summary>
        /// Creates and finds the model's entities.
        /// </summary>
        IEntityCollection Instances { get; }

        /// <summary>
        /// Removes the entity from the model and clears every reference to it held by other
        /// entities (single references become unset, lists lose the entity).
        /// </summary>
        void Delete(IPersistEntity entity);
    }

    /// <summary>
    /// The entities of one model.
    /// </summary>
    public interface IEntityCollection
    {
        /// <summary>
        /// Creates an entity of type <typeparamref name="T"/> with the next free label.
        /// </summary>
        T New<T>() where T : IPersistEntity;

        /// <summary>
        /// Creates an entity like <see cref="New{T}()"/> and runs <paramref name="initPropertiesFunc"/>
        /// on it before returning it.
        /// </summary>
        T New<T>(Action<T> initPropertiesFunc) where T : IPersistEntity;

        /// <summary>
        /// Every entity assignable to <typeparamref name="T"/> (a class or an interface), in label
        /// order. The result is a snapshot, so the model may be changed while it is enumerated.
        /// </summary>
        IEnumerable<T> OfType<T>();
    }

    /// <summary>
    /// A unit of work on a model, opened with <c>IfcStore.BeginTransaction</c>. One may be open at a
    /// time; after <see cref="Commit"/> or <see cref="IDisposable.Dispose"/> the next may begin.
    /// Changes are applied as they are made, so disposing without committing keeps them.
    /// </summary>
    public interface ITransaction : IDisposable
    {
        /// <summary>
        /// Ends the transaction.
        /// </summary>
        void Commit();
    }

    /// <summary>
    /// Marks an EXPRESS aggregate value (a list or set).
    /// </summary>
    public interface IExpressEnumerable : IEnumerable
    {
    }

    /// <summary>
    /// An EXPRESS aggregate value, possibly owned by an entity.
    /// </summary>
    public interface IItemSet : IExpressEnumerable
    {
        /// <summary>
        /// The entity whose attribute this set is, or null for a stand-alone set.
        /// </summary>
        IPersistEntity OwningEntity { get; }
    }

    /// <summary>
    /// An ordered EXPRESS aggregate of <typeparamref name="T"/>. Entity list attributes use it, and
    /// nested lists (coordinate rows, index rows) accept any implementation as a row.
    /// </summary>
    public interface IItemSet<T> : IList<T>, IItemSet
    {
        /// <summary>
        /// The item at <paramref name="index"/>.
        /// </summary>
        T GetAt(int index);

        /// <summary>
        /// The first item matching <paramref name="predicate"/>, or the default value.
        /// </summary>
        T FirstOrDefault(Func<T, bool> predicate);

        /// <summary>
        /// Appends the items in order.
        /// </summary>
        void AddRange(IEnumerable<T> values);

        /// <summary>
        /// The items that are of type <typeparamref name="TW"/> and match <paramref name="predicate"/>.
        /// </summary>
        IEnumerable<TW> Where<TW>(Func<TW, bool> predicate);

        /// <summary>
        /// The first item of type <typeparamref name="TF"/> matching <paramref name="predicate"/>, or
        /// the default value.
        /// </summary>
        TF FirstOrDefault<TF>(Func<TF, bool> predicate);
    }

    /// <summary>
    /// The unit sets that <c>IfcProject.Initialize</c> can set up.
    /// </summary>
    public enum ProjectUnits
    {
        /// <summary>
        /// SI units with millimetres for length, as used in UK construction.
        /// </summary>
        SIUnitsUK
    }

    /// <summary>
    /// Base of every IFC entity class: the label, the owning model, and the attribute values read
    /// from a file that the class does not hold (kept as STEP text so they are written back).
    /// </summary>
    public abstract class PersistEntity : IPersistEntity
    {
        internal PersistEntity()
        {
        }

        /// <inheritdoc />
        public int EntityLabel { get; internal set; }

        /// <inheritdoc />
        public IModel Model { get; internal set; }

        /// <summary>
        /// Attribute position to original STEP text, for read attributes that no property holds.
        /// </summary>
        internal Dictionary<int, string> Unmapped { get; set; }
    }

    /// <summary>
    /// The untyped view of an entity's own item sets, used by the STEP reader and by delete.
    /// </summary>
    internal interface IItemList
    {
        Type ItemType { get; }

        void AddItem(object item);

        void RemoveEvery(object item);
    }

    /// <summary>
    /// The item set behind every list attribute of the entity classes.
    /// </summary>
    internal sealed class ItemSet<T> : Collection<T>, IItemSet<T>, IItemList
    {
        internal ItemSet(IPersistEntity owner)
        {
            OwningEntity = owner;
        }

        public IPersistEntity OwningEntity { get; }

        public Type ItemType => typeof(T);

        public T GetAt(int index) => this[index];

        public T FirstOrDefault(Func<T, bool> predicate) => Items.FirstOrDefault(predicate);

        public void AddRange(IEnumerable<T> values)
        {
            foreach (var value in values)
            {
                Add(value);
            }
        }

        public IEnumerable<TW> Where<TW>(Func<TW, bool> predicate) => Items.OfType<TW>().Where(predicate).ToList();

        public TF FirstOrDefault<TF>(Func<TF, bool> predicate) => Items.OfType<TF>().FirstOrDefault(predicate);

        public void AddItem(object item) => Add((T)item);

        public void RemoveEvery(object item)
        {
            while (item is T typed && Remove(typed))
            {
            }
        }
    }
}

namespace Xbim.Common.Configuration
{
    /// <summary>
    /// The toolkit's service registry. This stand-in needs no services, so configuring only runs
    /// the caller's callback on a fresh collection.
    /// </summary>
    public sealed class XbimServices
    {
        private XbimServices()
        {
        }

        /// <summary>
        /// The process-wide instance.
        /// </summary>
        public static XbimServices Current { get; } = new XbimServices();

        /// <summary>
        /// Runs <paramref name="configure"/> on a new service collection, which is then dropped.
        /// </summary>
        public void ConfigureServices(Action<IServiceCollection> configure)
        {
            configure?.Invoke(new ServiceCollection());
        }
    }

    /// <summary>
    /// Registration of the toolkit's services.
    /// </summary>
    public static class XbimServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the toolkit: nothing to add in this stand-in, so the collection is returned as
        /// it is.
        /// </summary>
        public static IServiceCollection AddXbimToolkit(this IServiceCollection services)
        {
            return services;
        }
    }
}

namespace Xbim.Common.Step21
{
    /// <summary>
    /// The schema a store is created for. Both values give an IFC4 model.
    /// </summary>
    public enum XbimSchemaVersion
    {
        /// <summary>IFC4.</summary>
        Ifc4,

        /// <summary>IFC4 Addendum 1 (IFC4x1); written with the IFC4 entity set.</summary>
        Ifc4x1
    }
}

namespace Xbim.Common.Geometry
{
    // Imported by the add-ins but no type of it is used.
    internal static class NamespaceMarker
    {
    }
}

namespace Xbim.Common.Exceptions
{
    // Imported by the add-ins but no type of it is used.
    internal static class NamespaceMarker
    {
    }
}
