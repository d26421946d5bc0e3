// Stand-in for System.Data.SqlServerCe (SQL Server Compact). Not the real library: it holds only
// the exception type RalriRix catches. The database engine itself is a host component that LINQ
// to SQL loads on Windows; it is not part of this stand-in.

using System.Data.Common;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// An error reported by the SQL Server Compact engine.
    /// </summary>
    public class SqlCeException : DbException
    {
    }
}
