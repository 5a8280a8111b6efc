/*
 * Markup extension that resolves a XAML value through the static Resolver delegate, passing the
 * Type, Key and Name set in markup; the DI helpers share the same delegate.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Markup;

namespace AlveTro.Extensions;

public class DISource : MarkupExtension
{
    public static Func<Type, object?, string?, object?>? Resolver { get; set; }
    public Type Type { get; set; }
    public object? Key { get; set; }
    public string? Name { get; set; }

    public override object? ProvideValue(IServiceProvider serviceProvider) =>
        Resolver?.Invoke(Type, Key, Name);
}
