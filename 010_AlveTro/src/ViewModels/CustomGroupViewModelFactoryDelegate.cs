using AlveTro.ViewModels;

namespace AlveTro.ViewModels;

/// <summary>
/// Factory delegate for creating new <see cref="CustomGroupViewModel"/> instances with all dependencies supplied.
/// </summary>
public delegate CustomGroupViewModel CustomGroupViewModelFactoryDelegate();
