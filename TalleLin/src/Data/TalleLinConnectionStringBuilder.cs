/*
 * Stores connection-string keywords under one canonical spelling and checks each value as it is
 * stored, so the string holds only normalized text. The indexer, ContainsKey, Remove,
 * ShouldSerialize and TryGetValue all resolve the keyword through one synonym table that is built
 * once from KnownKeys. An unknown keyword throws on get or set, but the query methods return false
 * for it. Setting null removes the key. Typed properties parse the stored text again and fall back
 * to a default when the key is absent.
 */
using System.Collections;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using TalleLin.Resources;

namespace TalleLin.Data;

/// <summary>Builds and validates TalleLin connection strings with ADO.NET synonyms.</summary>
public sealed class TalleLinConnectionStringBuilder : DbConnectionStringBuilder {
	private const string DataSourceKey = "Data Source";
	private const string ModeKey = "Mode";
	private const string CacheKey = "Cache";
	private const string PasswordKey = "Password";
	private const string CacheSizeKey = "Cache Size";
	private const string DefaultTimeoutKey = "Default Timeout";
	private const string SynchronousKey = "Synchronous";
	private const string ForeignKeysKey = "Foreign Keys";
	private const string MmapSizeKey = "Mmap Size";
	private const string SlowQueryMsKey = "Slow Query Ms";

	/// <summary>
	/// Must stay above Synonyms, because static initializers run in textual order and
	/// CreateSynonyms iterates this array; declared later, it would still be null at that point.
	/// </summary>
	private static readonly string[] KnownKeys = [
		DataSourceKey, ModeKey, CacheKey, PasswordKey, CacheSizeKey, DefaultTimeoutKey,
		SynchronousKey, ForeignKeysKey, MmapSizeKey, SlowQueryMsKey];

	private static readonly Dictionary<string, string> Synonyms = CreateSynonyms();

	public const int DefaultCacheSize = 2000;
	public const int DefaultTimeoutSeconds = 30;
	public const int DefaultSlowQueryMs = 500;

	public TalleLinConnectionStringBuilder() {}

	public TalleLinConnectionStringBuilder(string connectionString) {
		ConnectionString = connectionString;
	}

	public string DataSource {
		get => GetString(DataSourceKey) ?? string.Empty;
		set => this[DataSourceKey] = value;
	}

	public TalleLinOpenMode Mode {
		// An absent key yields ReadWriteCreate without storing it, so the default never shows up
		// in ConnectionString.
		get => GetEnum(ModeKey, TalleLinOpenMode.ReadWriteCreate);
		set => this[ModeKey] = value;
	}

	public TalleLinCacheMode Cache {
		get => GetEnum(CacheKey, TalleLinCacheMode.Private);
		set => this[CacheKey] = value;
	}

	public string? Password {
		get => GetString(PasswordKey);
		set => this[PasswordKey] = value;
	}

	public int CacheSize {
		get => GetInt(CacheSizeKey, DefaultCacheSize);
		set => this[CacheSizeKey] = value;
	}

	public int DefaultTimeout {
		get => GetInt(DefaultTimeoutKey, DefaultTimeoutSeconds);
		set => this[DefaultTimeoutKey] = value;
	}

	public TalleLinSynchronousMode Synchronous {
		get => GetEnum(SynchronousKey, TalleLinSynchronousMode.Full);
		set => this[SynchronousKey] = value;
	}

	public bool ForeignKeys {
		get => GetBool(ForeignKeysKey, true);
		set => this[ForeignKeysKey] = value;
	}

	/// <summary>
	/// Validate accepts only zero for this key, so a stored value is always "0" or absent.
	/// </summary>
	public long MmapSize {
		get => GetInt(MmapSizeKey, 0);
		set => this[MmapSizeKey] = value;
	}

	public int SlowQueryMs {
		get => GetInt(SlowQueryMsKey, DefaultSlowQueryMs);
		set => this[SlowQueryMsKey] = value;
	}

	/// <summary>
	/// Both accessors normalize first, so an unknown keyword throws from Normalize instead of
	/// reaching the base lookup.
	/// </summary>
	public override object this[string keyword] {
		get => base[Normalize(keyword)];
		[param: AllowNull]
		set {
			string key = Normalize(keyword);
			// Null means "unset": the pair is dropped from ConnectionString rather than stored as
			// empty.
			if (value == null) {
				Remove(key);
				return;
			}
			// What is stored is Validate's canonical text, not the caller's object; for example,
			// ForeignKeys set to "yes" is stored as "True", and Cache Size " 0100 " is stored as
			// "100".
			base[key] = Validate(key, value);
		}
	}

	/// <summary>
	/// Because every set goes through Normalize, the keys listed here are always canonical
	/// spellings.
	/// </summary>
	public override ICollection Keys => base.Keys;

	/// <summary>
	/// Unlike the indexer, an unknown keyword gives false here instead of throwing; a null keyword
	/// still throws from TryNormalize.
	/// </summary>
	public override bool ContainsKey(string keyword)
		=> TryNormalize(keyword, out string key) && base.ContainsKey(key);

	public override bool Remove(string keyword)
		=> TryNormalize(keyword, out string key) && base.Remove(key);

	public override bool ShouldSerialize(string keyword)
		=> TryNormalize(keyword, out string key) && base.ShouldSerialize(key);

	public override bool TryGetValue(string keyword, [NotNullWhen(true)] out object? value) {
		if (TryNormalize(keyword, out string key)) {
			return base.TryGetValue(key, out value);
		}
		value = null;
		return false;
	}

	/// <summary>
	/// Each known key maps to itself and to its spaceless form, and the comparer ignores case, so
	/// "cachesize", "CacheSize" and "cache size" all resolve to "Cache Size". Filename, Pwd and
	/// Timeout are extra aliases.
	/// </summary>
	private static Dictionary<string, string> CreateSynonyms() {
		Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
		foreach (string key in KnownKeys) {
			map[key] = key;
			map[key.Replace(" ", string.Empty, StringComparison.Ordinal)] = key;
		}
		map["Filename"] = DataSourceKey;
		map["Pwd"] = PasswordKey;
		map["Timeout"] = DefaultTimeoutKey;
		return map;
	}

	private static bool TryNormalize(string keyword, out string key) {
		ArgumentNullException.ThrowIfNull(keyword);
		// Only outer whitespace is trimmed, so " Mode " matches but "Cache  Size" with two inner
		// spaces does not.
		return Synonyms.TryGetValue(keyword.Trim(), out key!);
	}

	private static string Normalize(string keyword) {
		if (TryNormalize(keyword, out string key)) {
			return key;
		}
		throw ProviderErrors.Argument(nameof(keyword), EngineMessages.ConnectionStringUnknownKey, keyword);
	}

	private static object Validate(string key, object value) {
		// Invariant conversion makes non-string inputs such as true or 100 become "True" and "100"
		// before parsing; null never reaches here because the indexer removes the key instead.
		string text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
		try {
			switch (key) {
				// Enums are stored by name, which lets the getters read them back through
				// ParseEnum.
				case ModeKey: return ParseEnum<TalleLinOpenMode>(text).ToString();
				case CacheKey: return ParseEnum<TalleLinCacheMode>(text).ToString();
				case SynchronousKey: return ParseEnum<TalleLinSynchronousMode>(text).ToString();
				case ForeignKeysKey: return ParseBool(text) ? "True" : "False";
				// Cache Size must be at least 1, while Default Timeout and Slow Query Ms allow 0;
				// "-5" fails for all three.
				case CacheSizeKey: return Positive(text, 1);
				case DefaultTimeoutKey:
				case SlowQueryMsKey: return Positive(text, 0);
				// Any number other than zero is routed to the same FormatException path as
				// unparsable text.
				case MmapSizeKey: return long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture) == 0
					? "0" : throw new FormatException();
				// Data Source and Password are stored as trimmed text with no further checks.
				default: return text;
			}
		} catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException) {
			throw ProviderErrors.Argument(key, EngineMessages.ConnectionStringInvalidValue, key, text);
		}
	}

	private static T ParseEnum<T>(string text) where T : struct, Enum {
		// Integer text is rejected because Enum.TryParse accepts any number, even one that matches
		// no member; this forces values to be member names, compared case-insensitively.
		if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
			|| !Enum.TryParse(text, true, out T value)) {
			throw new FormatException();
		}
		return value;
	}

	/// <summary>
	/// Four case-insensitive spellings are accepted for each truth value; anything else, including
	/// empty text, throws.
	/// </summary>
	private static bool ParseBool(string text) => text.ToUpperInvariant() switch {
		"TRUE" or "YES" or "ON" or "1" => true,
		"FALSE" or "NO" or "OFF" or "0" => false,
		_ => throw new FormatException()
	};

	private static string Positive(string text, int min) {
		// NumberStyles.Integer allows surrounding whitespace and a sign; values beyond the int
		// range raise OverflowException, which Validate catches.
		int value = int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
		if (value < min) {
			throw new FormatException();
		}
		return value.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Calls base directly, because callers already pass a canonical key.
	/// </summary>
	private string? GetString(string key)
		=> base.TryGetValue(key, out object? value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;

	/// <summary>
	/// Values were validated on set, so parsing normally succeeds; the fallback applies only when
	/// the key is absent.
	/// </summary>
	private int GetInt(string key, int fallback)
		=> GetString(key) is { } text ? int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture) : fallback;

	private bool GetBool(string key, bool fallback)
		=> GetString(key) is { } text ? ParseBool(text) : fallback;

	private T GetEnum<T>(string key, T fallback) where T : struct, Enum
		=> GetString(key) is { } text ? ParseEnum<T>(text) : fallback;
}
