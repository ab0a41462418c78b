/*
 * Thin async wrappers that pass file work to the platform's IFileControls implementation. That
 * implementation is looked up through DependencyService on every call. Bundled resources and app
 * files are read by separate methods.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SolroNia.Models.Core
{
	public class MyFile
	{
		public interface IFileControls
		{
			Task<bool> IExists(string filename);
			Task<byte[]> IReadFileBytes(string filename);
			Task<byte[]> IReadResourceBytes(string filename);
			/// <summary>
			/// Offset and length let a caller write part of an array without copying it.
			/// </summary>
			Task IWrite(string filename, byte[] content, int offset, int length);
			Task IRename(string oldFilename, string newFilename);
		}

		public static async Task<bool> Exists(string filename)
		{
			return await DependencyService.Get<IFileControls>().IExists(filename);
		}

		public static async Task<byte[]> ReadResourceBytes(string filename)
		{
			return await DependencyService.Get<IFileControls>().IReadResourceBytes(filename);
		}

		public static async Task<byte[]> ReadFileBytes(string filename)
		{
			return await DependencyService.Get<IFileControls>().IReadFileBytes(filename);
		}

		public static async Task Write(string filename, byte[] content, int offset, int length)
		{
			await DependencyService.Get<IFileControls>().IWrite(filename, content, offset, length);
		}

		/// <summary>
		/// Callers can write to a temporary name and then rename it over the final one.
		/// </summary>
		public static async Task Rename(string oldFilename, string newFilename)
		{
			await DependencyService.Get<IFileControls>().IRename(oldFilename, newFilename);
		}
	}
}
