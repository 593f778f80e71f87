// Replaces part of the Xbim toolkit (model, entities, item sets): written from this project's callers.
using System.Collections;
using Xbim.Common.Step21;

namespace Xbim.Common
{
    public interface IPersistEntity { int EntityLabel { get; } }

    /// <summary>Base of every entity: its label in the model ("#n" in the file) and inverse look-ups.</summary>
    public abstract class PersistEntity : IPersistEntity
    {
        public int EntityLabel { get; internal set; }
        internal Ifc.IfcStore Model = null!;
        protected IEnumerable<T> Inverse<T>(Func<T, bool> match) => ((EntityCollection)Model.Instances).OfType<T>().Where(match);
    }

    public interface IEntityCollection : IEnumerable<IPersistEntity>
    {
        T New<T>(Action<T>? init = null) where T : PersistEntity, new();
    }

    public interface IItemSet<T> : IList<T>
    {
        void AddRange(IEnumerable<T> items);
        /// <summary>At Count, appends a new empty inner set and returns it.</summary>
        T GetAt(int index);
    }

    public interface IOptionalItemSet<T> : IItemSet<T> { }

    internal sealed class ItemSet<T> : List<T>, IOptionalItemSet<T>
    {
        public T GetAt(int index)
        {
            if (index == Count) Add((T)Activator.CreateInstance(typeof(ItemSet<>).MakeGenericType(typeof(T).GetGenericArguments())));
            return this[index];
        }
    }

    internal sealed class EntityCollection(Ifc.IfcStore model) : IEntityCollection
    {
        private readonly List<PersistEntity> _items = [];
        // Entities by class, so an inverse look-up reads only the relationships that can hold it.
        private readonly Dictionary<Type, List<PersistEntity>> _byType = [];

        public T New<T>(Action<T>? init = null) where T : PersistEntity, new()
        {
            var entity = Add(new T(), _items.Count == 0 ? 1 : _items[_items.Count - 1].EntityLabel + 1);
            // Every new IfcRoot gets a fresh GlobalId, which the caller may replace.
            if (entity is Ifc4.Kernel.IfcRoot root) root.GlobalId = Ifc4.UtilityResource.IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
            init?.Invoke(entity);
            return entity;
        }

        internal T Add<T>(T entity, int label) where T : PersistEntity
        {
            entity.EntityLabel = label;
            entity.Model = model;
            _items.Add(entity);
            if (!_byType.TryGetValue(entity.GetType(), out var same)) _byType.Add(entity.GetType(), same = []);
            same.Add(entity);
            return entity;
        }

        internal IEnumerable<T> OfType<T>() => _byType.Where(entry => typeof(T).IsAssignableFrom(entry.Key)).SelectMany(entry => entry.Value).OfType<T>();

        public IEnumerator<IPersistEntity> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Xbim.Ifc
{
    using Xbim.Common;

    /// <summary>An in-memory IFC4 model, saved as and opened from STEP text (ISO 10303-21).</summary>
    public sealed class IfcStore
    {
        private IfcStore() => Instances = new EntityCollection(this);

        public IEntityCollection Instances { get; }

        public static IfcStore Create() => new();

        public static IfcStore Open(string path)
        {
            var model = new IfcStore();
            Part21.Read(File.ReadAllText(path), (EntityCollection)model.Instances);
            return model;
        }

        public void SaveAs(string path) => File.WriteAllText(path, Part21.Write(Instances, Path.GetFileName(path)));
    }
}
