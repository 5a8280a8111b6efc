/*
 * Routes clipboard calls through the retrying helper without a logger, so on failure GetText
 * returns empty text and SetText just returns.
 */
namespace AlveTro.Services;

public class ClipboardService : IClipboardService
{
   public string GetText()
   {
      ClipboardHelper.TryGetText(out var text);
      return text;
   }

   public void SetText(string value)
   {
      ClipboardHelper.TrySetText(value);
   }

   public bool TrySetText(string value)
   {
      return ClipboardHelper.TrySetText(value);
   }
}
