/*
 * Starts the program by passing a new YukSeferProSektoru and the command-line arguments to
 * Baslat.Calistir, whose return value becomes the process exit code.
 */
using System;
using CY.Arayuz;
using CY.Veri;

namespace YukSeferPro
{
	// ═══════════════════════════════════════════════════════════════
	// GİRİŞ NOKTASI
	// ═══════════════════════════════════════════════════════════════
	public static class Giris
	{
		/// <summary>
		/// Runs the main thread in a single-threaded COM apartment.
		/// </summary>
		[STAThread]
		public static int Main(string[] args)
		{
			return Baslat.Calistir(new YukSeferProSektoru(), args);
		}
	}
}
