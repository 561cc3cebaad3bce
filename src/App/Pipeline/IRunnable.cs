namespace App.Pipeline
{
    /// <summary>
    /// One unit of row or block work, run by ImageSource.RunRowTasks and CellGrid.RunParallel.
    /// </summary>
    internal interface IRunnable
    {
        void Run();
    }
}
