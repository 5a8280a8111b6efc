/*
 * Enumerates button combinations for a prompt, with explicit integer codes from zero.
 */
namespace FileTransfer {
	public enum ButtonSet : int {
		OK = 0,
		OKCancel = 1,
		AbortRetryIgnore = 2,
		YesNoCancel = 3,
		YesNo = 4,
		RetryCancel = 5,
	}
}
