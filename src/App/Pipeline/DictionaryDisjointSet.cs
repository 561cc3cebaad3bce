using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace App.Pipeline
{
    /// <summary>
    /// Represents a disjoint-set data structure, backed by a dictionary.
    /// </summary>
    internal class DictionaryDisjointSet : IValueSource
    {
        /// <summary>
        /// Represents a collection of disjoint-sets that this instance contains.
        /// </summary>
        private Dictionary<int, Node> nodes;

        /// <summary>Gets a collection of disjoint-sets that this instance contains.</summary>
        /// <returns>An ICollection.</returns>
        public ICollection<Node> Nodes()
        {
            // This returns the live value collection of the dictionary. Changes made to the set
            // later show up in it.
            return nodes.Values;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="App.Pipeline.DictionaryDisjointSet"/> class.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This constructor initializes the underlying collection
        /// </para>
        /// </remarks>
        public DictionaryDisjointSet() : this(4096)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="App.Pipeline.DictionaryDisjointSet"/> class, using the specified initial capacity.
        /// </summary>
        /// <param name="capacity">
        /// The initial number of disjoint-sets that the <see cref="App.Pipeline.DictionaryDisjointSet"/> can contain.
        /// </param>
        public DictionaryDisjointSet(int capacity)
        {
            // The capacity is only a starting size. Unlike the array-backed set, any integer can
            // be an item, including negative ones.
            nodes = new Dictionary<int, Node>(capacity);
        }

        /// <summary>Makes a disjoint-set containing the specified item.</summary>
        /// <param name="value">Specifies the item to contain.</param>
        public void Assign(int value)
        {
            // Assigning an item that already exists does nothing, so any union it has joined stays
            // in place.
            if (!nodes.ContainsKey(value))
            {
                Node node = new Node(value);
                nodes.Add(value, node);
            }
        }

        /// <summary>
        /// Locates and returns the index of the root node of the specified <paramref name="value"/>.
        /// </summary>
        /// <param name="value">Specifies the node.</param>
        /// <returns>The index of the root node.</returns> 
        public int GetValueAt(int value)
        {
            Node node;
            // An item that has never been seen is added on first lookup as its own root. So a find
            // can change the set, and it must not run while Nodes is being enumerated.
            if (!nodes.TryGetValue(value, out node))
            {
                nodes.Add(value, new Node(value));
                return value;
            }
            // Each step follows the parent link of the current node, and no path is shortened
            // along the way.
            while (value != node.Parent())
            {
                value = node.Parent();
                node = nodes[value];
            }
            return value;
        }

        /// <summary>
        /// Locates the root node of the specified <paramref name="value"/> and returns its component index.
        /// </summary>
        /// <param name="value">Specifies the node.</param>
        /// <returns>The component index of the root node.</returns> 
        public int Lookup(int value)
        {
            Node node;
            if (!nodes.TryGetValue(value, out node))
            {
                // An item seen for the first time is created here, but the method returns the item
                // itself and not a component number, because it has not been numbered yet.
                nodes.Add(value, new Node(value));
                return value;
            }
            while (value != node.Parent())
            {
                value = node.Parent();
                node = nodes[value];
            }
            // The component number is current only after GetValue has run following the last
            // Store.
            return node.Component();
        }

        /// <summary>
        /// Returns the number of disjoint-set of the <see cref="App.Pipeline.DictionaryDisjointSet"/>.
        /// </summary>
        /// <returns>
        /// An int.
        /// </returns>
        public int GetValue()
        {
            int count = 0;
            // Component numbers follow the dictionary's enumeration order, which is not sorted by
            // item. Calling this method again can number the same roots differently.
            foreach (Node node in nodes.Values)
            {
                if (node.Id() == node.Parent())
                {
                    count++;
                    node.Component(count);
                }
            }
            return count;
        }

        /// <summary>
        /// Joins the specified items under a same disjoint-set.
        /// </summary>
        /// <param name="u">Specifies the first item.</param>
        /// <param name="v">Specifies the second item.</param>
        public void Store(int u, int v)
        {
            // A self-union on an item that does not exist yet falls through, so the item is
            // created as a single-member set.
            if (u == v && nodes.ContainsKey(u) && nodes.ContainsKey(v))
            {
                return;
            }
            Node root = nodes[this.GetValueAt(u)];
            Node other = nodes[this.GetValueAt(v)];
            if (root.Id() == other.Id())
            {
                return;
            }
            // The root of the smaller set is attached under the root of the larger set. The sizes
            // add up, so sets of size 2 and 4 give a root of size 6.
            if (root.Size() < other.Size())
            {
                Node swap = root;
                root = other;
                other = swap;
            }
            other.Parent(root.Id());
            root.Size(root.Size() + other.Size());
            if (root.Rank() == other.Rank())
            {
                root.Rank(root.Rank() + 1);
            }
        }

        /// <summary>
        /// Adds the specified nodes to this instance.
        /// </summary>
        /// <param name="items">Specifies the nodes to add.</param>
        public void AddNodes(ICollection<Node> items)
        {
            // Nodes keep the Parent links they already have. A node whose parent is not also added
            // here will cause KeyNotFoundException on a later find. Adding an item that already
            // exists throws ArgumentException.
            foreach (Node node in items)
            {
                nodes.Add(node.Id(), node);
            }
        }
    }
}
