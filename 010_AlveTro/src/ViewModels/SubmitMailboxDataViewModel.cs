/*
 * Holds the user's choice of whether to submit changes and what to call the submit button. The
 * combobox index in OptionsSelectedIndex drives both the button text and whether the button is
 * enabled. The displayed and total change counts feed into that text. Clicking submit only closes
 * the document through its owner and leaves the chosen index on the view model. AttachedFileInfo
 * is a separate holder for a file's path, name and byte size.
 */
using System.ComponentModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels;

public class AttachedFileInfo
{
    public string FilePath { get; set; } = null!;
    public string FileName { get; set; } = null!;
    public long FileSizeBytes { get; set; }

    /// <summary>
    /// Sizes of 1,048,576 bytes or more show as megabytes, smaller ones as kilobytes, each to one
    /// decimal. For example, 1,572,864 gives "1.5 MB", 512 gives "0.5 KB" and 0 gives "0.0 KB".
    /// </summary>
    public string FileSizeDisplay => FileSizeBytes >= 1024 * 1024
        ? $"{FileSizeBytes / (1024.0 * 1024.0):F1} MB"
        : $"{FileSizeBytes / 1024.0:F1} KB";
}

[POCOViewModel]
public class SubmitMailboxDataViewModel : ViewModelBase, IDocumentContent
{
    private int displayedChangeCount;
    private int optionsSelectedIndex;
    private string submitButtonText = string.Empty;
    private int totalChangeCount;

    /// <summary>
    /// The constructor is protected, so instances come from Create, which lets DevExpress build its
    /// generated POCO subclass.
    /// </summary>
    protected SubmitMailboxDataViewModel()
    {
    }

    /// <summary>
    /// This is true only for index 1 or 2, matching SubmitButtonEnabled.
    /// </summary>
    public bool CanSubmitButtonClicked => OptionsSelectedIndex > 0;

    public virtual int DisplayedChangeCount
    {
        get => displayedChangeCount;
        set
        {
            displayedChangeCount = value;
            // Only this property is notified, so the button text shows a new count on its next
            // read, such as after OptionsSelectedIndex changes.
            RaisePropertyChanged(nameof(DisplayedChangeCount));
        }
    }

    /// <summary>
    /// The hosting document manager assigns this. It must be set before SubmitButtonClicked runs or
    /// the Close call throws.
    /// </summary>
    public IDocumentOwner DocumentOwner { get; set; } = null!;

    public virtual int OptionsSelectedIndex
    {
        get => optionsSelectedIndex; // index comes from combobox ==> Values: 0 = Don't Submit; 1 = Submit Displayed; 2 = Submit all
        set
        {
            optionsSelectedIndex = value;
            // SubmitButtonText and SubmitButtonEnabled are notified here because both are worked
            // out from this index on every read.
            RaisePropertyChanged(nameof(SubmitButtonText));
            RaisePropertyChanged(nameof(SubmitButtonEnabled));
        }
    }

    public virtual bool SubmitButtonEnabled => OptionsSelectedIndex > 0;

    public string SubmitButtonText
    {
        get
        {
            // The text is rebuilt from the index on every read. For example, index 1 with
            // DisplayedChangeCount 12 gives "Submit 12 Displayed Changed", and any value outside 0
            // to 2 gives "Submit".
            submitButtonText = optionsSelectedIndex switch
            {
                0 => "Do not Submit",
                1 => $"Submit {DisplayedChangeCount} Displayed Changed",
                2 => $"Submit ALL {TotalChangeCount} Changed",
                _ => "Submit"
            };
            return submitButtonText;
        }
        set
        {
            // The getter recomputes the text, so a value stored here is replaced on the next read.
            submitButtonText = value;
            RaisePropertyChanged(nameof(SubmitButtonText));
        }
    }

    public object? Title => "Submit Changes to TorlaTec";

    public virtual int TotalChangeCount
    {
        get => totalChangeCount;
        set
        {
            totalChangeCount = value;
            RaisePropertyChanged(nameof(TotalChangeCount));
        }
    }

    public static SubmitMailboxDataViewModel Create()
    {
        return ViewModelSource.Create<SubmitMailboxDataViewModel>();
    }

    public void OnClose(CancelEventArgs e)
    {
        // method needs to present in order for POCOViewModel to close the view/document
    }

    public void OnDestroy()
    {
        // method needs to present in order for POCOViewModel to close the view/document
    }

    public void SubmitButtonClicked()
    {
        // No data is sent from here. The dialog just closes, and the selected option stays in
        // OptionsSelectedIndex.
        DocumentOwner.Close(this, true);
    }
}
