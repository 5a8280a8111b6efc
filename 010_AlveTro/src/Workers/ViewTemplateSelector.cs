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
    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is AlveTro.ViewModels.ConfigurationViewModels.SQLServiceViewModel)
        {
            return SQLServiceViewModel;
        }

        if (item is AlveTro.ViewModels.ConfigurationViewModels.DatabaseSelectionViewModel)
        {
            return DatabaseSelectionViewModel;
        }

        if(item is AlveTro.ViewModels.ConfigurationViewModels.InvalidStartupEnvironmentViewModel)
        {
            return InvalidStartupEnvironmentViewModel;
        }

        if (item is AlveTro.ViewModels.ConfigurationViewModels.ApplicationLicenseViewModel)
        {
            return ApplicationLicenseViewModel;
        }
        return null!;
    }
}
