using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Services.Ai;

/// <summary>
/// An explicit, human-confirmed UI/action directive attached to a support
/// chat reply.  The model never causes navigation or a submit directly —
/// the parser turns a marked reply into one of these, the chat view
/// renders it as a clickable affordance, and only an explicit human click
/// dispatches the carried path/action (Interaction model §G).  Closed set:
/// a reply either carries one of these or is plain text; nothing parses a
/// free-form string is accepted as a command.
/// </summary>
public abstract record SupportChatAction;

/// <summary>
/// Offers a KB lesson for confirmation before opening it.
/// </summary>
/// <param name="LessonId">Stable lesson id (kebab-case).</param>
/// <param name="Title">Plain-language lesson title (display only).</param>
/// <param name="Reason">Why this lesson is offered.</param>
public sealed record LessonOfferAction(string LessonId, string Title, string Reason) : SupportChatAction;

/// <summary>
/// Proposes an issue draft for the Save issue/feedback path (Task C), which
/// regenerates its payload from the live window at confirm time.
/// </summary>
/// <param name="Title">Issue title.</param>
/// <param name="Description">What the agent believes is going on.</param>
public sealed record IssueDraftAction(string Title, string Description) : SupportChatAction;

/// <summary>
/// Explicit request to page a human — human takeover is always available
/// this way, independent of confidence or who currently drives the thread.
/// </summary>
/// <param name="Reason">What the user needs a human for.</param>
public sealed record HumanRequestAction(string Reason) : SupportChatAction;

/// <summary>
/// Per-turn holder the chat runs a reply's actions through, so the window
/// can collect what the model proposed without invoking any of it
/// automatically (a parser might run inline during drain; the window
/// decides when to surface them).
/// </summary>
public sealed class SupportChatActionSink
{
    /// <summary>
    /// One lock guards both Add and Drain, so an Add running during a drain lands either in this
    /// snapshot or in the next, never lost.
    /// </summary>
    private readonly object gate = new();
    private readonly List<SupportChatAction> pending = new();

    public void Add(SupportChatAction action)
    {
        lock (gate)
        {
            // Records compare by value, so an action equal in every field to one already pending
            // is dropped; this keeps the same offer from showing twice when a reply is parsed more
            // than once.
            if (!pending.Contains(action)) pending.Add(action);
        }
    }

    /// <summary>
    /// Returns an empty list when nothing is pending. Each action is handed out once; a second
    /// Drain without new Adds is empty.
    /// </summary>
    public IReadOnlyList<SupportChatAction> Drain()
    {
        lock (gate)
        {
            // Copy before clearing so the caller gets a list the sink no longer touches, and a
            // later Add cannot change what was returned.
            var snapshot = pending.ToList();
            pending.Clear();
            return snapshot;
        }
    }
}
