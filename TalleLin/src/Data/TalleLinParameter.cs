/*
 * Holds a parameter's name, its value and an optional explicit DbType; when no type has been set,
 * DbType is inferred from the current value every time it is read. The name is kept as given, and
 * BareName strips one leading prefix character.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace TalleLin.Data;

/// <summary>Represents a named TalleLin command parameter.</summary>
public sealed class TalleLinParameter : DbParameter {
	private DbType? _dbType;
	private object? _value;
	private string _name = string.Empty;

	public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
	public override string SourceColumn { get; [param: AllowNull] set; } = string.Empty;

	public TalleLinParameter() { }

	public TalleLinParameter(string parameterName, object? value) {
		ParameterName = parameterName;
		_value = value;
	}

	public TalleLinParameter(string parameterName, DbType dbType) {
		ParameterName = parameterName;
		_dbType = dbType;
	}

	public override DbType DbType {
		// Inference runs on every read, so changing Value changes the reported type until a type
		// is set explicitly; ResetDbType returns to inference.
		get => _dbType ?? InferDbType(_value);
		set => _dbType = value;
	}

	public override bool IsNullable { get; set; }

	public override string ParameterName {
		get => _name;
		// Null is stored as empty, so _name is never null.
		[param: AllowNull] set => _name = value ?? string.Empty;
	}

	public override int Size { get; set; }
	public override bool SourceColumnNullMapping { get; set; }

	/// <summary>Gets or sets the parameter value.</summary>
	public override object? Value {
		get => _value;
		set => _value = value;
	}

	public override void ResetDbType() => _dbType = null;

	internal string BareName => TrimPrefix(_name);

	/// <summary>Removes one leading TalleLin parameter prefix.</summary>
	internal static string TrimPrefix(string name)
		=> name.Length > 0 && name[0] is '@' or '$' or ':' ? name[1..] : name;

	/// <summary>
	/// Unsigned types map to the next wider signed type (uint to Int64, ushort to Int32); null and
	/// any unlisted type, such as char, report String.
	/// </summary>
	private static DbType InferDbType(object? value) => value switch {
		long or ulong or uint => DbType.Int64,
		int or ushort => DbType.Int32,
		short or byte or sbyte => DbType.Int16,
		double => DbType.Double,
		float => DbType.Single,
		decimal => DbType.Decimal,
		bool => DbType.Boolean,
		byte[] => DbType.Binary,
		DateTime or DateTimeOffset => DbType.DateTime,
		DateOnly => DbType.Date,
		Guid => DbType.Guid,
		_ => DbType.String,
	};
}
