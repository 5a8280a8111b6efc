using System.Text.Json.Serialization;

namespace AlveTro.Training.Lessons;

/// <summary>
/// What a lesson step points at in the program. A target names one thing, and its kind follows
/// from which name is given, unless the lesson states the kind itself:
///  - menu: bar item names, outermost first, e.g. "mnuTools/mnuOptions";
///  - command: a command of the main window's view model;
///  - optionsTab: the header of a tab in the Options window;
///  - element: the name of an element in the program's windows;
///  - tab: a tab control's name and the start of a tab header, e.g. "tcOptions/Pricing";
///  - window: a main-window command that opens a window, with element or optionsTab naming
///    what in that window is meant;
///  - select: the name of a list item to choose.
/// </summary>
public sealed class LessonTarget
{
    private LessonTargetKind _kind;

    public LessonTargetKind Kind
    {
        get => _kind != LessonTargetKind.None ? _kind : Infer();
        set => _kind = value;
    }

    public string? Menu { get; set; }
    public string? Command { get; set; }
    public string? OptionsTab { get; set; }
    public string? Element { get; set; }
    public string? Tab { get; set; }
    public string? Window { get; set; }
    public string? Select { get; set; }

    /// <summary>
    /// The tab control's name and the header wanted, split at the first '/'. With no header part
    /// the header is empty, which the first visible tab matches.
    /// </summary>
    [JsonIgnore]
    public (string TabsName, string Header) TabParts
    {
        get
        {
            var tab = Tab ?? string.Empty;
            var slash = tab.IndexOf('/');
            return slash < 0
                ? (tab.Trim(), string.Empty)
                : (tab[..slash].Trim(), tab[(slash + 1)..].Trim());
        }
    }

    // A window comes first, because its element or options tab only says what inside it is meant.
    private LessonTargetKind Infer() =>
        Given(Window) ? LessonTargetKind.Window
        : Given(Menu) ? LessonTargetKind.Menu
        : Given(Command) ? LessonTargetKind.Command
        : Given(Tab) ? LessonTargetKind.Tab
        : Given(OptionsTab) ? LessonTargetKind.OptionsTab
        : Given(Element) ? LessonTargetKind.Element
        : Given(Select) ? LessonTargetKind.Select
        : LessonTargetKind.None;

    private static bool Given(string? value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>The target as it reads in a trace, e.g. "menu mnuTools/mnuOptions".</summary>
    public override string ToString() => Kind switch
    {
        LessonTargetKind.Menu => $"menu {Menu}",
        LessonTargetKind.Command => $"command {Command}",
        LessonTargetKind.OptionsTab => $"options tab {OptionsTab}",
        LessonTargetKind.Element => $"element {Element}",
        LessonTargetKind.Tab => $"tab {Tab}",
        LessonTargetKind.Window => $"window {Window}" + ((Element ?? OptionsTab) is { } inner ? " > " + inner : string.Empty),
        LessonTargetKind.Select => $"select {Select}",
        _ => "none",
    };
}
