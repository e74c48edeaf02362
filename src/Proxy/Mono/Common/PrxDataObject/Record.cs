namespace Proxy.Mono.Common.PrxDataObject {
    using System.Collections.Generic;

    /// <summary>
    /// One row of a schema, such as ProxyDataObject.ClipboardErrorSchema: values by field index.
    /// </summary>
    public class Record {
        private readonly Dictionary<int, object> fields_ = new Dictionary<int, object>();

        public void AddField(int index, object value) {
            fields_[index] = value;
        }

        public object this[int index] => fields_.TryGetValue(index, out var value) ? value : null;
    }
}
