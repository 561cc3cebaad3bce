namespace App.Pipeline
{
    /// <summary>
    /// The disjoint-set operations ComponentLabeler uses to join blob labels.
    /// </summary>
    internal interface IValueSource
    {
        /// <summary>Makes a set holding only <paramref name="value"/>.</summary>
        void Assign(int value);

        /// <summary>Returns the root item of the set holding <paramref name="value"/>.</summary>
        int GetValueAt(int value);

        /// <summary>Returns the component number of the set holding <paramref name="value"/>.</summary>
        int Lookup(int value);

        /// <summary>Numbers the sets and returns how many there are.</summary>
        int GetValue();

        /// <summary>Joins the sets holding <paramref name="u"/> and <paramref name="v"/>.</summary>
        void Store(int u, int v);
    }
}
