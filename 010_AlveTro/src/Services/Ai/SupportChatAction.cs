namespace AlveTro.Services.Ai;

/// <summary>One structured thing to render: the user's clicks and the agent's offers.</summary>
public abstract record SupportChatAction
{
}
