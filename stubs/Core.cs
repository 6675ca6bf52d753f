// Stand-in for the maker's CORE library, which can't be had here: the enum, record, query, file
// and logging types the plug-in uses, with only the members it calls.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CORE.Enums
{
	public enum PortalStatus
	{
		Active
		,
		Inactive
	}
}

namespace CORE.Organizations
{
	public class FacilityInfo
	{
		public string Key { get; set; }
		public string State { get; set; }
		public CORE.Enums.PortalStatus InternalStatus { get; set; }
	}
}

namespace CORE.Repositories
{
	public class QueryFilterInfo
	{
		public string ResourceName { get; set; }
		public int NumberPerPage { get; set; }
		public int PageNumber { get; set; }
		public bool UseFacilityAccess { get; set; }
		public bool UseHotDate { get; set; }
		public List<QueryFieldFilterInfo> Filters { get; set; } = new List<QueryFieldFilterInfo>();
	}

	public enum FilterOperator
	{
		EqualsValue
		,
		GreaterThanOrEqualsValue
		,
		IsNotNull
	}

	public class QueryFieldFilterInfo
	{
		public string FieldName { get; set; }
		public FilterOperator Operator { get; set; }
		public object Value { get; set; }

		public static QueryFieldFilterInfo IsNotNull(string fieldName)
		{
			return new QueryFieldFilterInfo { FieldName = fieldName, Operator = FilterOperator.IsNotNull };
		}

		public static QueryFieldFilterInfo EqualsValue(string fieldName, object value)
		{
			return new QueryFieldFilterInfo { FieldName = fieldName, Operator = FilterOperator.EqualsValue, Value = value };
		}

		public static QueryFieldFilterInfo GreaterThanOrEqualsValue(string fieldName, object value)
		{
			return new QueryFieldFilterInfo { FieldName = fieldName, Operator = FilterOperator.GreaterThanOrEqualsValue, Value = value };
		}
	}

	public class QueryResultInfo
	{
		public JObject[] Data { get; set; }
	}
}

namespace CORE.Serializing
{
	public static class FileStorage
	{
		/// <summary>
		/// The default of T when the file is missing or can't be read.
		/// </summary>
		public static T LoadFromFile<T>(string file)
		{
			try
			{
				return JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException)
			{
				return default;
			}
		}

		public static void DumpToFile(string file, object value)
		{
			File.WriteAllText(file, JsonConvert.SerializeObject(value, Formatting.Indented));
		}

		public static T CloneAs<T>(object value)
		{
			return JToken.FromObject(value).ToObject<T>();
		}

		public static T CloneArrayAs<T>(object values)
		{
			return CloneAs<T>(values);
		}
	}
}

namespace CORE.Logging
{
	public class EventLogger
	{
		public void LogEvent(string message)
		{
			Console.WriteLine(message);
		}
	}
}
