namespace System.Data.Linq
{
    /// <summary>Placeholder of LINQ to SQL's version column type.</summary>
    public sealed class Binary
    {
    }
}

namespace System.Data.Linq.Mapping
{
    public enum UpdateCheck
    {
        Never = 1
    }

    /// <summary>Placeholder of LINQ to SQL's table mapping; only carries what the models set.</summary>
    public sealed class TableAttribute : Attribute
    {
        public string Name { get; set; }
    }

    /// <summary>Placeholder of LINQ to SQL's column mapping; only carries what the models set.</summary>
    public sealed class ColumnAttribute : Attribute
    {
        public string Name { get; set; }
        public string DbType { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsDbGenerated { get; set; }
        public bool IsVersion { get; set; }
        public bool CanBeNull { get; set; }
        public UpdateCheck UpdateCheck { get; set; }
    }
}
