// Stand-in for the engineering host's object model base: every persisted model object derives from
// EngineeringObject (see StandInStore.cs for the persistence and the recipe to extend the model).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Siemens.Engineering
{
    [Serializable]
    public abstract partial class EngineeringObject
    {
        // Persisted with the object, so a loaded tree keeps its parents.
        internal EngineeringObject Owner;
        internal List<object> Services = new List<object>();

        public T GetService<T>() where T : class
        {
            return Services.OfType<T>().FirstOrDefault() ?? (T)OptionService(typeof(T));
        }

        internal Project OwningProject
        {
            get
            {
                var current = this;
                while (current != null && !(current is Project)) current = current.Owner;
                return (Project)current;
            }
        }

        /// <summary>Called after every change: the project becomes modified and its portal session is stored.</summary>
        internal void Changed()
        {
            var project = OwningProject;
            if (project == null) return;
            project.IsModified = true;
            project.Session?.Persist();
        }
    }

    /// <summary>A view over a child list its owner keeps; compositions themselves are not stored.</summary>
    public abstract class Composition<T> : IEnumerable<T> where T : EngineeringObject
    {
        internal readonly EngineeringObject Owner;
        internal readonly List<T> Items;

        internal Composition(EngineeringObject owner, List<T> items)
        {
            Owner = owner;
            Items = items;
        }

        public int Count => Items.Count;

        public T this[int index] => Items[index];

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal T Add(T item)
        {
            item.Owner = Owner;
            Items.Add(item);
            Owner.Changed();
            return item;
        }
    }
}
