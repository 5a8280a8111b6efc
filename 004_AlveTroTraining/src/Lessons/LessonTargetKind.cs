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
    // A command item of an open menu: choosing it may open a window.
    MenuItem = 8,
    // A keystroke, which has no place on the screen.
    Key = 9,
    // The names the program's host switches on: each is the kind of the same value above.
    MenuPath = Menu,
    MainWindowCommand = Command,
    NamedElement = Element,
    OptionsTabHeader = Tab,
    WindowCommand = Window,
    ListItem = Select,
}
