/*
 * Three support chat roles; Customer is the zero default value.
 */
namespace AlveTro.ViewModels.SupportChat
{
    public enum SupportChatRole
    {
        Customer,
        Assistant,
        System
    }
}
