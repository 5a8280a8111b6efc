namespace AlveTro.Training.Lessons;

/// <summary>
/// Explicit values pin each kind, so reordering the members does not change what stored numbers
/// mean.
/// </summary>
public enum LessonTargetKind
{
    None = 0,
    Menu = 1,
    Command = 2,
    OptionsTab = 3,
    Element = 4,
    Tab = 5,
    Window = 6,
    Select = 7,
    // The names the program's host switches on: each is the kind of the same value above.
    MenuPath = Menu,
    MainWindowCommand = Command,
    NamedElement = Element,
    OptionsTabHeader = Tab,
    WindowCommand = Window,
    ListItem = Select,
}
