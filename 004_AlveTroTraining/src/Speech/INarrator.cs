/*
 * Narration contract passed to each lesson player: speak a text with an audio path, or stop.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Training.Speech;

public interface INarrator
{
    Task SpeakAsync(string text, string audioPath, CancellationToken cancellationToken);
    void Stop();
}
