/*
 * Turns caller-supplied .NET values into engine values, either one at a time or from an object's
 * public properties. Every route goes through one strict switch, so a type it does not list raises
 * an error instead of being coerced.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using TalleLin.Catalog;
using TalleLin.Data;
using TalleLin.Execution;
using TalleLin.Execution.Dml;
using TalleLin.Planning.Logical;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Transactions;

namespace TalleLin.Engine;

/// <summary>
/// Converts values bound by a caller into engine values.
/// </summary>
internal static class ParameterValues
{
	/// <summary>
	/// Maps one .NET value to an <see cref="DravonixValue"/>. This is the single rule for what a bound
	/// value means, used both for the named dictionary and for positional arguments, and it is
	/// strict: a type with no sensible mapping is an error, never a silent coercion.
	/// </summary>
	public static DravonixValue FromObject(object? value)
	{
		// Integer types widen to a 64-bit integer, and a ulong is accepted only up to
		// long.MaxValue; ulong.MaxValue falls through to the unsupported-type error. A float
		// widens to double, a char becomes one-character text, and a DateTimeOffset is stored as
		// its UTC time, so its offset is lost.
		return value switch
		{
			null or DBNull => DravonixValue.Null,
			DravonixValue v => v,
			long v => DravonixValue.FromInt64(v),
			int v => DravonixValue.FromInt64(v),
			short v => DravonixValue.FromInt64(v),
			byte v => DravonixValue.FromInt64(v),
			sbyte v => DravonixValue.FromInt64(v),
			ushort v => DravonixValue.FromInt64(v),
			uint v => DravonixValue.FromInt64(v),
			ulong v when v <= long.MaxValue => DravonixValue.FromInt64((long)v),
			double v => DravonixValue.FromDouble(v),
			float v => DravonixValue.FromDouble(v),
			decimal v => DravonixValue.FromDecimal(v),
			bool v => DravonixValue.FromBoolean(v),
			string v => DravonixValue.FromText(v),
			char v => DravonixValue.FromText(v.ToString()),
			byte[] v => DravonixValue.FromBlob(v),
			DateTime v => DravonixValue.FromDateTime(v),
			DateTimeOffset v => DravonixValue.FromDateTime(v.UtcDateTime),
			DateOnly v => DravonixValue.FromDate(v),
			Guid v => DravonixValue.FromGuid(v),
			Enum v => DravonixValue.FromInt64(Convert.ToInt64(v, CultureInfo.InvariantCulture)),
			_ => throw EngineException.General(EngineMessages.ParameterTypeUnsupported, value.GetType().Name),
		};
	}

	/// <summary>
	/// Builds a named-parameter dictionary from an object's public properties: a property
	/// <c>OrderId</c> serves a <c>@OrderId</c>. Indexers are skipped, and each value goes through
	/// <see cref="FromObject"/>.
	/// </summary>
	public static Dictionary<string, DravonixValue> FromProperties<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>(T parameters)
	{
		// Keys ignore case, so a @orderid parameter finds a property named OrderId.
		var values = new Dictionary<string, DravonixValue>(StringComparer.OrdinalIgnoreCase);
		// A null object yields an empty set rather than an error.
		if (parameters is null)
			return values;

		foreach (var property in typeof(T).GetProperties())
		{
			// An indexer cannot be read without index arguments, so it is skipped.
			if (property.GetIndexParameters().Length > 0)
				continue;

			// Each value passes through FromObject, so an unsupported property type fails the
			// whole call.
			values[property.Name] = FromObject(property.GetValue(parameters));
		}
		return values;
	}
}
