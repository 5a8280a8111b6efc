namespace AlveTro.ViewModels;

using System.Collections.ObjectModel;
using System.ComponentModel;

using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using Microsoft.Extensions.Logging;

/// <summary>
/// The <see cref="FieldManagerViewModel"/> class is POCO Vide Model class for the <see cref="FieldManagerView"/> class.
/// </summary>
[POCOViewModel]
public class FieldManagerViewModel : ViewModelBase, IDocumentContent
{
    /// <summary>
    /// This counter is recounted from the rows on each row's IsDirty notification; IsDirty reads it as a
    /// count above zero.
    /// </summary>
    private int dirtycount;

    private List<FieldItemViewModel> fieldViewItems;

    private readonly IGlobalFileConfigService globalFileConfigService;

    private bool showMoreIsChecked;

    private readonly IFieldSettingsService fieldSettingsService;

    /// <summary>
    /// Initializes a new instance of the <see cref="FieldManagerViewModel"/> class.
    /// 
    /// </summary>
    /// <param name="logger">The <see cref="ILogger"/> instance.</param>
    /// <param name="fieldSettingsService">The required <see cref="FieldSettingsService"/> instance.</param>
    /// <param name="globalFileConfigService">The required <see cref="IGlobalFileConfigService"/> instance.</param>
    public FieldManagerViewModel(ILogger<FieldManagerViewModel> logger, IGlobalFileConfigService globalFileConfigService, IFieldSettingsService fieldSettingsService)
    {
        this.fieldSettingsService = fieldSettingsService;
        this.ShowMoreIsChecked = false;

        // Ensure FieldSettingsService uses latest database connection settings
        // This is a defensive measure in case the FieldSettingsService was created
        // before the user set their connection string in Preferences
        fieldSettingsService.ResetFieldItemList();
        // The rows are built from the service before the globalFileConfigService field is set;
        // building them does not use it.
        this.fieldViewItems = this.GetFieldViewItemList();
        this.FieldViewItems = new ObservableCollection<FieldItemViewModel>(this.fieldViewItems.ToList());
        this.globalFileConfigService = globalFileConfigService;
    }

    /// <summary>
    /// Gets or sets a value indicating whether anychanges have been made and a dataset needs to be reloaded.
    /// </summary>
    public virtual bool ChangesMade { get; set; }

    /// <summary>
    /// Gets or sets the field view items.
    /// </summary>
    public virtual ObservableCollection<FieldItemViewModel> FieldViewItems
    {
        get
        {
            // Each get returns a new collection; with the box unchecked, rows that are not
            // vendor-visible are filtered out.
            if (this.ShowMoreIsChecked)
            {
                return new ObservableCollection<FieldItemViewModel>(this.fieldViewItems);
            }
            else
            {
                return new ObservableCollection<FieldItemViewModel>(this.fieldViewItems.Where(x => x.Visible));
            }
        }
        set
        {
            if (value != null)
            {
                // A null assignment leaves the list unchanged but still raises a change
                // notification.
                this.fieldViewItems = value.ToList();
            }

            this.RaisePropertyChanged(nameof(this.FieldViewItems));
        }
    }

    /// <summary>
    /// Gets a value indicating whether any changes have been made or not.
    /// </summary>
    public virtual bool IsDirty => this.dirtycount > 0;

    /// <summary>
    /// Gets the <see cref="IMessageBoxService"/> service.
    /// </summary>
    public IMessageBoxService MessageBoxService => GetService<IMessageBoxService>();

    /// <summary>
    /// Gets or sets a value indicating whether to show more fields or not.
    /// </summary>
    public virtual bool ShowMoreIsChecked
    {
        get => this.showMoreIsChecked;
        set
        {
            this.showMoreIsChecked = value;
            this.RaisePropertiesChanged(nameof(this.ShowMoreIsChecked), nameof(this.FieldViewItems));
        }
    }

    /// <inheritdoc/>
    public object Title => "Field Manager";

    /// <inheritdoc/>
    public IDocumentOwner DocumentOwner { get; set; }

    /// <summary>
    /// Cancels any changes.
    /// </summary>
    public void Cancel()
    {
        this.dirtycount = 0;
        this.DocumentOwner.Close(this, true);
    }

    /// <summary>
    /// Determines whether this instance can save.
    /// </summary>
    /// <returns>True if is dirty, otherwise false.</returns>
    public bool CanSave() => this.IsDirty;

    /// <summary>
    /// Clears all mappings of custom text field names.
    /// </summary>
    public void ClearMappings()
    {
        if (this.FieldViewItems != null)
        {
            foreach (var item in this.FieldViewItems)
            {
                // Each row raises IsDirty, which can change the counter, so it is forced to one
                // afterwards to keep Save enabled.
                item.UserText = string.Empty;
                item.UserTextShort = string.Empty;
            }

            this.ChangesMade = true;
            this.dirtycount = 1;
        }
    }

    /// <summary>
    /// Called when [close].
    /// </summary>
    /// <param name="e">Any associated close event args.</param>
    public void OnClose(CancelEventArgs e)
    {
        if (this.IsDirty)
        {
            // Cleared first so that No leaves it false; only Yes sets it back.
            this.ChangesMade = false;
            var result = this.SaveChanges();

            // Yes saves the changes here before the document closes.
            if (result == MessageResult.Yes)
            {
                this.SaveMappings();
                return;
            }
            else if (result == MessageResult.Cancel)
            {
                // Cancel keeps the document open; No lets it close and drops the edits.
                e.Cancel = true;
            }
        }
    }

    /// <summary>
    /// Called when [destroy].
    /// </summary>
    public void OnDestroy()
    {
    }

    /// <summary>
    /// Saves the field's user text and short user text to JSON configuration file.
    /// </summary>
    public void Save()
    {
        this.SaveMappings();
        this.dirtycount = 0;
        this.DocumentOwner.Close(this, true);
    }

    /// <summary>
    /// Writes the field's user text and short user text to the JSON configuration file.
    /// </summary>
    private void SaveMappings()
    {
        var original = this.globalFileConfigService.GetValue<string>("VIEWMANAGER", "NAMEMAPPINGS", "USER");

        // Only consider fields that have changes or user text
        var listToSave = this.fieldViewItems
            .Where(x => x.IsDirty || !string.IsNullOrEmpty(x.UserText))
            .ToList();

        var fieldNamesToSave = new List<FieldNameMapping>();
        if (listToSave.Count > 0)
        {
            foreach (var item in listToSave)
            {
                var fieldNameMapping = new FieldNameMapping
                {
                    FieldName = item.FieldName,
                    DisplayText = item.UserText,
                    DisplayTextShort = item.UserTextShort,
                };

                // A label equal to the raw field name, ignoring case, is dropped. For example,
                // relabeling "Cost" as "cost" stores nothing.
                if (!string.IsNullOrEmpty(item.UserText) && !fieldNameMapping.DisplayText.Equals(fieldNameMapping.FieldName, StringComparison.OrdinalIgnoreCase))
                {
                    fieldNamesToSave.Add(new FieldNameMapping
                    {
                        FieldName = item.FieldName,
                        DisplayText = item.UserText,
                        DisplayTextShort = item.UserTextShort,
                    });
                }
            }
        }

        if (fieldNamesToSave.Count > 0)
        {
            // The whole user mapping list is replaced, so every row, hidden or shown, is read above.
            this.globalFileConfigService.SetJsonValue("VIEWMANAGER", "NAMEMAPPINGS", "USER", fieldNamesToSave);
        }
        else
        {
            // An empty result removes the key entirely instead of storing an empty list.
            this.globalFileConfigService.DeleteKey("VIEWMANAGER", "NAMEMAPPINGS", "USER");
        }

        // The stored value is compared before and after the write, so a save that changes nothing
        // leaves ChangesMade false.
        var saved = this.globalFileConfigService.GetValue<string>("VIEWMANAGER", "NAMEMAPPINGS", "USER");

        // Set ChangesMade flag based on whether any actual changes were persisted
        if (string.Equals(original, saved))
        {
            this.ChangesMade = false;
        }
        else
        {
            this.ChangesMade = true;
        }

    }

    private void Field_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is FieldItemViewModel fieldItemViewModel && e.PropertyName == "IsDirty")
        {
            this.dirtycount = this.fieldViewItems.Count(x => x.IsDirty);
        }

        // Every row property name is raised again on this view model, not only IsDirty.
        this.RaisePropertyChanged(e.PropertyName);
    }

    /// <summary>
    /// Gets the field manager field view item list.
    /// </summary>
    /// <returns>The field manager field list.</returns>
    private List<FieldItemViewModel> GetFieldViewItemList()
    {
        var fieldItemList = new List<FieldItemViewModel>();
        foreach (var field in this.fieldSettingsService.FieldItemList)
        {
            // Each row comes from the container and then gets Initialize, which must run before it
            // is read.
            var fieldItemViewModel = DI.Get<FieldItemViewModel>();
            fieldItemViewModel.Initialize(field);
            // The subscription feeds the dirty counter and lasts as long as the row lives.
            fieldItemViewModel.PropertyChanged += this.Field_PropertyChanged;
            fieldItemList.Add(fieldItemViewModel);
        }

        return fieldItemList;
    }

    /// <summary>
    /// Asks the user if they want to save changes.
    /// </summary>
    /// <returns>The <see cref="MessageResult"/>.</returns>
    private MessageResult SaveChanges() => this.MessageBoxService.ShowMessage("Would you like to save your changes?", "Save Changes", MessageButton.YesNoCancel, MessageIcon.Question);
}
