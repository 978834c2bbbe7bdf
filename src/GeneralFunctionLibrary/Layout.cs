/*
 * Describes a window's place in a saved layout, and stores named lists of such windows in
 * Layouts.xml under the user's application-data folder. The file holds a Layouts root with one
 * Layout element per name and one Window element per window. A window's attributes carry its name,
 * on-top flag and bounds, and its text carries its parameters. ConfigDatabaseLegacy reads the
 * whole file on each call and UpdateLayout rewrites it, both under one lock per instance, so
 * nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using L2.GeneralFunctionLibrary.Layout;

namespace L2.GeneralFunctionLibrary.Layout
{
	public class LayoutNode
	{
		public const string LAST_USED_LAYOUT_NAME = "LastUsed";
		public const string DEFAULT_LAYOUT_NAME = "Default";

		public LayoutNode()
		{
		}

		public LayoutNode(string windowName, bool onTop, string parameters, Rectangle bounds)
		{
			WindowName = windowName;
			OnTop = onTop;
			Parameters = parameters;
			Bounds = bounds;
		}

		public string WindowName { get; set; }
		public string Parameters { get; set; }
		public bool OnTop { get; set; }
		public Rectangle Bounds { get; set; }
	}
}

namespace L2.GeneralFunctionLibrary.ConfigDatabase
{
	// Keeps named layouts in a file of the user's, so that a layout saved in one run is read in the next.
	public class ConfigDatabaseLegacy
	{
		/// <summary>
		/// Directory.CreateDirectory returns an existing folder without error, so the folder exists
		/// from the first use of the class and doc.Save never meets a missing folder.
		/// </summary>
		public static readonly string UserFolder = Directory.CreateDirectory(Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "L2Dealer")).FullName;
		private static readonly string LayoutFile = Path.Combine(UserFolder, "Layouts.xml");
		private readonly object _syncRoot = new object();

		public static ConfigDatabaseLegacy Instance { get; } = new ConfigDatabaseLegacy();

		/// <summary>
		/// Until the file exists, an empty Layouts root stands in, so a first read gives no nodes
		/// and a first update creates the file.
		/// </summary>
		private XmlDocument Load()
		{
			var doc = new XmlDocument();
			if (File.Exists(LayoutFile))
				doc.Load(LayoutFile);
			else
				doc.AppendChild(doc.CreateElement("Layouts"));
			return doc;
		}

		public List<LayoutNode> GetLayoutNodes(string name)
		{
			var nodes = new List<LayoutNode>();
			lock (_syncRoot)
			{
				foreach (XmlElement w in Load().DocumentElement.SelectNodes("Layout/Window"))
				{
					// Only windows under a Layout of the asked name are kept; an unknown name
					// gives an empty list.
					if (((XmlElement)w.ParentNode).GetAttribute("Name") != name)
						continue;
					// GetAttribute gives an empty string for a missing attribute, so a window
					// without X, Y, Width or Height makes int.Parse throw FormatException, while a
					// missing OnTop reads as false.
					nodes.Add(new LayoutNode(w.GetAttribute("Name"), w.GetAttribute("OnTop") == "true", w.InnerText,
						new Rectangle(int.Parse(w.GetAttribute("X")), int.Parse(w.GetAttribute("Y")),
							int.Parse(w.GetAttribute("Width")), int.Parse(w.GetAttribute("Height")))));
				}
			}
			return nodes;
		}

		public void UpdateLayout(string name, List<LayoutNode> nodes)
		{
			lock (_syncRoot)
			{
				XmlDocument doc = Load();
				// The matches are copied to a list before any is removed, so the removals do not
				// disturb the enumeration; every earlier layout of that name goes, and the new one
				// is appended at the end.
				foreach (XmlElement old in doc.DocumentElement.SelectNodes("Layout").Cast<XmlElement>().ToList())
					if (old.GetAttribute("Name") == name)
						doc.DocumentElement.RemoveChild(old);
				XmlElement layout = doc.CreateElement("Layout");
				layout.SetAttribute("Name", name);
				foreach (LayoutNode node in nodes)
				{
					XmlElement w = doc.CreateElement("Window");
					w.SetAttribute("Name", node.WindowName);
					w.SetAttribute("OnTop", node.OnTop ? "true" : "false");
					w.SetAttribute("X", node.Bounds.X.ToString());
					w.SetAttribute("Y", node.Bounds.Y.ToString());
					w.SetAttribute("Width", node.Bounds.Width.ToString());
					w.SetAttribute("Height", node.Bounds.Height.ToString());
					// Null parameters are written as empty text, so GetLayoutNodes gives them back
					// as an empty string, not null.
					w.InnerText = node.Parameters ?? String.Empty;
					layout.AppendChild(w);
				}
				doc.DocumentElement.AppendChild(layout);
				doc.Save(LayoutFile);
			}
		}
	}
}
