using System;
namespace WipService
{
	/// <summary>
	/// The kernel calls the service needs, done through the framework so that they run under Mono as well
	/// </summary>
	public class NTKernel
	{
		/// <summary>
		/// Milliseconds since the system started
		/// </summary>
		/// <returns></returns>
		public static uint GetTickCount() {
			return (uint)Environment.TickCount;
		}
	}
}
