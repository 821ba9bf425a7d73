// Stand-in for the SMS Provider's WQL connection, which can't be had here: a site held in memory.
// It answers simple WQL queries over the instances it holds and carries out the provider methods
// that UpgradeMonitor calls on them; any other method throws, as the provider does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine
{
    public class WqlConnectionManager : ConnectionManagerBase, IQueryProcessor
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Only conditions of the form name = 'text' or name LIKE 'text' joined by AND are
        /// understood here, and every value is compared as a case-insensitive string, so a WHERE
        /// that uses OR, NOT, an unquoted number or an operator such as &lt; makes Find throw
        /// ArgumentException, whereas WQL accepts all of these.
        /// </summary>
        private static readonly Regex Condition = new Regex(@"\G(?:^|\s+AND\s+)(\w+)\s*(=|LIKE)\s*'((?:[^'\\]|\\.)*)'", RegexOptions.IgnoreCase);
        private readonly List<ResultObject> instances = new List<ResultObject>();

        public override IQueryProcessor QueryProcessor => this;

        public IResultObject AddInstance(string className, Dictionary<string, object> properties, Dictionary<string, Dictionary<string, object>> embeddedProperties = null)
        {
            var instance = new ResultObject(className, properties);
            foreach (var embedded in embeddedProperties ?? new Dictionary<string, Dictionary<string, object>>())
                instance.EmbeddedProperties[embedded.Key] = new ResultObject("SMS_EmbeddedProperty", embedded.Value);
            instances.Add(instance);
            return instance;
        }

        public IResultObject ExecuteQuery(string query) => new ResultObject { Results = Find(query) };

        private List<ResultObject> Find(string query)
        {
            var select = Select.Match(query);
            var where = select.Groups[2].Value;
            var conditions = new List<Func<ResultObject, bool>>();
            var end = 0;
            for (var m = Condition.Match(where); m.Success; m = m.NextMatch())
            {
                var value = Regex.Escape(Regex.Replace(m.Groups[3].Value, @"\\(.)", "$1"));
                // For LIKE, only % and _ become wildcards here, because Regex.Escape has already
                // made brackets literal, so a WQL range such as [a-c] matches only its own text,
                // unlike in WQL.
                var pattern = "^" + (m.Groups[2].Value == "=" ? value : value.Replace("%", ".*").Replace("_", ".")) + "$";
                var name = m.Groups[1].Value;
                conditions.Add(i => Regex.IsMatch(Format(i.Get(name)), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline));
                end = m.Index + m.Length;
            }
            if (!select.Success || end != where.Length)
                throw new ArgumentException("Invalid query: " + query);
            var className = select.Groups[1].Value;
            return instances.Where(i => string.Equals(i.ClassName, className, StringComparison.OrdinalIgnoreCase) && conditions.All(c => c(i))).ToList();
        }

        public override IResultObject ExecuteMethod(string className, string methodName, Dictionary<string, object> parameters)
        {
            switch (className + "." + methodName)
            {
                case "SMS_Scripts.CreateScripts":
                    var script = new ResultObject(className, parameters);
                    using (var sha = SHA256.Create())
                        script.Properties["ScriptHash"] = BitConverter.ToString(sha.ComputeHash(Convert.FromBase64String((string)parameters["Script"]))).Replace("-", "");
                    script.Properties["ApprovalState"] = 0;
                    instances.Add(script);
                    return ResultObject.Return(0);
                case "SMS_StatusMessage.DeleteByQuery":
                    return Delete(Find((string)parameters["WQLSelect"]));
                case "SMS_StatusMessage.DeleteByID":
                    var ids = ((IEnumerable)parameters["RecordIDs"]).Cast<object>().Select(Convert.ToInt64).ToList();
                    return Delete(Find("SELECT * FROM SMS_StatMsgWithInsStrings").Where(i => ids.Contains(Convert.ToInt64(i.Get("RecordID")))).ToList());
                case "SMS_ClientOperation.InitiateClientOperationEx":
                    instances.Add(new ResultObject("SMS_ClientOperation", parameters));
                    return ResultObject.Return(0);
            }
            throw new InvalidOperationException("Unknown method " + className + "." + methodName);
        }

        private IResultObject Delete(List<ResultObject> found)
        {
            instances.RemoveAll(found.Contains);
            return ResultObject.Return(found.Count);
        }

        private static string Format(object value)
        {
            return value is Array array ? string.Join(",", array.Cast<object>()) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // One class for the three things the provider hands back: an instance, a query's results and a property's value.
        private class ResultObject : IResultObject
        {
            internal string ClassName;
            internal Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            internal List<ResultObject> Results = new List<ResultObject>();
            private object value;

            internal ResultObject()
            {
            }

            internal ResultObject(string className, Dictionary<string, object> properties)
            {
                ClassName = className;
                foreach (var property in properties)
                    Properties[property.Key] = property.Value;
            }

            internal static ResultObject Return(int count) => new ResultObject("__PARAMETERS", new Dictionary<string, object> { ["ReturnValue"] = count });

            internal object Get(string name) => Properties.TryGetValue(name, out var found) ? found : null;

            public IResultObject this[string name] => new ResultObject { value = Properties[name] };

            public string StringValue => Format(value);

            public int IntegerValue => Convert.ToInt32(value, CultureInfo.InvariantCulture);

            public Dictionary<string, IResultObject> EmbeddedProperties { get; } = new Dictionary<string, IResultObject>();

            public IResultObject ExecuteMethod(string methodName, Dictionary<string, object> parameters)
            {
                if (ClassName != "SMS_Scripts" || methodName != "UpdateApprovalState")
                    throw new InvalidOperationException("Unknown method " + ClassName + "." + methodName);
                foreach (var name in new[] { "ApprovalState", "Approver", "Comment" })
                    if (parameters.TryGetValue(name, out var given))
                        Properties[name] = given;
                return Return(0);
            }

            public IEnumerator GetEnumerator() => Results.GetEnumerator();
        }
    }
}
