/*
 * Chooses a WPF DataTemplate for an item by its runtime type, returning one of the templates
 * assigned to its properties. An unmatched item gets null.
 */
using AlveTro.ViewModels;
using AlveTro.ViewModels.ConfigurationViewModels;
using System.Windows;
using System.Windows.Controls;

namespace AlveTro.Workers;
public class ViewTemplateSelector : DataTemplateSelector
{
    public DataTemplate? AddDatabaseViewModel
    {
        get;
        set;
    }


    public DataTemplate? ApplicationLicenseViewModel
    {
        get;
        set;
    }

    public DataTemplate? DatabaseCreateViewModel
    {
        get;
        set;
    }

    public DataTemplate? DatabaseSelectionViewModel
    {
        get;
        set;
    }
    public DataTemplate? InvalidStartupEnvironmentViewModel
    {
        get;
        set;
    }

    public DataTemplate? SQLServiceViewModel
    {
        get;
        set;
    }
    /// <summary>
    /// Types are tested in a fixed order and the first match wins, so a subclass of an earlier type
    /// receives that earlier template. A LicenseConfigurationViewModel item gets the
    /// ApplicationLicenseViewModel template. An unassigned property also yields null.
    /// </summary>
    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is AlveTro.ViewModels.ConfigurationViewModels.SQLServiceViewModel)
        {
            return SQLServiceViewModel;
        }

        if (item is AlveTro.ViewModels.DatabaseSelectionViewModel)
        {
            return DatabaseSelectionViewModel;
        }

        if(item is AlveTro.ViewModels.InvalidStartupEnvironmentViewModel)
        {
            return InvalidStartupEnvironmentViewModel;
        }

        if (item is AlveTro.ViewModels.Presenters.LicenseConfiguration.LicenseConfigurationViewModel)
        {
            return ApplicationLicenseViewModel;
        }
        return null!;
    }
}
