namespace App.Pipeline
{
    /// <summary>
    /// Represents a disjoint-set data structure, backed by a fixed-size array.
    /// </summary>
    internal class ArrayDisjointSet : IValueSource
    {
        /// <summary>
        /// Represents the nodes that this instance contains.
        /// </summary>
        private Node[] nodes;

        /// <summary>
        /// Initializes a new instance of the <see cref="App.Pipeline.ArrayDisjointSet"/> class.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This constructor initializes the underlying collection
        /// </para>
        /// </remarks>
        public ArrayDisjointSet() : this(4096)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="App.Pipeline.ArrayDisjointSet"/> class, using the specified initial capacity.
        /// </summary>
        /// <param name="capacity">
        /// The initial number of disjoint-sets that the <see cref="App.Pipeline.ArrayDisjointSet"/> can contain.
        /// </param>
        public ArrayDisjointSet(int capacity)
        {
            // The set has a fixed size. Every item passed in must lie in the range 0 to capacity
            // minus 1, or the array access throws IndexOutOfRangeException. With the default
            // capacity of 4096, items 0 to 4095 are valid.
            nodes = new Node[capacity];
        }

        /// <summary>Makes a disjoint-set containing the specified item.</summary>
        /// <param name="value">Specifies the item to contain.</param>
        public void Assign(int value)
        {
            // If the item already exists, the call does nothing, so any union it has joined is
            // kept.
            if (nodes[value] == null)
            {
                Node node = new Node(value);
                nodes[value] = node;
            }
        }

        /// <summary>
        /// Locates and returns the index of the root node of the specified <paramref name="value"/>.
        /// </summary>
        /// <param name="value">Specifies the node.</param>
        /// <returns>The index of the root node.</returns> 
        public int GetValueAt(int value)
        {
            // An item that has never been seen is created on first use as its own root, so callers
            // do not need to call Assign first.
            if (nodes[value] == null)
            {
                nodes[value] = new Node(value);
                return value;
            }
            // The parent chain is walked without changing any links, so repeated finds cost the
            // depth of the tree each time.
            while (value != nodes[value].Parent())
            {
                value = nodes[value].Parent();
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
            if (nodes[value] == null)
            {
                // An item seen for the first time is created here, but the method returns the item
                // itself and not a component number, because no counting pass has numbered it yet.
                nodes[value] = new Node(value);
                return value;
            }
            while (value != nodes[value].Parent())
            {
                value = nodes[value].Parent();
            }
            // The component number is valid only after GetValue has run since the last Store.
            // Before that it is 0 or out of date.
            return nodes[value].Component();
        }

        /// <summary>
        /// Returns the number of disjoint-set of the <see cref="App.Pipeline.ArrayDisjointSet"/>.
        /// </summary>
        /// <returns>
        /// An int.
        /// </returns>
        public int GetValue()
        {
            // Roots are numbered 1, 2, 3 and so on, in ascending order of item. For example, if
            // the roots are items 2, 5 and 9, they get components 1, 2 and 3. Calling this method
            // again renumbers them.
            int count = 0;
            for (int i = 0; i < nodes.Length; i++)
            {
                Node node = nodes[i];
                if (node != null && node.Id() == node.Parent())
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
            // A self-union returns early only when the item already exists. Otherwise it falls
            // through, and the find calls below create the item.
            if (u == v && nodes[u] != null && nodes[v] != null)
            {
                return;
            }
            Node root = nodes[this.GetValueAt(u)];
            Node other = nodes[this.GetValueAt(v)];
            if (root.Id() == other.Id())
            {
                return;
            }
            // The smaller tree is hung under the larger one, which keeps trees shallow. For
            // example, joining a set of size 3 with a set of size 5 gives the root of size 5 a
            // size of 8.
            if (root.Size() < other.Size())
            {
                Node swap = root;
                root = other;
                other = swap;
            }
            other.Parent(root.Id());
            root.Size(root.Size() + other.Size());
            // Rank is kept up to date but never used to choose the new root. Size alone decides
            // that.
            if (root.Rank() == other.Rank())
            {
                root.Rank(root.Rank() + 1);
            }
        }
    }
}
