namespace App.Pipeline
{
    /// <summary>
    /// Represents a node of a disjoint-set data structure.
    /// </summary>
    internal sealed class Node
    {
        /// <summary>
        /// Represents the value of the node.
        /// </summary>
        private readonly int id;

        /// <summary>
        /// Represents the index of the component of the node.
        /// </summary>
        private int component;

        /// <summary>
        /// Represents the index of the parent node.
        /// </summary>
        private int parent;

        /// <summary>
        /// Represents the size of the node.
        /// </summary>
        private int size;

        /// <summary>
        /// Represents the rank of the node in the tree.
        /// </summary>
        private int rank;

        /// <summary>
        /// Gets the value of the node.
        /// </summary>
        /// <value>An int.</value>
        public int Id()
        {
            return id;
        }

        /// <summary>
        /// Gets the index of the component of the node.
        /// </summary>
        /// <value>An int.</value>
        public int Component()
        {
            return component;
        }

        /// <summary>
        /// Sets the index of the component of the node.
        /// </summary>
        /// <value>An int.</value>
        public void Component(int value)
        {
            component = value;
        }

        /// <summary>
        /// Gets the index of the parent node.
        /// </summary>
        /// <value>An int.</value>
        public int Parent()
        {
            return parent;
        }

        /// <summary>
        /// Sets the index of the parent node.
        /// </summary>
        /// <value>An int.</value>
        public void Parent(int value)
        {
            parent = value;
        }

        /// <summary>
        /// Gets the size of the node.
        /// </summary>
        /// <value>An int.</value>
        public int Size()
        {
            return size;
        }

        /// <summary>
        /// Sets the size of the node.
        /// </summary>
        /// <value>An int.</value>
        public void Size(int value)
        {
            size = value;
        }

        /// <summary>
        /// Gets the rank of the node in the tree.
        /// </summary>
        /// <value>An int.</value>
        public int Rank()
        {
            return rank;
        }

        /// <summary>
        /// Sets the rank of the node in the tree.
        /// </summary>
        /// <value>An int.</value>
        public void Rank(int value)
        {
            rank = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="App.Pipeline.Node"/> class.
        /// </summary>
        /// <param name="value">The value of the node.</param>
        public Node(int value)
        {
            // A new node is its own parent, so it starts out as the root of a set that holds only
            // itself. Set operations treat a node as a root exactly when Id equals Parent.
            id = value;
            this.Parent(value);
            // Size starts at 1 because the new set holds one member. Rank is left at its default
            // of 0, and Component stays 0 until a counting pass numbers the roots.
            this.Size(1);
        }
    }
}
