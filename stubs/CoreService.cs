// Stand-in for the portal's core service, which can't be had here: a small working replacement
// that keeps the records as JSON objects by resource name in one data file, and writes them back
// there after every change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CORE.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CORE.Services
{
	public class CoreService
	{
		private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

		private readonly string _file;
		private readonly JObject _data;

		/// <summary>
		/// The data file is a JSON object: each resource name to an array of records.
		/// </summary>
		public CoreService(string dataFile)
		{
			_file = Path.GetFullPath(dataFile);
			_data = JObject.Parse(File.ReadAllText(dataFile));
		}

		/// <summary>
		/// Page PageNumber, counted from 1, of NumberPerPage matches in key order. NumberPerPage 0
		/// gives all of them.
		/// </summary>
		public QueryResultInfo Query(QueryFilterInfo filter)
		{
			var found = Match(filter.ResourceName, filter.Filters);
			if (filter.NumberPerPage > 0)
				found = found.Skip((filter.PageNumber - 1) * filter.NumberPerPage).Take(filter.NumberPerPage);

			return new QueryResultInfo { Data = found.ToArray() };
		}

		public QueryResultInfo Query(string resourceName, List<QueryFieldFilterInfo> filters)
		{
			return new QueryResultInfo { Data = Match(resourceName, filters).ToArray() };
		}

		public T FirstOrDefault<T>(string resourceName, List<QueryFieldFilterInfo> filters)
		{
			var record = Match(resourceName, filters).FirstOrDefault();

			return record == null ? default : record.ToObject<T>();
		}

		public T Get<T>(string resourceName, string key)
		{
			return FirstOrDefault<T>(resourceName, new List<QueryFieldFilterInfo> { QueryFieldFilterInfo.EqualsValue("Key", key) });
		}

		/// <summary>
		/// Stores the entity under its Key in place of the record with that key. An empty Key gets a
		/// new unique key and an empty Id a new Guid. Returns what was stored.
		/// </summary>
		public T Upsert<T>(string resourceName, T entity, bool journal)
		{
			var record = JObject.FromObject(entity, Serializer);
			if (string.IsNullOrEmpty((string)record["Key"]))
				record["Key"] = Guid.NewGuid().ToString("N").ToUpperInvariant();
			if (record["Id"] != null && (Guid)record["Id"] == Guid.Empty)
				record["Id"] = Guid.NewGuid();

			Remove(resourceName, (string)record["Key"]);
			Records(resourceName).Add(record);
			Save();

			return record.ToObject<T>();
		}

		public T EntityUpdate<T>(string resourceName, T entity)
		{
			return Upsert(resourceName, entity, true);
		}

		public void Delete(string resourceName, string key)
		{
			Remove(resourceName, key);
			Save();
		}

		private void Remove(string resourceName, string key)
		{
			foreach (var record in Match(resourceName, new List<QueryFieldFilterInfo> { QueryFieldFilterInfo.EqualsValue("Key", key) }).ToList())
				record.Remove();
		}

		private JArray Records(string resourceName)
		{
			if (!(_data[resourceName] is JArray records))
				_data[resourceName] = records = new JArray();

			return records;
		}

		private IEnumerable<JObject> Match(string resourceName, List<QueryFieldFilterInfo> filters)
		{
			return Records(resourceName).Children<JObject>()
				.Where(record => filters.All(filter => Matches(record[filter.FieldName], filter)))
				.OrderBy(record => (string)record["Key"], StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Strings compare case-insensitively, an enum compares as its number, and a null value
		/// equals a null or missing field.
		/// </summary>
		private static bool Matches(JToken field, QueryFieldFilterInfo filter)
		{
			bool isNull = field == null || field.Type == JTokenType.Null;
			if (filter.Operator == FilterOperator.IsNotNull)
				return !isNull;

			var value = filter.Value is Enum ? Convert.ToInt64(filter.Value) : filter.Value;
			if (isNull || value == null)
				return isNull && value == null && filter.Operator == FilterOperator.EqualsValue;

			int compared = value is string text
				? string.Compare((string)field, text, StringComparison.OrdinalIgnoreCase)
				: ((JValue)field).CompareTo(new JValue(value));

			return filter.Operator == FilterOperator.EqualsValue ? compared == 0 : compared >= 0;
		}

		private void Save()
		{
			File.WriteAllText(_file, _data.ToString(Formatting.Indented));
		}
	}
}
