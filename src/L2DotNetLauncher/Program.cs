using System;
using System.Windows.Forms;
using L2.GeneralFunctionLibrary.Launcher;

namespace L2DotNetLauncher
{
	// The start, which the rest of the L2 program would hold.
	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			// Mono's X11 driver shares its input-method state between the GUI threads without a guard; the trade book has a thread of its own.
			Environment.SetEnvironmentVariable("MONO_WINFORMS_XIM_STYLE", "disabled");
			Form parentForm = new Form();
			// Reading Handle creates the hidden form's native window on this thread before the
			// launcher receives it.
			IntPtr handle = parentForm.Handle;
			DotNetLauncher launcher = new DotNetLauncher(parentForm);
			L2Application.Provider = launcher;
			launcher.SetupInterestListeners();
			// No main form is given, so the loop ends only on Application.Exit.
			Application.Run();
		}
	}
}
