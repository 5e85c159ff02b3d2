/*
 * Holds an event name and its arguments in two forms: RawEventArgs, which Newtonsoft.Json reads
 * and writes under the EventArgs key, and a JSON-ignored dictionary used for lookups. Only the
 * two-argument constructor and OnDeserialized rebuild the dictionary. After deserialization,
 * OnDeserialized must be called before Get finds anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;

namespace IncidentReporter.JalbeRel.Models
{
    public class Event
    {
        public required string EventName { get; set; }

        [JsonProperty("EventArgs")]
        public List<KeyValuePair<string, object>> RawEventArgs { get; set; } = new List<KeyValuePair<string, object>>();

        [JsonIgnore]
        public Dictionary<string, object> EventArgs { get; private set; } = new Dictionary<string, object>();

        public Event()
        {
        }

        public Event(string eventName, List<KeyValuePair<string, object>> eventArgs)
        {
            EventName = eventName;
            RawEventArgs = eventArgs ?? new List<KeyValuePair<string, object>>();
            ConvertToDictionary();
        }

        private void ConvertToDictionary()
        {
            // ToDictionary throws on duplicate keys, so a list that holds the same key twice fails
            // here.
            EventArgs = RawEventArgs.ToDictionary(
                kvp => kvp.Key,
                kvp => kvp.Value
            );
        }

        public void OnDeserialized()
        {
            ConvertToDictionary();
        }

        public void Add(string key, object value)
        {
            RawEventArgs.Add(new KeyValuePair<string, object>(key, value));
            EventArgs[key] = value;
        }

        public object? this[string key] => Get(key);

        public object? Get(string key)
        {
            return EventArgs.TryGetValue(key, out object? value) ? value : null;
        }

        public T? Get<T>(string key)
        {
            // A pattern match does no numeric conversion, so a boxed long 5 read as int gives 0.
            return Get(key) is T value ? value : default;
        }
    }
}
