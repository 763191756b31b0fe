// Stand-in for IBatisNet.Common: the data source the mapper connects through, and the framework's
// exception type.
using System;

namespace IBatisNet.Common
{
    public interface IDataSource
    {
        string Name { get; set; }
        string ConnectionString { get; set; }
    }

    public class DataSource : IDataSource
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }
    }
}

namespace IBatisNet.Common.Exceptions
{
    public class IBatisNetException : ApplicationException
    {
        public IBatisNetException(string message) : base(message) { }

        public IBatisNetException(string message, Exception inner) : base(message, inner) { }
    }
}
