/*
 * Three kinds of support chat item; Message is the zero default.
 */
namespace AlveTro.ViewModels.SupportChat
{
    public enum SupportChatItemKind
    {
        Message,
        LessonOffer,
        IssueDraft
    }
}
