/*
 * Speaks a line by playing a recorded audio file or by synthesizing the text, and lets the caller
 * await its end. Each SpeakAsync stops current playback and stores a fresh completion source in
 * _pending. Synthesizer and player events, Stop and cancellation complete that source, so the call
 * returns when speech ends, is replaced or is cancelled.
 */
using System.IO;
using System.Speech.Synthesis;
using System.Windows.Media;

namespace AlveTro.Training.Speech;

public sealed class WindowsNarrator : INarrator, IDisposable
{
    private readonly SpeechSynthesizer _synth = new();
    private readonly MediaPlayer _player = new();
    private TaskCompletionSource? _pending;
    private Prompt? _prompt;

    public WindowsNarrator()
    {
        _synth.SetOutputToDefaultAudioDevice();
        _synth.Rate = 0;

        // Prefer a neural ("Natural") English voice when one is installed,
        // else Zira, else whatever the machine's default is.
        var voice = _synth.GetInstalledVoices()
            .Where(v => v.Enabled && v.VoiceInfo.Culture.Name.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(v => v.VoiceInfo.Name.Contains("Natural", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(v => v.VoiceInfo.Name.Contains("Zira", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();

        if (voice is not null)
        {
            _synth.SelectVoice(voice.VoiceInfo.Name);
        }

        _synth.SpeakCompleted += (_, e) =>
        {
            // Comparing prompts stops the completion of a cancelled earlier utterance from ending
            // the newer one.
            if (e.Prompt == _prompt)
            {
                _pending?.TrySetResult();
            }
        };
        _player.MediaEnded += (_, _) => _pending?.TrySetResult();
        _player.MediaFailed += (_, _) => _pending?.TrySetResult();
    }

    public string VoiceName => _synth.Voice.Name;

    public async Task SpeakAsync(string? text, string? audioPath, CancellationToken cancellationToken)
    {
        Stop();
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Keeps awaiting code from running inline inside the event handlers or Stop that complete
        // this source.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending = tcs;

        // Runs on the player's dispatcher and stops playback only if this call is still the
        // current one, so a late cancellation cannot cut off a newer utterance.
        using var reg = cancellationToken.Register(() => _player.Dispatcher.InvokeAsync(() =>
        {
            if (_pending == tcs)
            {
                Stop();
            }
            tcs.TrySetCanceled();
        }));

        // A recording takes precedence over text; with neither, the call finishes at once.
        if (!string.IsNullOrWhiteSpace(audioPath) && File.Exists(audioPath))
        {
            _player.Open(new Uri(Path.GetFullPath(audioPath)));
            _player.Play();
        }
        else if (!string.IsNullOrWhiteSpace(text))
        {
            _prompt = _synth.SpeakAsync(text);
        }
        else
        {
            tcs.TrySetResult();
        }

        try
        {
            // Cancellation ends the call quietly instead of throwing.
            await tcs.Task.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancelled through the token.
        }
    }

    public void Stop()
    {
        _synth.SpeakAsyncCancelAll();
        _player.Stop();
        _player.Close();
        // Lets a caller still awaiting the previous utterance return.
        _pending?.TrySetResult();
        _pending = null;
        _prompt = null;
    }

    public void Dispose()
    {
        Stop();
        _synth.Dispose();
        _player.Close();
    }
}
