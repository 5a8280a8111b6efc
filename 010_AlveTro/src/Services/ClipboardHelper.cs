using System.Windows;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Hardened writes to the shared clipboard.
///
/// <see cref="Clipboard"/> is a process-wide shared resource that another application can hold open at
/// any moment (password managers, screenshot tools, remote-desktop clients, Office…). When that races
/// with a write, .NET throws <see cref="System.Runtime.InteropServices.ExternalException"/>
/// (0x800401D0 CLIPBRD_E_CANT_OPEN) and the calling click handler can terminate the app.
///
/// The helper retries a few times with a short back-off and never rethrows: "the copy action failed"
/// is always a valid outcome.
/// </summary>
public static class ClipboardHelper
{
   /// <summary>
   /// Three attempts with two 150 ms sleeps between them, so a caller on the UI thread blocks for
   /// at most about 300 ms plus the clipboard calls before getting false.
   /// </summary>
   private const int MaxAttempts = 3;
   private const int RetryDelayMs = 150;

   /// <summary>
   /// Attempts to place <paramref name="value"/> on the clipboard, retrying briefly while it is
   /// contended. Returns <c>true</c> on success; on persistent contention returns <c>false</c> and
   /// logs a short warning rather than propagating the exception.
   /// </summary>
   public static bool TrySetText(string value, ILogger? logger = null) =>
      TryClipboardOperation(
         () =>
         {
            // A null value is written as an empty string, so a null is never passed to SetText.
            Clipboard.SetText(value ?? string.Empty);
         },
         "copy to",
         logger);

   /// <summary>
   /// Reads the clipboard's text, retrying briefly while it is contended. Returns <c>true</c> on
   /// success (including when the clipboard simply holds no text); returns <c>false</c> and logs a
   /// short warning rather than propagating the exception on persistent contention.
   /// </summary>
   public static bool TryGetText(out string text, ILogger? logger = null)
   {
      // Starts empty so that text is an empty string, never null, when every attempt fails.
      var captured = string.Empty;
      var ok = TryClipboardOperation(
         () =>
         {
            // Assigned inside the lambda because an out parameter cannot be captured; the value is
            // copied to text after the retries finish.
            captured = Clipboard.GetText();
         },
         "read from",
         logger);
      text = captured;
      return ok;
   }

   private static bool TryClipboardOperation(Action operation, string verb, ILogger? logger)
   {
      // Only ExternalException is retried; any other exception escapes on the first attempt and is
      // not turned into false.
      for (var attempt = 1; attempt <= MaxAttempts; attempt++)
      {
         try
         {
            operation();
            return true;
         }
         catch (System.Runtime.InteropServices.ExternalException ex)
         {
            // On the last attempt no sleep is done; the warning is logged once, and only when a
            // logger was passed.
            if (attempt == MaxAttempts)
            {
               logger?.LogWarning(ex, "Could not {Verb} the clipboard after {Attempts} attempts — another application is holding it open.", verb, MaxAttempts);
               return false;
            }

            // Short back-off then retry.
            System.Threading.Thread.Sleep(RetryDelayMs);
         }
      }

      // Reached only if MaxAttempts is below 1; the loop otherwise always returns from inside.
      return false;
   }
}
