/*
 * Answers message-box requests without showing a dialog. Each Show call works out an answer, logs
 * the caption, text and answer when a logger was given, and returns that answer. A non-None
 * defaultResult from the caller always wins. Otherwise the answer comes from the button set, and
 * the constructor's yesNoAnswer is used only for YesNo prompts.
 */
using DevExpress.Mvvm;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Headless
{
    /// <summary>
    /// DevExpress <see cref="IMessageBoxService"/> substitute for headless runners,
    /// so a headless run logs the message and continues with an automatic answer
    /// instead of blocking on a modal dialog.
    /// </summary>
    public sealed class HeadlessMessageBoxService : IMessageBoxService
    {
        private readonly ILogger logger;
        /// <summary>
        /// Answer used for YesNo prompts that come without a default; null falls back to No.
        /// </summary>
        private readonly MessageResult? yesNoAnswer;

        public HeadlessMessageBoxService(ILogger logger = null, MessageResult? yesNoAnswer = null) { this.logger = logger; this.yesNoAnswer = yesNoAnswer; }

        public MessageResult Show(string messageBoxText, string caption, MessageButton button, MessageIcon icon, MessageResult defaultResult)
        {
            var answer = ResolveDefault(button, defaultResult);
            logger?.LogInformation("[Headless] Suppressed dialog '{Caption}': {Text} (auto-answer: {Result})", caption, messageBoxText, answer);
            return answer;
        }

        private MessageResult ResolveDefault(MessageButton button, MessageResult defaultResult)
        {
            if (defaultResult != MessageResult.None)
                return defaultResult;

            // Example: OKCancel with defaultResult None gives Cancel, and YesNo with no configured
            // answer gives No. Button sets not listed give None.
            return button switch
            {
                MessageButton.OK => MessageResult.OK,
                MessageButton.OKCancel => MessageResult.Cancel,
                MessageButton.YesNo => yesNoAnswer ?? MessageResult.No,
                MessageButton.YesNoCancel => MessageResult.Cancel,
                _ => MessageResult.None,
            };
        }
    }
}
