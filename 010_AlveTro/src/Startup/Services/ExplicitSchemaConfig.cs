using System.Collections.Generic;
using AlveTro.Data;

namespace AlveTro.Startup.Services;

/// <summary>
/// Wraps an <see cref="ISchemaConfig"/> so that the parameterless lookup always resolves via an explicit
/// (vendorType, posType) pair supplied at construction.
/// </summary>
internal sealed class ExplicitSchemaConfig : ISchemaConfig
{
	private readonly ISchemaConfig _inner;
	private readonly string _vendorType;
	private readonly string _posType;

	public ExplicitSchemaConfig(ISchemaConfig inner, string vendorType, string posType)
	{
		_inner = inner;
		_vendorType = vendorType;
		_posType = posType;
	}

	/// <summary>
	/// The parameterless lookup ignores any ambient vendor or POS context and always uses the pair
	/// fixed at construction.
	/// </summary>
	public HashSet<string> GetIncludedEntities()
		=> _inner.GetIncludedEntities(_vendorType, _posType);

	/// <summary>
	/// Explicit arguments pass straight through; the stored pair is not used as a fallback for
	/// nulls.
	/// </summary>
	public HashSet<string> GetIncludedEntities(string? vendorType, string? posType)
		=> _inner.GetIncludedEntities(vendorType, posType);
}
