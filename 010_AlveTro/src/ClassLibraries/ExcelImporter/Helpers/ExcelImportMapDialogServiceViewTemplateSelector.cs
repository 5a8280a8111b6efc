/*
 * Chooses the DataTemplate for a dialog's content by matching the content object's view model type
 * against three templates that are assigned through properties.
 */
using System.Windows;
using System.Windows.Controls;
using AlveTro.ClassLibraries.ExcelImporter.ViewModels;

namespace AlveTro.ClassLibraries.ExcelImporter.Helpers;

/// <summary>
/// Selects the dialog view template that matches the dialog view model
/// </summary>
public class ExcelImportMapDialogServiceViewTemplateSelector : DataTemplateSelector
{
    public DataTemplate GetNameViewTemplate { get; set; }
    public DataTemplate MapOptionsViewTemplate { get; set; }
    public DataTemplate OpenDatabaseConnectionViewTemplate { get; set; }
    /// <summary>
    /// Types are tested in order and the first match wins; any other item, including null, falls
    /// through to the base selector, which returns null.
    /// </summary>
    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is GetNameViewModel)
        {
            return GetNameViewTemplate;
        }

        if (item is OpenDatabaseConnectionViewModel)
        {
            return OpenDatabaseConnectionViewTemplate;
        }
        
        if (item is ExcelImportMapOptionsViewModel)
        {
            return MapOptionsViewTemplate;
        }

        return base.SelectTemplate(item, container);
    }
}
