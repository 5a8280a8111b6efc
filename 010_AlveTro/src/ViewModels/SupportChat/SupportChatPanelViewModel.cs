using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Services;
using AlveTro.Services.Ai;
using AlveTro.Training.Hosting;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels.SupportChat;

/// <summary>
/// ViewModel for the Support Chat content panel.
/// One conversation at a time; New conversation starts over with the greeting.
/// </summary>
[POCOViewModel]
public class SupportChatPanelViewModel
{
    /// <summary>Application-settings feature key for the AI gateway's per-feature opt-in.</summary>
    public const string Feature = "SupportChat";

    /// <summary>The fixed greeting/limits line shown as the panel's first assistant message.</summary>
    public const string GreetingText =
        "Hi! I'm the AlveTro assistant. Ask me how to do something and I'll point you to the " +
        "right page or lesson, check how your store is set up, or help you write up a problem. " +
        "If you'd rather talk to a person on the support team, just say so.";

    /// <summary>The hand-off result message shown after a working LiveChat link is opened in the browser.</summary>
    public const string LiveChatText = "A support rep will join you in your browser.";

    /// <summary>The hand-off result message shown when no path ("LiveChat" or "Emailed") could be reached.</summary>
    public const string FailedHandoffText =
        "I couldn't reach the support team from here. Please try again in a moment, or use Help > Live Support.";

    /// <summary>
    /// Pattern only checks for one "@" with a dot somewhere after it and no whitespace; it admits
    /// many invalid addresses and is a cheap gate, not full validation.
    /// </summary>
    private static readonly Regex EmailRx = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);
    private readonly IAiAssistantService aiAssistantService;
    private readonly IAiMessageSender aiMessageSender;
    private readonly AiDocsToolset docsToolset;
    private readonly AiLessonToolset lessonToolset;
    private readonly ILogger<SupportChatPanelViewModel> logger;
    private readonly IApplicationSettingsService applicationSettingsService;
    private readonly IApiClientService apiClientService;
    private readonly AiRoundingToolset roundingToolset;
    private readonly AiStrategyToolset strategyToolset;
    private readonly AiSupportToolset supportToolset;
    private readonly ITrainingLauncher trainingLauncher;

    // Per-send state: the Stop token and the chat conversation (created on first turn) for
    // the current conversation only.
    private CancellationTokenSource? turnCts;
    private AiConversation? conversation;

    // Bumped by New conversation. A turn checks it after every await and stays silent once stale,
    // so a reply arriving after the reset can't re-populate the cleared transcript.
    private int generation;

    /// <summary>The rendered transcript.</summary>
    public ObservableCollection<SupportChatMessageItem> Messages { get; } = new();

    // Collects the actions (lesson offers, issue drafts, hand-off requests) the tools raise during a turn.
    private SupportChatActionSink sink = new();

    // Transcript-on-server. The conversation is created lazily, the first time a turn runs.
    // Each batch posts in order on a serialized tail so the transcript reads in send order
    // even though awaits interleave.
    private Guid? serverConversationId;
    private Task transcriptTail = Task.CompletedTask;

    /// <summary>
    /// All dependencies are required; the constructor ends by resetting to the greeting, so
    /// Messages is never empty after construction.
    /// </summary>
    public SupportChatPanelViewModel(
        ILogger<SupportChatPanelViewModel> logger,
        IAiAssistantService aiAssistantService,
        IAiMessageSender aiMessageSender,
        IApiClientService apiClientService,
        IApplicationSettingsService applicationSettingsService,
        AiDocsToolset docsToolset,
        AiLessonToolset lessonToolset,
        AiSupportToolset supportToolset,
        AiRoundingToolset roundingToolset,
        AiStrategyToolset strategyToolset,
        ITrainingLauncher trainingLauncher)
    {
        this.logger = logger;
        this.aiAssistantService = aiAssistantService;
        this.aiMessageSender = aiMessageSender;
        this.apiClientService = apiClientService;
        this.applicationSettingsService = applicationSettingsService;
        this.docsToolset = docsToolset;
        this.lessonToolset = lessonToolset;
        this.supportToolset = supportToolset;
        this.roundingToolset = roundingToolset;
        this.strategyToolset = strategyToolset;
        this.trainingLauncher = trainingLauncher;

        // Identity fields are filled from remembered values; the store's contact fills the gaps.
        CustomerName = FirstNonEmpty(applicationSettingsService.GetValue<string>(ApplicationSettingKey.SupportChatCustomerName, string.Empty), $"{applicationSettingsService.ContactFirstName} {applicationSettingsService.ContactLastName}".Trim());
        // Remembered values win over the store contact; FirstNonEmpty trims, so a whitespace-only
        // remembered value falls through to the contact.
        CustomerEmail = FirstNonEmpty(applicationSettingsService.GetValue<string>(ApplicationSettingKey.SupportChatCustomerEmail, string.Empty), applicationSettingsService.ContactEmail);
        ResetToGreeting();
    }

    /// <summary>The suggested-prompt chips shown before the first question.</summary>
    public ObservableCollection<string> SuggestedPrompts { get; } = new()
    {
        "How do I set up a rounding scheme?",
        "Is there a lesson on pricing strategies?",
        "When did my POS data last import?",
        "I'd like to talk to a person"
    };

    /// <summary>True while a turn is in flight (Thinking); the Send button reads this via CanSend.</summary>
    public virtual bool IsBusy { get; set; }

    /// <summary>True while the hand-off card is shown.</summary>
    public virtual bool IsHandoffVisible { get; set; }

    /// <summary>True while a hand-off request is in flight; disables the hand-off submit.</summary>
    public virtual bool IsHandingOff { get; set; }

    /// <summary>Validation or failure text shown on the hand-off card.</summary>
    public virtual string? HandoffError { get; set; }

    /// <summary>Opens the issue-report form with a drafted title and description.</summary>
    public Func<string, string, Task>? OpenIssueDraftHandler { get; set; }

    /// <summary>Raised after a line is added to the transcript (and after a reset), so the view can scroll.</summary>
    public event EventHandler? MessageAdded;

    /// <summary>Reply status line ("Thinking…" or a tool-call label), shown while busy.</summary>
    public virtual string BusyText { get; set; } = string.Empty;

    /// <summary>The suggested-prompt chips are shown only before the first question.</summary>
    public virtual bool ShowSuggestions { get; set; } = true;

    /// <summary>Input box contents (two-way bound).</summary>
    public virtual string DraftText { get; set; } = string.Empty;

    /// <summary>Name pre-filled on the hand-off card (remembered, else store contact).</summary>
    public virtual string CustomerName { get; set; } = string.Empty;

    /// <summary>Email pre-filled on the hand-off card (remembered, else store contact).</summary>
    public virtual string CustomerEmail { get; set; } = string.Empty;

    protected void OnIsBusyChanged()
    {
        // POCO calls this on every IsBusy change; without it Send and Stop keep their stale
        // enabled state because CanExecute is not re-queried.
        this.RaiseCanExecuteChanged(x => x.Send(null));
        this.RaiseCanExecuteChanged(x => x.Cancel());
    }

    protected void OnIsHandingOffChanged() => this.RaiseCanExecuteChanged(x => x.SubmitHandoff());

    /// <summary>True to mirror IsBusy: Send is disabled while a turn is in flight (Thinking).</summary>
    public bool CanSend(string? text) => !IsBusy;

    [Command]
    public async Task Send(string? text)
    {
        // An explicit text (a suggestion chip) takes priority over the typed draft; only a null
        // text falls back to DraftText.
        var message = (text ?? DraftText ?? string.Empty).Trim();
        // Re-entrancy guard: a second send while a turn is in flight is ignored.
        if (message.Length == 0 || IsBusy)
        {
            return;
        }
        // A chip send leaves the typed draft in the box; only a draft-based send clears it.
        if (text == null)
        {
            DraftText = string.Empty; // the send button / Enter key consumes the typed draft
        }

        ShowSuggestions = false;
        AddLine(SupportChatMessageItem.Customer(message));
        // Captured before the first await so every later check can tell whether New conversation
        // ran in between.
        var myGeneration = generation;
        using var cts = new CancellationTokenSource();
        // Stored so Cancel can reach it; the using disposes it when Send exits, which is why
        // Cancel tolerates ObjectDisposedException.
        turnCts = cts;
        IsBusy = true;
        BusyText = "Thinking…";

        try
        {
            if (conversation == null)
            {
                var instructions = await aiMessageSender.GetInstructionsAsync(Feature);
                // Nothing is created if the reset happened here, so a stale turn never installs a
                // conversation for the new one.
                if (myGeneration != generation)
                {
                    return; // the user reset the conversation while instructions loaded
                }
                if (string.IsNullOrWhiteSpace(instructions))
                {
                    AddLine(SupportChatMessageItem.System("I can't reach the AlveTro AI service right now. Check your internet connection and try again, or use Help > Live Support."));
                    return;
                }
                // BuildTools binds the current sink; New conversation drops this conversation
                // together with the sink, keeping the pair matched.
                conversation = new AiConversation(
                    Feature,
                    instructions,
                    BuildTools(sink),
                    null);
            }

            // Bind the (possibly just-created) conversation to its transcript row; a create
            // failure retries on the next send and the session simply isn't persisted meanwhile.
            await EnsureServerConversationAsync();
            if (myGeneration != generation)
            {
                return; // the user reset the conversation while the create awaited
            }

            // Progress created on the UI thread posts back to it, so tool labels update BusyText
            // safely.
            var progress = new Progress<string>(s => BusyText = s);
            var result = await aiAssistantService.RunConversationTurnAsync(conversation, message, progress, cts.Token);
            if (myGeneration != generation)
            {
                return; // the user reset the conversation mid-turn; don't repopulate it
            }
            if (result.Success)
            {
                var assistantText = string.IsNullOrWhiteSpace(result.Text) ? "(No reply.)" : result.Text;
                AddLine(SupportChatMessageItem.Assistant(assistantText), result.ToolNames);
            }
            else
            {
                AddLine(SupportChatMessageItem.System(result.Text));
            }
            // Runs only after a successful or failed reply, so cards appear below the reply that
            // produced them.
            RenderActions();
        }
        catch (OperationCanceledException)
        {
            // Stop clicked, or a new conversation was started: not an error.
            logger.LogInformation("Support chat turn stopped (Stop clicked, or a new conversation was started)");
            // A cancel caused by New conversation must not add "Stopped." to the fresh transcript.
            if (myGeneration == generation)
            {
                AddLine(SupportChatMessageItem.System("Stopped."));
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Support chat turn failed");
            if (myGeneration == generation)
            {
                AddLine(SupportChatMessageItem.System("Something went wrong answering that. Please try again, or use Help > Live Support."));
            }
        }
        finally
        {
            // A later turn may have replaced turnCts; clearing it only when it is still ours
            // avoids dropping another turn's Stop token.
            if (ReferenceEquals(turnCts, cts))
            {
                turnCts = null;
            }
            // After a reset the new conversation owns IsBusy; a stale turn must not flip it.
            if (myGeneration == generation)
            {
                IsBusy = false;
                BusyText = string.Empty;
            }
        }
    }

    /// <summary>The Stop control's CanExecute (mirrors IsBusy for the button's enabled state).</summary>
    public bool CanCancel() => IsBusy;

    /// <summary>Stop the in-flight turn. The turn catches it and logs "Stopped."</summary>
    [Command]
    public void Cancel()
    {
        try
        {
            // Reads the field once via ?. so a null after the turn finishes is a no-op.
            turnCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // A turn's finally disposed the source between the read and the call; nothing to stop.
        }
    }

    /// <summary>Open the hand-off card, pre-filling name/email from the store contact when blank.</summary>
    [Command]
    public void RequestHuman()
    {
        HandoffError = null;
        IsHandoffVisible = true;

        if (string.IsNullOrWhiteSpace(CustomerName) || string.IsNullOrWhiteSpace(CustomerEmail))
        {
            // Fire-and-forget: the card opens at once and fields fill in later; the method
            // swallows and logs its own failures.
            _ = PrefillFromStoreContactsAsync();
        }
    }

    private async Task PrefillFromStoreContactsAsync()
    {
        try
        {
            var storeNumber = applicationSettingsService.StoreNumber;
            var vendorId = applicationSettingsService.PrimaryVendorId;
            // Without a store number or a positive vendor id there is no contact lookup to make.
            if (string.IsNullOrWhiteSpace(storeNumber) || vendorId <= 0)
            {
                return;
            }
            var contacts = await apiClientService.GetStoreContactsAsync(storeNumber, vendorId, false, false);
            var contact = PickHandoffContact(contacts?.Contacts);
            if (contact == null)
            {
                return;
            }

            // Only blank fields are filled so text the user typed while the lookup ran is kept.
            if (string.IsNullOrWhiteSpace(CustomerName))
            {
                CustomerName = $"{contact.FirstName} {contact.LastName}".Trim();
            }
            if (string.IsNullOrWhiteSpace(CustomerEmail))
            {
                CustomerEmail = contact.Email?.Trim() ?? string.Empty;
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Support chat could not pre-fill the hand-off card from store contacts");
        }
    }

    /// <summary>
    /// Picks the contact to pre-fill on the hand-off card. Prefers the primary contact with an
    /// email, then any contact with an email, then just the primary contact; support-employee
    /// rows and rows without a ContactId or a name are never used.
    /// </summary>
    public static IssueContactOption? PickHandoffContact(IEnumerable<IssueContactOption>? contacts)
    {
        // Filters first so every fallback tier shares the same exclusions; returns null on null or
        // empty input.
        var list = (contacts ?? []).Where(c => !c.IsSupportEmployee && c.ContactId.HasValue && (!string.IsNullOrWhiteSpace(c.FirstName) || !string.IsNullOrWhiteSpace(c.LastName))).ToList();
        return list.FirstOrDefault(c => c.IsPrimaryContact && !string.IsNullOrWhiteSpace(c.Email))
               ?? list.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.Email))
               ?? list.FirstOrDefault(c => c.IsPrimaryContact);
    }

    [Command]
    public void CancelHandoff()
    {
        HandoffError = null;
        IsHandoffVisible = false;
    }

    public bool CanSubmitHandoff() => !IsHandingOff;

    /// <summary>
    /// Validate the card, remember the identity, and ask the server to hand the conversation off:
    /// "LiveChat" opens the rep's chat in the browser, "Emailed" sends the transcript to support.
    /// </summary>
    [Command]
    public async Task SubmitHandoff()
    {
        var name = (CustomerName ?? string.Empty).Trim();
        var email = (CustomerEmail ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            HandoffError = "Please enter your name.";
            return;
        }
        // Email is checked after trimming, so surrounding spaces are not a validation failure.
        if (!EmailRx.IsMatch(email))
        {
            HandoffError = "Please enter a valid email address so support can reply.";
            return;
        }

        HandoffError = null;
        IsHandingOff = true;
        try
        {
            // Identity is saved even if the hand-off later fails, so the next open pre-fills it.
            await SaveCustomerIdentityAsync(name, email);
            // Creating the server row here also queues the visible lines, which the next await
            // then flushes.
            var conversationId = await EnsureServerConversationAsync();
            SupportChatHandoffResponse? response = null;
            if (conversationId is { } id)
            {
                // Waiting on the tail ensures every queued batch has posted (or failed) before
                // hand-off; post failures are logged, not thrown.
                await transcriptTail; // the server must hold the whole transcript before it hands off
                response = await apiClientService.HandoffSupportChatAsync(id, new SupportChatHandoffRequest
                {
                    CustomerName = name,
                    CustomerEmail = email
                });
            }

            // A null response (no server conversation) and any unknown outcome fall through to the
            // failure message.
            switch (response?.Outcome)
            {
                case "LiveChat":
                    if (TryOpenBrowser(response.ChatUrl))
                    {
                        AddLine(SupportChatMessageItem.System(LiveChatText));
                        IsHandoffVisible = false;
                        return;
                    }
                    // LiveChat with an unusable or unopenable link counts as a failure and keeps
                    // the card open.
                    break;
                case "Emailed":
                    AddLine(SupportChatMessageItem.System(EmailedText(email)));
                    IsHandoffVisible = false;
                    return;
            }

            logger.LogWarning("Support chat hand-off did not complete: outcome {Outcome}, message {Message}", response?.Outcome ?? "(no response)", response?.Message);
            AddLine(SupportChatMessageItem.System(FailedHandoffText));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Support chat hand-off failed");
            AddLine(SupportChatMessageItem.System(FailedHandoffText));
        }
        finally
        {
            IsHandingOff = false;
        }
    }

    /// <summary>Start the chosen lesson.</summary>
    [Command]
    public void StartLesson(SupportChatMessageItem? item)
    {
        if (string.IsNullOrWhiteSpace(item?.LessonId))
        {
            return;
        }

        try
        {
            trainingLauncher.Start(item.LessonId);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Support chat could not start lesson {LessonId}", item.LessonId);
            AddLine(SupportChatMessageItem.System("That lesson couldn't be started. You can find it under Help > Training / Guide Mode."));
        }
    }

    /// <summary>Open the issue-report form pre-filled from a drafted issue card.</summary>
    [Command]
    public async Task OpenIssueDraft(SupportChatMessageItem? item)
    {
        if (item?.CardTitle == null || OpenIssueDraftHandler == null)
        {
            return;
        }

        try
        {
            await OpenIssueDraftHandler(item.CardTitle, item.IssueDescription ?? string.Empty);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Support chat could not open the issue draft");
        }
    }

    /// <summary>Drop the current conversation (stopping any turn) and start over with the greeting.</summary>
    [Command]
    public void NewConversation()
    {
        // Bumped first so any in-flight continuation sees itself stale before Cancel triggers its
        // catch.
        generation++;
        Cancel();
        // Cleared here because the cancelled turn's finally will not match a later source once a
        // new send replaces it.
        turnCts = null;
        conversation = null;
        sink = new SupportChatActionSink();
        serverConversationId = null;
        // Pending posts for the old conversation continue in the background but no longer gate the
        // new one.
        transcriptTail = Task.CompletedTask;
        // Reset directly since the stale turn's finally skips it after the generation bump.
        IsBusy = false;
        BusyText = string.Empty;
        IsHandoffVisible = false;
        HandoffError = null;
        DraftText = string.Empty;
        ResetToGreeting();
    }

    /// <summary>The hand-off result message shown when the conversation was emailed to support.</summary>
    public static string EmailedText(string email) =>
        $"Nobody is available right now, so I've sent this conversation to support. You'll get a reply at {email}.";

    private IEnumerable<AiTool> BuildTools(SupportChatActionSink actionSink) =>
        docsToolset.GetTools()
            .Concat(lessonToolset.GetTools(actionSink))
            .Concat(supportToolset.GetTools(actionSink))
            .Concat(roundingToolset.GetTools())
            .Concat(strategyToolset.GetTools());

    /// <summary>
    /// Clears without posting; the greeting is never mirrored to the server transcript.
    /// </summary>
    private void ResetToGreeting()
    {
        Messages.Clear();
        Messages.Add(SupportChatMessageItem.Assistant(GreetingText));
        ShowSuggestions = true;
        MessageAdded?.Invoke(this, EventArgs.Empty);
    }

    // Turns the actions the tools raised this turn into cards (or opens the hand-off card).
    private void RenderActions()
    {
        // Drain empties the sink so actions render once, even if a later turn raises none.
        foreach (var action in sink.Drain())
        {
            switch (action)
            {
                case LessonOfferAction lesson:
                    AddLine(new SupportChatMessageItem
                    {
                        Role = SupportChatRole.Assistant,
                        Kind = SupportChatItemKind.LessonOffer,
                        LessonId = lesson.LessonId,
                        CardTitle = lesson.Title,
                        Text = lesson.Reason ?? "A Guided Lesson walks you through this inside AlveTro."
                    }, null, $"[Offered lesson: {lesson.Title}]");
                    break;
                case IssueDraftAction draft:
                    AddLine(new SupportChatMessageItem
                    {
                        Role = SupportChatRole.Assistant,
                        Kind = SupportChatItemKind.IssueDraft,
                        CardTitle = draft.Title,
                        IssueDescription = draft.Description,
                        Text = draft.Description
                    }, null, $"[Drafted issue: {draft.Title}]");
                    break;
                case HumanRequestAction:
                    RequestHuman();
                    break;
            }
        }
    }

    private void AddLine(SupportChatMessageItem item, IReadOnlyList<string>? toolNames = null, string? transcriptText = null)
    {
        Messages.Add(item);
        MessageAdded?.Invoke(this, EventArgs.Empty);
        // Before the server row exists, lines are only shown; EnsureServerConversationAsync later
        // backfills them.
        if (serverConversationId is { } id)
        {
            QueueTranscript(id, [ToTranscript(item, toolNames, transcriptText)]);
        }
    }

    private static SupportChatTranscriptMessage ToTranscript(SupportChatMessageItem item, IReadOnlyList<string>? toolNames = null, string? transcriptText = null) =>
        new()
        {
            Role = item.Role.ToString(),
            Content = transcriptText ?? item.Text,
            ToolNames = toolNames != null && toolNames.Count > 0 ? string.Join(",", toolNames.Distinct()) : null
        };

    // ===== Transcript-on-server ============================================================

    /// <summary>
    /// Creates the session's server row the first time a turn runs, then enqueues the lines
    /// already shown. Transcript mirroring never blocks the live chat: a create failure is
    /// logged and the next send retries.
    /// </summary>
    private async Task<Guid?> EnsureServerConversationAsync()
    {
        if (serverConversationId is { } existingId)
        {
            return existingId;
        }

        var myGeneration = generation;
        Guid? created = null;
        try
        {
            created = await apiClientService.StartSupportChatConversationAsync(new SupportChatStartRequest
            {
                StoreName = applicationSettingsService.StoreName,
                VendorName = applicationSettingsService.PrimaryVendorName,
                PosSystem = applicationSettingsService.PointOfSaleSystemTypeName,
                AppVersion = AlveTroVersionSettings.ProgramVersionSemVer,
                MachineName = Environment.MachineName
            });
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Support chat conversation could not be created");
        }

        // A row created after a reset is abandoned, so the new conversation does not inherit the
        // old session.
        if (created is not { } id || myGeneration != generation)
        {
            if (!created.HasValue)
            {
                logger.LogWarning("Support chat is running without a server transcript (conversation not created)");
            }
            return null;
        }

        serverConversationId = id;
        // The chat conversation is tagged with the server id when it already exists; a later one
        // is not tagged here.
        if (conversation != null)
        {
            conversation.SessionId = id.ToString();
        }

        // Enqueue the visible transcript in order; action cards are stored as their short summaries.
        var initialLines = Messages.Skip(1) // the client greeting is not part of the stored transcript
            .Select(m => ToTranscript(
                m,
                null,
                m.Kind switch
                {
                    SupportChatItemKind.LessonOffer => $"[Offered lesson: {m.CardTitle}]",
                    SupportChatItemKind.IssueDraft => $"[Drafted issue: {m.CardTitle}]",
                    _ => null
                }))
            .ToList();
        QueueTranscript(id, initialLines);
        return id;
    }

    private void QueueTranscript(Guid id, IReadOnlyList<SupportChatTranscriptMessage> lines)
    {
        if (lines.Count == 0)
        {
            return;
        }
        // Each batch chains onto the previous tail, so posts run strictly one after another in
        // call order.
        var previous = transcriptTail;
        transcriptTail = PostAfterAsync(previous, id, lines);
    }

    private async Task PostAfterAsync(Task previous, Guid id, IReadOnlyList<SupportChatTranscriptMessage> lines)
    {
        try
        {
            // Only ordering matters here; the earlier result is ignored.
            await previous;
        }
        catch
        {
            // A failed earlier post must not block this one.
        }

        try
        {
            // A false return is logged and not retried; the batch is lost from the server
            // transcript.
            if (!await apiClientService.PostSupportChatMessagesAsync(id, lines))
            {
                logger.LogWarning("Support chat transcript post failed for conversation {ConversationId} ({Count} lines)", id, lines.Count);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Support chat transcript post threw for conversation {ConversationId}", id);
        }
    }

    // ===== Hand-off ========================================================================

    // Remembers the hand-off card's name/email for the next time the card opens.
    private async Task SaveCustomerIdentityAsync(string name, string email)
    {
        try
        {
            // Name is written first; if it throws, the email is not saved either.
            await applicationSettingsService.SetValueAsync(ApplicationSettingKey.SupportChatCustomerName, name);
            await applicationSettingsService.SetValueAsync(ApplicationSettingKey.SupportChatCustomerEmail, email);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not remember the support chat name/email");
        }
    }

    // Opens the live chat link in the default browser; only absolute http/https links are opened.
    private bool TryOpenBrowser(string? url)
    {
        // Rejects non-web schemes, e.g. file: or custom protocols, before handing the link to the
        // shell.
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            logger.LogWarning("Support chat hand-off returned LiveChat without a usable ChatUrl");
            return false;
        }

        try
        {
            // UseShellExecute is needed on .NET to open a URL in the default browser.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not open the live chat in the browser");
            return false;
        }
    }

    /// <summary>
    /// Returns the first value with non-whitespace content, trimmed; empty when none qualifies.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;
}
