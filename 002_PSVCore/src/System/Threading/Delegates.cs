using System.Security;
namespace System.Threading
{
	/// <summary>
	/// Represents the method invoked when a thread exits
	/// </summary>
	/// <param name="e"></param>
	public delegate void ThreadCompleted(ThreadCompletedEventArgs e);

	/// <summary>
	/// Counterpart to ThreadCompleted, taking progress arguments instead of completion arguments.
	/// </summary>
	public delegate void ThreadProgress(ThreadProgressEventArgs e);
}
