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
			Form parentForm = new Form();
			IntPtr handle = parentForm.Handle;
			DotNetLauncher launcher = new DotNetLauncher(parentForm);
			L2Application.Provider = launcher;
			launcher.SetupInterestListeners();
			Application.Run();
		}
	}
}
