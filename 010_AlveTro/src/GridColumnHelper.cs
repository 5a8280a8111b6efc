/*
 * Copies a DevExpress grid column into a new GridColumn. Plain properties are assigned directly,
 * cell templates are duplicated by a XAML round trip, and edit settings are rebuilt for their
 * concrete type. Any bindings on AllowEditing, Visible and Width are then reattached to the clone
 * and take precedence over the values copied from the source.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Xml;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors.Settings;
using DevExpress.Xpf.Grid;

public static class GridColumnHelper {   
    public static GridColumn CloneGridColumn(GridColumn source) {
        ArgumentNullException.ThrowIfNull(source);

        var clone = new GridColumn {
            Name = source.Name,
            FieldName = source.FieldName,
            Header = source.Header,
            HeaderToolTip = source.HeaderToolTip,
            Width = source.Width,
            Visible = source.Visible,
            AllowEditing = source.AllowEditing,
            UnboundType = source.UnboundType,
            ReadOnly = source.ReadOnly
        };
        // Templates are only replaced when the source has one, so a null template leaves the
        // clone's default in place.
        if (source.CellDisplayTemplate != null) {
            clone.CellDisplayTemplate = DeepClone(source.CellDisplayTemplate);
        }

        if (source.CellEditTemplate != null) {
            clone.CellEditTemplate = DeepClone(source.CellEditTemplate);
        }

        var editSettings = source.EditSettings;
        if (editSettings != null)
        {
            clone.EditSettings = CloneEditSettings(editSettings);
        }

        // Runs after the initializer so that a bound property on the source stays bound on the
        // clone instead of keeping the snapshot value copied above.
        CloneBinding(source, clone, ColumnBase.AllowEditingProperty);
        CloneBinding(source, clone, BaseColumn.VisibleProperty);
        CloneBinding(source, clone, BaseColumn.WidthProperty);

        return clone; 
    }

    /// <summary>
    /// Only spin and text settings are rebuilt, and any other editor type throws
    /// NotSupportedException. The spin case sits first because SpinEditSettings derives from
    /// TextEditSettings and would otherwise fall into the text case, losing Increment.
    /// </summary>
    static BaseEditSettings CloneEditSettings(BaseEditSettings original) {
        switch (original)
        {
            case SpinEditSettings spin:
                var spinClone = new SpinEditSettings
                {
                    Mask = spin.Mask,                    
                    MaskType = spin.MaskType,
                    AllowNullInput = spin.AllowNullInput,
                    DisplayFormat = spin.DisplayFormat,
                    Increment = spin.Increment,
                    MaskUseAsDisplayFormat = spin.MaskUseAsDisplayFormat
                };
                return spinClone;
            case TextEditSettings text:
                var clone = new TextEditSettings
                {
                    Mask = text.Mask,
                    MaskType = text.MaskType,
                    AllowNullInput = text.AllowNullInput,
                    MaskUseAsDisplayFormat = text.MaskUseAsDisplayFormat,
                    DisplayFormat = text.DisplayFormat
                };
                return clone;
            default:
                throw new NotSupportedException("Unsupported EditSettings type: " + original.GetType().Name);
        }
    }

    /// <summary>
    /// Does nothing when the source property has no binding, so any plain value already on the
    /// target stays as it is.
    /// </summary>
    static void CloneBinding(DependencyObject source, DependencyObject target, DependencyProperty property) {
        var binding = BindingOperations.GetBinding(source, property);
        if (binding != null) {
            BindingOperations.SetBinding(target, property, binding);
        }
    }

    /// <summary>
    /// Serializes the object to a XAML string with XamlWriter and parses it back, giving a separate
    /// object graph; null input returns null.
    /// </summary>
    static T? DeepClone<T>(T? original) where T : class {
        if (original == null) {
            return default;
        }

        using var stringReader = new StringReader(XamlWriter.Save(original));
        using var xmlReader = XmlReader.Create(stringReader);
        return (T?)XamlReader.Load(xmlReader);
    }
}
