using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Rem.Tests
{
	/// <summary>
	///		A virtual serial cable: socat joins two pseudo-terminals, linked in a temporary folder.
	///		The library opens LibraryEnd, the recorder stand-in RecorderEnd.
	/// </summary>
	sealed class Cable : IDisposable
	{
		readonly string folder = Path.Combine(Path.GetTempPath(), "rem-" + Guid.NewGuid().ToString("N"));
		readonly Process socat;

		public string LibraryEnd { get { return Path.Combine(folder, "a"); } }

		public string RecorderEnd { get { return Path.Combine(folder, "b"); } }

		public Cable()
		{
			Directory.CreateDirectory(folder);
			socat = Process.Start(new ProcessStartInfo("socat", "pty,rawer,link=" + LibraryEnd + " pty,rawer,link=" + RecorderEnd) { UseShellExecute = false });
			for (int i = 0; i < 100 && !(File.Exists(LibraryEnd) && File.Exists(RecorderEnd)); i++)
				Thread.Sleep(50);
		}

		public void Dispose()
		{
			if (!socat.HasExited)
				socat.Kill();
			socat.WaitForExit();
			Directory.Delete(folder, true);
		}
	}
}
