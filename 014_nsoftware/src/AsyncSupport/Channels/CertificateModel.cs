using System.Threading.Tasks;

namespace CertificateModel
{
	/// <summary>The names the async channel classes use for members of StringTokenizer.</summary>
	partial class StringTokenizer
	{
	}

	/// <summary>The name the async session proxy uses to run a task from synchronous code.</summary>
	static partial class TaskHelper
	{
		public static void Run(Task task) { RunSync(task); }
	}
}
