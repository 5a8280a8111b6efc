/*
 * An immutable support-chat entry that carries a role, a kind and text, with optional lesson, card
 * and issue fields. The Is flags let a view choose a template, and the factories build plain text
 * messages.
 */
namespace AlveTro.ViewModels.SupportChat
{
    public sealed class SupportChatMessageItem
    {
        public SupportChatRole Role { get; init; }

        public SupportChatItemKind Kind { get; init; }

        public string Text { get; init; } = string.Empty;

        public string? LessonId { get; init; }

        public string? CardTitle { get; init; }

        public string? IssueDescription { get; init; }

        /// <summary>
        /// The role flags also require Kind to be Message, so an assistant LessonOffer reports
        /// IsAssistant as false.
        /// </summary>
        public bool IsCustomer => Role == SupportChatRole.Customer && Kind == SupportChatItemKind.Message;

        public bool IsAssistant => Role == SupportChatRole.Assistant && Kind == SupportChatItemKind.Message;

        public bool IsSystem => Role == SupportChatRole.System && Kind == SupportChatItemKind.Message;

        public bool IsLessonOffer => Kind == SupportChatItemKind.LessonOffer;

        public bool IsIssueDraft => Kind == SupportChatItemKind.IssueDraft;

        /// <summary>
        /// The factories set only Role and Text; Kind and the optional fields keep their default
        /// values.
        /// </summary>
        public static SupportChatMessageItem Customer(string text) => new() { Role = SupportChatRole.Customer, Text = text };

        public static SupportChatMessageItem Assistant(string text) => new() { Role = SupportChatRole.Assistant, Text = text };

        public static SupportChatMessageItem System(string text) => new() { Role = SupportChatRole.System, Text = text };
    }
}
