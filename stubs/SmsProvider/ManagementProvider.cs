// Stand-in for the SMS Provider's client types (ConfigMgr's ManagementProvider), which can't be had here:
// only the members that UpgradeMonitor calls. WqlConnectionManager holds the provider's instances in memory.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.ConfigurationManagement.ManagementProvider
{
    public interface IResultObject : IEnumerable
    {
        IResultObject this[string name] { get; }
        string StringValue { get; }
        int IntegerValue { get; }
        Dictionary<string, IResultObject> EmbeddedProperties { get; }
        IResultObject ExecuteMethod(string methodName, Dictionary<string, object> parameters);
    }

    public interface IQueryProcessor
    {
        IResultObject ExecuteQuery(string query);
    }

    public abstract class ConnectionManagerBase
    {
        public abstract IQueryProcessor QueryProcessor { get; }
        public SmsNamedValuesDictionary NamedValueDictionary { get; } = new SmsNamedValuesDictionary();
        public abstract IResultObject ExecuteMethod(string className, string methodName, Dictionary<string, object> parameters);
    }

    public class SmsNamedValuesDictionary : Dictionary<string, object>
    {
    }

    public enum ClientActionType
    {
        RunScript = 135
    }
}
