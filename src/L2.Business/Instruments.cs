/*
 * The singleton service reads Instruments.xml into a map keyed by symbol. Each element's name
 * picks the definition subclass and its type, and alternate instruments are linked in a second
 * pass. A handler records which symbols one consumer uses. The version requester re-reads the
 * file, and when it finds a higher version it swaps the new definition in and raises
 * InstrumentVersionChanged; InstrumentRequestTimeDB limits how often that is asked for. SORLookup
 * derives parent listings, their nodes, and RICs from each definition's SOR_Value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using L2.Business.InstrumentDefinition.InstrumentTypes;

namespace L2.Business
{
	public enum InstrumentDefinitionType
	{
		OTC,
		HSBond,
		FX,
		Future,
		EQ
	}

	public class InstrumentIdentifier
	{
		public string Type { get; set; }
	}

	public class InstrumentDefinitionClass
	{
		public string Symbol { get; set; }
		public string SymbolSfx { get; set; }
		public string Name { get; set; }
		public string ShortName { get; set; }
		public string Isin { get; set; }
		public string SOR_Value { get; set; }
		public bool CanView { get; set; }
		public bool IsHybrid { get; set; }
		public InstrumentDefinitionType Type { get; set; }
		public InstrumentDefinitionClass AltInstrument { get; set; }
		public InstrumentIdentifier Identifier { get; set; }
		public int nVersion { get; set; }
	}

	public class InstrumentDefinitionEx
	{
		public InstrumentDefinitionClass Instrument { get; set; }
	}

	public class StoredInstrument
	{
		public StoredInstrument(InstrumentDefinitionClass instrument)
		{
			Instrument = instrument;
		}

		public InstrumentDefinitionClass Instrument { get; }
		public string Symbol => Instrument.Symbol;
	}

	public class InstrumentVersionChangedEventArgs : EventArgs
	{
		public InstrumentVersionChangedEventArgs(params string[] changedSymbols)
		{
			ChangedSymbols = changedSymbols;
		}

		public string[] ChangedSymbols { get; }
	}

	// The instrument definitions, from the instrument database (here the data file Instruments.xml beside the program).
	public class InstrumentDefinitionService
	{
		public const string DATABASE_FILE = "Instruments.xml";
		private static InstrumentDefinitionService _instance;
		/// <summary>
		/// Runs on the first access to Instance. If the file is missing or malformed the
		/// constructor throws, _instance stays null, and the next access tries again.
		/// </summary>
		private Dictionary<string, InstrumentDefinitionClass> _definitions = ReadDatabase();

		/// <summary>
		/// Created lazily without a lock.
		/// </summary>
		public static InstrumentDefinitionService Instance => _instance ?? (_instance = new InstrumentDefinitionService());

		public event EventHandler<InstrumentVersionChangedEventArgs> InstrumentVersionChanged;

		internal static Dictionary<string, InstrumentDefinitionClass> ReadDatabase()
		{
			var doc = new XmlDocument();
			doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DATABASE_FILE));
			var definitions = new Dictionary<string, InstrumentDefinitionClass>();
			var alts = new Dictionary<InstrumentDefinitionClass, string>();
			// Every child element of the root becomes one definition.
			foreach (XmlElement e in doc.DocumentElement.SelectNodes("*"))
			{
				InstrumentDefinitionClass def;
				switch (e.Name)
				{
					case "OTC":
						def = new InstrumentDefinitionOTC { Type = InstrumentDefinitionType.OTC, AltSymbol = e.GetAttribute("Alt"), DisplayPeriod = e.GetAttribute("DisplayPeriod") };
						break;
					case "LSE":
						def = new InstrumentDefinitionLSE { Type = InstrumentDefinitionType.EQ, RICCode = e.GetAttribute("Ric") };
						break;
					case "HS":
						def = new InstrumentDefinitionHS { Type = InstrumentDefinitionType.HSBond };
						break;
					case "Future":
						def = new InstrumentDefinitionFuture { Type = InstrumentDefinitionType.Future };
						break;
					// Any other element name, FX among them, gives a base definition of type FX.
					default:
						def = new InstrumentDefinitionClass { Type = InstrumentDefinitionType.FX };
						break;
				}
				def.Symbol = e.GetAttribute("Symbol");
				def.SymbolSfx = e.GetAttribute("SymbolSfx");
				def.Name = e.GetAttribute("Name");
				def.ShortName = e.GetAttribute("ShortName");
				def.Isin = e.GetAttribute("Isin");
				def.SOR_Value = e.GetAttribute("SOR");
				// CanView defaults to true, and only the exact text "false" turns it off; IsHybrid
				// is true only for "true".
				def.CanView = e.GetAttribute("CanView") != "false";
				def.IsHybrid = e.GetAttribute("Hybrid") == "true";
				// A missing IdType gives "RIC", but an IdType that is present and empty stays
				// empty.
				def.Identifier = new InstrumentIdentifier { Type = e.HasAttribute("IdType") ? e.GetAttribute("IdType") : "RIC" };
				// A missing or non-numeric Version throws, and that aborts the whole read.
				def.nVersion = int.Parse(e.GetAttribute("Version"));
				// A repeated symbol replaces the earlier definition.
				definitions[def.Symbol] = def;
				// The Alt attribute is kept for every element and resolved only after the loop, so
				// an alternate may appear later in the file than the instrument that names it.
				alts[def] = e.GetAttribute("Alt");
			}
			foreach (KeyValuePair<InstrumentDefinitionClass, string> alt in alts)
			{
				InstrumentDefinitionClass altDef;
				// An Alt symbol that is not in the file leaves AltInstrument null.
				if (definitions.TryGetValue(alt.Value, out altDef))
					alt.Key.AltInstrument = altDef;
			}
			return definitions;
		}

		internal List<InstrumentDefinitionClass> AllInstruments
		{
			// Copies the values under the lock, so callers can iterate freely while
			// TakeNewerVersion replaces entries.
			get { lock (this) return new List<InstrumentDefinitionClass>(_definitions.Values); }
		}

		public bool GetInstrument(string symbol, out InstrumentDefinitionClass def)
		{
			lock (this)
				_definitions.TryGetValue(symbol ?? String.Empty, out def);
			return def != null;
		}

		public bool GetInstrument(string symbol, string identifierType, out InstrumentDefinitionClass def)
		{
			// A definition found under another identifier type counts as not found, and def is
			// cleared; the comparison is case-sensitive.
			if (!GetInstrument(symbol, out def) || def.Identifier.Type != identifierType)
				def = null;
			return def != null;
		}

		public void AddInterestInInstrument(string symbol, Action<StoredInstrument> callback)
		{
			InstrumentDefinitionClass def;
			if (GetInstrument(symbol, out def))
				callback(new StoredInstrument(def));
		}

		internal void TakeNewerVersion(InstrumentDefinitionClass def)
		{
			lock (this)
				_definitions[def.Symbol] = def;
			InstrumentVersionChanged?.Invoke(this, new InstrumentVersionChangedEventArgs(def.Symbol));
		}
	}

	// The instruments that one user of the service is interested in.
	public class InstrumentDefinition_Handler
	{
		private readonly InstrumentDefinitionService _service;
		private readonly List<string> _interest = new List<string>();

		public InstrumentDefinition_Handler(InstrumentDefinitionService service)
		{
			_service = service;
		}

		public InstrumentDefinitionClass AddInstrument(string symbol)
		{
			InstrumentDefinitionClass def;
			if (!_service.GetInstrument(symbol, out def))
				return null;
			// The same symbol can be added more than once, and RemoveInstrument takes away one
			// occurrence. Adding twice and removing once leaves it listed once.
			lock (_interest)
				_interest.Add(symbol);
			return def;
		}

		public void RemoveInstrument(string symbol)
		{
			lock (_interest)
				_interest.Remove(symbol);
		}
	}
}

namespace L2.Business.InstrumentDefinition.InstrumentTypes
{
	public class InstrumentDefinitionOTC : InstrumentDefinitionClass
	{
		public string AltSymbol { get; set; }
		public string DisplayPeriod { get; set; }
	}

	public class InstrumentDefinitionLSE : InstrumentDefinitionClass
	{
		public string RICCode { get; set; }
	}

	public class InstrumentDefinitionHS : InstrumentDefinitionClass
	{
	}

	public class InstrumentDefinitionFuture : InstrumentDefinitionClass
	{
	}
}

namespace L2.Business.InstrumentProviderService
{
	// Says whether an instrument's version was asked for in the last few minutes.
	public class InstrumentRequestTimeDB
	{
		public static readonly TimeSpan RequestInterval = TimeSpan.FromMinutes(5);
		private readonly Dictionary<string, DateTime> _requestTimes = new Dictionary<string, DateTime>();

		public bool IsRequestRequiredForInstrument(string symbol)
		{
			DateTime last;
			lock (_requestTimes)
				return !_requestTimes.TryGetValue(symbol, out last) || DateTime.UtcNow - last > RequestInterval;
		}

		public void UpdateRequestTimeForInstrument(string symbol)
		{
			lock (_requestTimes)
				_requestTimes[symbol] = DateTime.UtcNow;
		}
	}

	public class InstrumentVersionRequest
	{
		public InstrumentVersionRequest(string symbol, string symbolSfx, string version)
		{
			Symbol = symbol;
			SymbolSfx = symbolSfx;
			Version = version;
		}

		public string Symbol { get; }
		public string SymbolSfx { get; }
		public string Version { get; }
	}

	// Asks the instrument database for a newer version of one instrument.
	public class InstrumentDefinitionVersion_Requester
	{
		private readonly InstrumentVersionRequest _request;

		private InstrumentDefinitionVersion_Requester(InstrumentVersionRequest request)
		{
			_request = request;
		}

		public static InstrumentDefinitionVersion_Requester CreateInstance(InstrumentVersionRequest request)
		{
			return new InstrumentDefinitionVersion_Requester(request);
		}

		public void RequestData()
		{
			InstrumentDefinitionClass latest;
			// Re-reads the whole file on each call. Only a strictly higher version replaces the
			// stored one, and a non-numeric request version makes int.Parse throw. The new
			// definition's AltInstrument comes from the fresh read, not from the service's current
			// objects.
			if (InstrumentDefinitionService.ReadDatabase().TryGetValue(_request.Symbol, out latest)
				&& latest.nVersion > int.Parse(_request.Version))
			{
				InstrumentDefinitionService.Instance.TakeNewerVersion(latest);
			}
		}
	}
}

namespace L2.Business.SORLookupService
{
	// Smart order routing look-ups: a listing (the SOR) and its venue nodes.
	public class SORLookup
	{
		public static SORLookup Instance { get; } = new SORLookup();

		private static InstrumentDefinitionClass Find(string symbol)
		{
			InstrumentDefinitionClass def;
			InstrumentDefinitionService.Instance.GetInstrument(symbol, out def);
			return def;
		}

		public string GetParent(string symbol)
		{
			InstrumentDefinitionClass def = Find(symbol);
			// Gives an empty string for an unknown symbol and for an instrument whose SOR is
			// itself; otherwise its SOR_Value, which may itself be empty.
			return def == null || def.SOR_Value == def.Symbol ? String.Empty : def.SOR_Value;
		}

		public List<string> GetNodes(string parent)
		{
			// The parent comes first, even when it is unknown, followed by every other instrument
			// whose SOR_Value names it, in the map's order.
			var nodes = new List<string> { parent };
			foreach (InstrumentDefinitionClass def in InstrumentDefinitionService.Instance.AllInstruments)
			{
				if (def.SOR_Value == parent && def.Symbol != parent)
					nodes.Add(def.Symbol);
			}
			return nodes;
		}

		public InstrumentDefinitionClass GetSmartInstrumentDefinition(string sor)
		{
			// The first hybrid instrument with this SOR, or null when there is none.
			return InstrumentDefinitionService.Instance.AllInstruments.Find(d => d.SOR_Value == sor && d.IsHybrid);
		}

		public InstrumentDefinitionClass GetInstrumentDefinitionForNodeWithSymbolSfx(string sor, string venue)
		{
			return InstrumentDefinitionService.Instance.AllInstruments.Find(d => d.SOR_Value == sor && d.SymbolSfx == venue);
		}

		public InstrumentDefinitionClass SymbolObjectToParentInstrument(object symbolObject)
		{
			// Takes either a definition or a symbol string.
			InstrumentDefinitionClass def = symbolObject as InstrumentDefinitionClass ?? Find(symbolObject as string);
			// OTC instruments and those without an SOR are returned as they are. Others map to
			// their SOR listing, falling back to themselves when that symbol is not known.
			if (def == null || def.Type == InstrumentDefinitionType.OTC || String.IsNullOrEmpty(def.SOR_Value))
				return def;
			return Find(def.SOR_Value) ?? def;
		}

		// The RIC of the symbol's parent listing; with followAltInstrument an OTC instrument gives its listing's.
		public string SymbolObjectToParentRIC(object symbolObject, bool followAltInstrument)
		{
			InstrumentDefinitionClass def = SymbolObjectToParentInstrument(symbolObject);
			if (def != null && followAltInstrument && def.Type == InstrumentDefinitionType.OTC && def.AltInstrument != null)
				def = SymbolObjectToParentInstrument(def.AltInstrument);
			if (def == null)
				return null;
			var lse = def as InstrumentDefinitionLSE;
			// An LSE definition with a RIC gives that RIC; every other definition gives its
			// symbol.
			return lse != null && !String.IsNullOrEmpty(lse.RICCode) ? lse.RICCode : def.Symbol;
		}
	}
}
