/*
 * Answer codes for a prompt; None is zero, so it is the default value.
 */
namespace FileTransfer {
	public enum UserResponse : int {
		None = 0,
		OK = 1,
		Cancel = 2,
		Abort = 3,
		Retry = 4,
		Ignore = 5,
		Yes = 6,
		No = 7,
	}
}
