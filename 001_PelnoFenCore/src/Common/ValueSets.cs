/*
 * Provides immutable set and list wrappers with value equality. Each change copies the contents
 * into a new instance, and a change that alters nothing returns the same instance. Both types hash
 * lazily and cache the hash, which stays valid because the wrapped collection is never mutated
 * after construction. ValueSet hashes without regard to order and ValueList hashes in order. Of
 * returns an empty input as the shared Empty instance, and so does ValueSet.Remove.
 */
namespace PelnoFen.Core.Common
{
    /// Semantika promjene (Add/Remove vraća novu vrijednost, original ostaje nedirnut)
    public sealed class ValueSet<T> : IReadOnlySet<T>, IEquatable<ValueSet<T>>
    {
        public static readonly ValueSet<T> Empty = new(new HashSet<T>());

        /// <summary>
        /// Never modified after construction; every change works on a copy.
        /// </summary>
        private readonly HashSet<T> _items;
        private int? _hash;

        private ValueSet(HashSet<T> items) => _items = items;

        /// Postojeći ValueSet vraća se bez kopiranja.
        public static ValueSet<T> Of(IEnumerable<T> items)
            => items is ValueSet<T> typed ? typed : Wrap(new HashSet<T>(items));

        /// <summary>
        /// An empty result is replaced by Empty, so any empty ValueSet reached through Of or Remove
        /// is that one instance.
        /// </summary>
        private static ValueSet<T> Wrap(HashSet<T> set) => set.Count == 0 ? Empty : new ValueSet<T>(set);

        public ValueSet<T> Add(T item)
        {
            if (_items.Contains(item)) return this;
            // The copy is taken before adding, so the original set and its cached hash stay
            // untouched.
            var next = new HashSet<T>(_items) { item };
            return new ValueSet<T>(next);
        }

        public ValueSet<T> Remove(T item)
        {
            if (!_items.Contains(item)) return this;
            var next = new HashSet<T>(_items);
            next.Remove(item);
            return Wrap(next);
        }

        public ValueSet<T> Union(IEnumerable<T> other)
        {
            var next = new HashSet<T>(_items);
            next.UnionWith(other);
            // An unchanged count means other added nothing new. For example, {1,2} united with {2}
            // returns this same instance.
            return next.Count == _items.Count ? this : new ValueSet<T>(next);
        }

        public int Count => _items.Count;
        public bool IsEmpty => _items.Count == 0;   // kolekcijski pattern: `is { IsEmpty: true }`, `{ IsEmpty: false }`

        public bool Contains(T item) => _items.Contains(item);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public bool IsProperSubsetOf(IEnumerable<T> other) => _items.IsProperSubsetOf(other);
        public bool IsProperSupersetOf(IEnumerable<T> other) => _items.IsProperSupersetOf(other);
        public bool IsSubsetOf(IEnumerable<T> other) => _items.IsSubsetOf(other);
        public bool IsSupersetOf(IEnumerable<T> other) => _items.IsSupersetOf(other);
        public bool Overlaps(IEnumerable<T> other) => _items.Overlaps(other);
        public bool SetEquals(IEnumerable<T> other) => _items.SetEquals(other);

        /// <summary>
        /// Count and the cached hashes reject most unequal sets cheaply before the full SetEquals
        /// check.
        /// </summary>
        public bool Equals(ValueSet<T>? other)
            => other is not null && (ReferenceEquals(this, other) ||
               (other.Count == Count && GetHashCode() == other.GetHashCode() && _items.SetEquals(other._items)));

        public override bool Equals(object? obj) => obj is ValueSet<T> other && Equals(other);

        /// Svejedno je kojim redom (XOR); rezultat se pamti.
        public override int GetHashCode()
        {
            if (_hash is { } cached) return cached;
            var h = 0;
            // XOR ignores order, so {1,2} and {2,1} hash the same. A null element contributes 0.
            foreach (var item in _items) h ^= item is null ? 0 : EqualityComparer<T>.Default.GetHashCode(item);
            _hash = h;
            return h;
        }

        public override string ToString() => "[" + string.Join(", ", _items) + "]"; // logs
    }

    /// Isto što i ValueSet, ali s poretkom
    public sealed class ValueList<T> : IReadOnlyList<T>, IEquatable<ValueList<T>>
    {
        public static readonly ValueList<T> Empty = new(System.Array.Empty<T>());

        private readonly T[] _items;
        private int? _hash;

        private ValueList(T[] items) => _items = items;

        public static ValueList<T> Of(IEnumerable<T> items)
        {
            // An existing ValueList is returned as is. Any other input is copied with ToArray, so
            // later changes to the source do not reach this list.
            if (items is ValueList<T> typed) return typed;
            var array = items.ToArray();
            return array.Length == 0 ? Empty : new ValueList<T>(array);
        }

        public T this[int index] => _items[index];
        public int Count => _items.Length;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();

        public bool Equals(ValueList<T>? other)
            => other is not null && (ReferenceEquals(this, other) || _items.AsSpan().SequenceEqual(other._items));

        public override bool Equals(object? obj) => obj is ValueList<T> other && Equals(other);

        /// Poredak je bitan, pa se koristi HashCode; rezultat se pamti.
        public override int GetHashCode()
        {
            if (_hash is { } cached) return cached;
            var h = new HashCode();
            // HashCode.Add depends on order, so reordered lists usually hash differently.
            foreach (var item in _items) h.Add(item);
            var result = h.ToHashCode();
            _hash = result;
            return result;
        }

        public override string ToString() => "[" + string.Join(", ", _items) + "]"; // logs
    }
}
