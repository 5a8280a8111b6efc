/*
 * Enumerates block cipher chaining modes as fixed integer codes one through seven.
 */
using System.Linq.Expressions;

namespace FileTransfer {
	public enum BlockCipherMode : int {
		CBC = 1,
		ECB = 2,
		OFB = 3,
		CFB = 4,
		CTS = 5,
		CTR = 6,
		XTS = 7,
	}
}
