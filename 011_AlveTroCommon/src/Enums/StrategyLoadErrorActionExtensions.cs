namespace AlveTro.Common.Enums;

public static class StrategyLoadErrorActionExtensions
{
    /// <summary>
    /// The strategy settings store "ignore" as Ignore, while the load error dialog and the step
    /// loader name the three choices IgnoreAndContinue, Wait and Abort. A choice read back from
    /// the settings goes through here, so every reader sees the dialog's name.
    /// </summary>
    public static StrategyLoadErrorAction ToDialogChoice(this StrategyLoadErrorAction action) => action switch
    {
        StrategyLoadErrorAction.Ignore or StrategyLoadErrorAction.ContinueIgnore => StrategyLoadErrorAction.IgnoreAndContinue,
        StrategyLoadErrorAction.WaitForUserInput or StrategyLoadErrorAction.ContinueWithUserInputPrompt => StrategyLoadErrorAction.Wait,
        StrategyLoadErrorAction.AbortExecution or StrategyLoadErrorAction.Terminate => StrategyLoadErrorAction.Abort,
        _ => action,
    };
}
