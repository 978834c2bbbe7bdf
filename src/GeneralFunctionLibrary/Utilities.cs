/*
 * Assorted helpers: keeping a form's rectangle on screen, a crash marker, a one-time
 * initialisation flag, a recently-used history list, a FIX message builder, and lookups of the
 * program's version and patcher path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using L2.GeneralFunctionLibrary.ConfigDatabase;
using L2.GeneralFunctionLibrary.Logger;

namespace L2.GeneralFunctionLibrary
{
	// Keeps a form's rectangle inside the screens' working area.
	public static class LocationValidator
	{
		public static Point GetVisiblePoint(int width, int height, Point point)
		{
			// Screen.FromPoint gives the screen that contains the point or, failing that, the
			// nearest one.
			Rectangle area = Screen.FromPoint(point).WorkingArea;
			// Clamps the left edge. With an area from 0 to 1920, a width of 400 and X 1700:
			// Min(1700, 1520) = 1520, then Max(0, 1520) = 1520. A form wider than the area gets
			// the area's left edge, so its top-left corner stays visible.
			int x = Math.Max(area.Left, Math.Min(point.X, area.Right - width));
			int y = Math.Max(area.Top, Math.Min(point.Y, area.Bottom - height));
			return new Point(x, y);
		}

		public static Point GetVisiblePointRetainValid(int width, int height, Point point)
		{
			// The point is kept only when the whole rectangle lies inside a single screen's
			// working area. A rectangle that spans two screens is in neither, so it is clamped
			// onto the screen of its point.
			foreach (Screen screen in Screen.AllScreens)
			{
				if (screen.WorkingArea.Contains(new Rectangle(point, new Size(width, height))))
					return point;
			}
			return GetVisiblePoint(width, height, point);
		}

		public static void EnsureIsOnScreen(Form form)
		{
			form.Location = GetVisiblePoint(form.Width, form.Height, form.Location);
		}
	}
}

namespace L2.GeneralFunctionLibrary.Utilities
{
	// A marker made at first use and removed by ShutDown: one found at the next start means an unclean exit.
	public class CrashCheck
	{
		private static CrashCheck _instance;
		private static readonly string Marker = Path.Combine(ConfigDatabaseLegacy.UserFolder, "running.marker");

		private CrashCheck()
		{
			// The marker still holds the previous run's start time, and that time is logged.
			if (File.Exists(Marker))
				Logger.Logger.Log(LogLevel.WARN, "The last run did not shut down cleanly (started " + File.ReadAllText(Marker) + ")");
			// Overwrites the marker with this run's start time.
			File.WriteAllText(Marker, DateTime.Now.ToString("u"));
		}

		/// <summary>
		/// Created lazily and without a lock, so the marker check runs on first use of Instance.
		/// </summary>
		public static CrashCheck Instance => _instance ?? (_instance = new CrashCheck());

		public void ShutDown()
		{
			// File.Delete does not throw when the marker is already gone.
			File.Delete(Marker);
		}
	}

	public class InitEvent
	{
		public static InitEvent Instance { get; } = new InitEvent();

		public bool IsInitComplete { get; private set; }

		public void FlagInitComplete()
		{
			// Nothing sets the flag back to false.
			IsInitComplete = true;
			Logger.Logger.Log(LogLevel.INFO, "Initialisation complete");
		}
	}

	public class TestHarness
	{
		public string Path { get; set; }
		public string Form { get; set; }
	}
}

namespace L2.GeneralFunctionLibrary.ComponentInterfaces
{
	public class HistoryItem
	{
		public HistoryItem(string symbol, string symbolSfx, string shortName = null)
		{
			Symbol = symbol;
			SymbolSfx = symbolSfx;
			ShortName = shortName;
		}

		public string Symbol { get; }
		public string SymbolSfx { get; }
		public string ShortName { get; }
	}

	// Most recent first, no two items for one symbol.
	public class HistoryList : IEnumerable<HistoryItem>
	{
		private readonly List<HistoryItem> _items = new List<HistoryItem>();

		/// <summary>
		/// Add and the enumerator take no lock themselves; code that shares a list across threads
		/// has to lock this object around both.
		/// </summary>
		public object SyncRoot { get; } = new object();

		public void Add(HistoryItem item)
		{
			// Matches on Symbol alone, ignoring the suffix. For example, [B, A] with A added again
			// becomes [A, B].
			_items.RemoveAll(i => i.Symbol == item.Symbol);
			_items.Insert(0, item);
		}

		public IEnumerator<HistoryItem> GetEnumerator()
		{
			// Enumerates the live list, so an Add during enumeration makes the enumerator throw.
			return _items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public interface IHistoryListManager
	{
		HistoryList GetHistoryList(string name);
	}
}

namespace L2.GeneralFunctionLibrary.Fix
{
	public enum FixTag
	{
		ClientOrderId = 11
	}

	// FIX tag=value text, each field closed by SOH.
	public class FixMessage
	{
		/// <summary>
		/// The sorted keys write fields in ascending tag order, and setting a tag again replaces
		/// its value.
		/// </summary>
		private readonly SortedDictionary<int, string> _fields = new SortedDictionary<int, string>();

		public void Set(FixTag tag, string value)
		{
			_fields[(int)tag] = value;
		}

		public override string ToString()
		{
			var text = new StringBuilder();
			foreach (KeyValuePair<int, string> field in _fields)
				text.Append(field.Key).Append('=').Append(field.Value).Append('\u0001');
			return text.ToString();
		}
	}
}

namespace L2.GeneralFunctionLibrary.VersionHandler
{
	public class VersionNumberHandler
	{
		public string GetVersion()
		{
			// GetEntryAssembly can be null when managed code is hosted from unmanaged code, so the
			// executing assembly is the fallback.
			Assembly program = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			return FileVersionInfo.GetVersionInfo(program.Location).FileVersion;
		}

		public string GetPatcherLocation()
		{
			// Builds the path only; it does not check that the file exists.
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "L2Patcher.exe");
		}
	}
}
