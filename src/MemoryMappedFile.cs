using System;
using System.IO;
using System.IO.MemoryMappedFiles;
namespace WipService
{
	/// <summary>
	/// A named block of shared memory, shared by every process that opens the same name.
	/// 
	/// On Windows it is the kernel's named object.  Under Mono named maps stay inside one process,
	/// so there the block is a file of that name in the temp folder.
	/// </summary>
	public class MemoryMappedFile
	{
		System.IO.MemoryMappedFiles.MemoryMappedFile map;

		MemoryMappedFile(System.IO.MemoryMappedFiles.MemoryMappedFile m) {
			map = m;
		}

		/// <summary>
		/// Open the existing named block
		/// </summary>
		/// <param name="name"></param>
		/// <param name="inheritHandle"></param>
		/// <returns></returns>
		public static MemoryMappedFile OpenFile(string name, bool inheritHandle) {
			try {
				if (Environment.OSVersion.Platform == PlatformID.Win32NT)
					return new MemoryMappedFile(System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(name));
				return new MemoryMappedFile(System.IO.MemoryMappedFiles.MemoryMappedFile.CreateFromFile(Path.Combine(Path.GetTempPath(), name), FileMode.Open));
			} catch (Exception e) {
				throw new MemoryMappingFailedException(e.Message);
			}
		}

		/// <summary>
		/// Create the named block
		/// </summary>
		/// <param name="name"></param>
		/// <param name="size"></param>
		/// <returns></returns>
		public static MemoryMappedFile CreateFile(string name, int size) {
			try {
				if (Environment.OSVersion.Platform == PlatformID.Win32NT)
					return new MemoryMappedFile(System.IO.MemoryMappedFiles.MemoryMappedFile.CreateNew(name, size));
				return new MemoryMappedFile(System.IO.MemoryMappedFiles.MemoryMappedFile.CreateFromFile(Path.Combine(Path.GetTempPath(), name), FileMode.CreateNew, null, size));
			} catch (Exception e) {
				throw new MemoryMappingFailedException(e.Message);
			}
		}

		/// <summary>
		/// A view of the block, size 0 meaning to the block's end
		/// </summary>
		/// <param name="offset"></param>
		/// <param name="size"></param>
		/// <returns></returns>
		public MemoryMappedFileView CreateView(long offset, long size) {
			return new MemoryMappedFileView(map.CreateViewAccessor(offset, size));
		}

		public void Close() {
			map.Dispose();
		}
	}

	public class MemoryMappedFileView
	{
		MemoryMappedViewAccessor view;

		public MemoryMappedFileView(MemoryMappedViewAccessor v) {
			view = v;
		}

		/// <summary>
		/// The length of the view in bytes
		/// </summary>
		public int Size {
			get { return (int)view.Capacity; }
		}

		public void ReadBytes(byte[] b) {
			view.ReadArray(0, b, 0, b.Length);
		}

		public void WriteBytes(byte[] b) {
			view.WriteArray(0, b, 0, b.Length);
		}

		public void WriteByte(byte value, int position) {
			view.Write(position, value);
		}

		public void Close() {
			view.Dispose();
		}
	}

	public class MemoryMappingFailedException : Exception
	{
		public MemoryMappingFailedException(string message) : base(message) {
		}
	}
}
