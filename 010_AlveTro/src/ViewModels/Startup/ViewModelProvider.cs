/*
 * XAML markup extension that returns a view model of the given type from the service provider
 * stored in Application.Current.Properties.
 */
using System.Windows;
using System.Windows.Markup;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTro.ViewModels.Startup;

public sealed class ViewModelProvider : MarkupExtension
{
    private readonly Type _viewModelType;

    public ViewModelProvider(Type _viewModelType)
    {
        this._viewModelType = _viewModelType;
    }

    public override object ProvideValue(IServiceProvider _)
    {
        // The XAML-supplied provider is ignored. A missing "ServiceProvider" entry yields null and
        // throws.
        IServiceProvider provider = (IServiceProvider)Application.Current.Properties["ServiceProvider"]!;
        ArgumentNullException.ThrowIfNull(provider, nameof(provider));
        return provider.GetRequiredService(_viewModelType);
    }
}
