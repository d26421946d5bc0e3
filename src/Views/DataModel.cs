namespace RalriRix.Views
{
    /// <summary>
    /// Hands two objects to one DataContext, so bindings reach both as Item1 and Item2.
    /// </summary>
    public class DataModel<T1, T2>
    {
        public T1 Item1 { get; private set; }
        public T2 Item2 { get; private set; }

        public DataModel(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }
    }
}
