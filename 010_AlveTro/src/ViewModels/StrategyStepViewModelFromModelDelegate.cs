using AlveTro.Common.Models;

namespace AlveTro.ViewModels;

/// <summary>
/// Creates a <see cref="StrategyStepViewModel"/> from a persisted <see cref="StrategyStepModel"/> (catalog resolution and calc steps depend on the outer <c>_resourceLocator</c>).
/// </summary>
public delegate StrategyStepViewModel StrategyStepViewModelFromModelDelegate(StrategyStepModel model);
