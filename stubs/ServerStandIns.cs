// Stand-ins for the maker's servers and web pages, which can't be had here:
// SecomConnection is the server message connection, TradeCorrectionWebControl the trade-correction web page.
using System.Collections.Generic;
using System.Windows.Forms;
using L2.GeneralFunctionLibrary.Logger;

namespace L2.Messaging
{
	public class SecomConnection
	{
		public static SecomConnection Instance { get; } = new SecomConnection();

		// Nothing is subscribed to a server here; stopping clears what would be.
		public List<string> Subscriptions { get; } = new List<string>();

		public void StopAllMessages()
		{
			Subscriptions.Clear();
			Logger.Log(LogLevel.INFO, "All server messages stopped");
		}
	}
}

namespace L2.IECtrl
{
	public class TradeCorrectionWebControl : Form
	{
		public TradeCorrectionWebControl()
		{
			Text = "Trade Correction";
		}
	}
}
