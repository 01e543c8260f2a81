using System;
using System.IO;
using System.Threading;
namespace WipService
{
	/// <summary>
	/// A named mutex, shared by every process that opens the same name.
	/// 
	/// On Windows it is the kernel's named mutex.  Under Mono named mutexes stay inside one process,
	/// so there the process also takes a lock on the first byte of a file of that name in the temp folder.
	/// </summary>
	public class Mutex
	{
		System.Threading.Mutex mutex;
		/// <summary>
		/// The lock file under Mono, null on Windows
		/// </summary>
		FileStream lockfile;

		Mutex(System.Threading.Mutex m, FileStream f) {
			mutex = m;
			lockfile = f;
		}

		/// <summary>
		/// Open the existing named mutex
		/// </summary>
		/// <param name="name"></param>
		/// <param name="inheritHandle"></param>
		/// <returns></returns>
		public static Mutex OpenMutex(string name, bool inheritHandle) {
			try {
				if (Environment.OSVersion.Platform == PlatformID.Win32NT)
					return new Mutex(System.Threading.Mutex.OpenExisting(name), null);
				return new Mutex(new System.Threading.Mutex(false, name), new FileStream(Path.Combine(Path.GetTempPath(), name), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
			} catch (Exception e) {
				throw new MutexFailedException(e.Message);
			}
		}

		/// <summary>
		/// Create the named mutex
		/// </summary>
		/// <param name="name"></param>
		/// <param name="initiallyOwned"></param>
		/// <returns></returns>
		public static Mutex CreateMutex(string name, bool initiallyOwned) {
			try {
				FileStream f = null;
				if (Environment.OSVersion.Platform != PlatformID.Win32NT)
					f = new FileStream(Path.Combine(Path.GetTempPath(), name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
				Mutex m = new Mutex(new System.Threading.Mutex(false, name), f);
				if (initiallyOwned)
					m.GetMutexMapping(Timeout.Infinite);
				return m;
			} catch (Exception e) {
				throw new MutexFailedException(e.Message);
			}
		}

		/// <summary>
		/// Wait for the mutex
		/// </summary>
		/// <param name="milliseconds"></param>
		/// <returns>true once this process holds it, false when the time runs out</returns>
		public bool GetMutexMapping(int milliseconds) {
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			try {
				if (!mutex.WaitOne(milliseconds))
					return false;
			} catch (AbandonedMutexException) {
				// its last owner ended without releasing it, it is ours now
			}
			while (lockfile != null) {
				try {
					lockfile.Lock(0, 1);
					break;
				} catch (IOException) {
					if (milliseconds != Timeout.Infinite && DateTime.Now > end) {
						mutex.ReleaseMutex();
						return false;
					}
					Thread.Sleep(10);
				}
			}
			return true;
		}

		public void ReleaseMutexMapping() {
			if (lockfile != null)
				lockfile.Unlock(0, 1);
			mutex.ReleaseMutex();
		}

		/// <summary>
		/// Release the handles.  Closing the lock file drops every lock this process holds on it,
		/// so it is closed while holding the named mutex, when no other Mutex of this process holds the lock
		/// </summary>
		public void Close() {
			mutex.WaitOne();
			if (lockfile != null)
				lockfile.Close();
			mutex.ReleaseMutex();
			mutex.Close();
		}
	}

	public class MutexFailedException : Exception
	{
		public MutexFailedException(string message) : base(message) {
		}
	}
}
