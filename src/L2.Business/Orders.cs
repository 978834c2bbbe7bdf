/*
 * Order data types plus an in-process order manager singleton. The manager builds OrderRequests
 * from an instrument, an order, a wave or a position, lists order types per instrument type,
 * builds closing orders, and records placed orders with generated IDs. It registers with
 * BusinessServiceInstanceManager, so a clean-up disposes it; the next GetInstance then builds a
 * new manager with an empty order list and a counter that starts again.
 */
using System;
using System.Collections.Generic;
using L2.Business.BusinessServiceManager;
using L2.Business.Positions;
using L2.GeneralFunctionLibrary.Logger;

namespace L2.Business.OrderManager
{
	public static class EnumTypes
	{
		public enum TradeDirection
		{
			Buy,
			Sell
		}
	}

	public class BaseOrder
	{
		public string ClientOrderId { get; set; }
		public string Symbol { get; set; }
		public decimal Price { get; set; }
		public decimal Quantity { get; set; }
		public EnumTypes.TradeDirection Direction { get; set; }
		public bool IsClientTradeReport { get; set; }
		public bool IsOffBook { get; set; }
		public bool IsParentOrder { get; set; }
	}

	public class ChildOrder : BaseOrder
	{
		public string ParentOrderId { get; set; }
	}

	public class WaveOrderRequest
	{
		public WaveOrderRequest(BaseOrder parentOrder)
		{
			ParentOrder = parentOrder;
		}

		public BaseOrder ParentOrder { get; }
	}

	// The order that a ticket opens with, or that is placed.
	public class OrderRequest : BaseOrder
	{
		public string OrderType { get; set; }

		public string PlaceOrderWithOptionalOrderId()
		{
			// Goes through the singleton and creates it if needed.
			return L2OrderManager.GetInstance().Place(this);
		}

		public override string ToString()
		{
			return String.Format("{0} {1} {2} {3} @ {4}", OrderType, Direction, Quantity, Symbol, Price);
		}
	}

	// Builds order requests and keeps the orders placed (the order server can't be had).
	public class L2OrderManager : IDisposable
	{
		private static L2OrderManager _instance;
		private int _lastOrderId;

		private L2OrderManager()
		{
			BusinessServiceInstanceManager.Register(this);
		}

		public static L2OrderManager GetInstance()
		{
			// Created lazily, without a lock.
			return _instance ?? (_instance = new L2OrderManager());
		}

		public List<OrderRequest> PlacedOrders { get; } = new List<OrderRequest>();

		public OrderRequest NewOrder(object o)
		{
			// The request starts as a Limit order; fields that are not copied keep their defaults
			// (zero, Buy, null).
			var request = new OrderRequest { OrderType = "Limit" };
			var def = o as InstrumentDefinitionClass;
			var wave = o as WaveOrderRequest;
			var position = o as PositionDefinition;
			// A wave is unwrapped to its parent order. The source is checked as a definition
			// first, then an order, then a position; anything else, null included, gives a bare
			// Limit request with no symbol.
			BaseOrder order = wave != null ? wave.ParentOrder : o as BaseOrder;
			if (def != null)
				request.Symbol = def.Symbol;
			else if (order != null)
			{
				// Copying ClientOrderId means Place keeps this ID instead of generating one.
				// IsClientTradeReport and IsOffBook are not copied.
				request.ClientOrderId = order.ClientOrderId;
				request.Symbol = order.Symbol;
				request.Price = order.Price;
				request.Quantity = order.Quantity;
				request.Direction = order.Direction;
				request.IsParentOrder = order.IsParentOrder;
				if (wave != null)
					request.OrderType = "Wave";
			}
			else if (position != null)
			{
				request.Symbol = position.Symbol;
				// A position of -100 gives a Buy of 100, and +50 gives a Sell of 50. A zero
				// position gives a Sell of 0.
				request.Quantity = Math.Abs(position.Quantity);
				request.Direction = position.Quantity < 0 ? EnumTypes.TradeDirection.Buy : EnumTypes.TradeDirection.Sell;
			}
			return request;
		}

		public string[] SupportedOrderTypes(InstrumentDefinitionClass def)
		{
			// A null definition throws. HSBond and FX instruments fall to the default, so they
			// offer only Limit.
			switch (def.Type)
			{
				case InstrumentDefinitionType.EQ:
					return new[] { "Limit", "Market", "AtBest", "FillOrKill" };
				case InstrumentDefinitionType.Future:
				case InstrumentDefinitionType.OTC:
					return new[] { "Limit", "Market", "Stop" };
				default:
					return new[] { "Limit" };
			}
		}

		// The opposite order for the same symbol and size.
		public OrderRequest CloseOrder(object o)
		{
			// Throws InvalidCastException for anything that is not a BaseOrder. The price stays 0,
			// because the result is a Market order.
			var order = (BaseOrder)o;
			return new OrderRequest
			{
				OrderType = "Market",
				Symbol = order.Symbol,
				Quantity = order.Quantity,
				Direction = order.Direction == EnumTypes.TradeDirection.Buy ? EnumTypes.TradeDirection.Sell : EnumTypes.TradeDirection.Buy
			};
		}

		internal string Place(OrderRequest order)
		{
			lock (PlacedOrders)
			{
				// An ID is generated only when none is set: L2-1, then L2-2, and so on. The
				// counter belongs to this manager instance and is advanced under the lock. An
				// order whose ID is already in the list is still added.
				if (String.IsNullOrEmpty(order.ClientOrderId))
					order.ClientOrderId = "L2-" + ++_lastOrderId;
				PlacedOrders.Add(order);
			}
			Logger.Log(LogLevel.INFO, "Order placed " + order.ClientOrderId + ": " + order);
			return order.ClientOrderId;
		}

		public void Dispose()
		{
			// Only clears the singleton reference, so the next GetInstance builds a new manager.
			_instance = null;
		}
	}
}

namespace L2.Business.OrderManager.Orders
{
	public class MultipleOrder : List<BaseOrder>
	{
	}
}

namespace L2.Business.TradeBook.DataModel
{
	public class WorkingOrderDefinition
	{
		public string ClientOrderId { get; set; }
		public string Symbol { get; set; }
		public decimal Quantity { get; set; }
	}
}

namespace L2.Business.Positions
{
	public class PositionDefinition
	{
		public string Symbol { get; set; }
		public string Name { get; set; }
		public string Period { get; set; }
		public string Account { get; set; }
		public decimal Quantity { get; set; }
		public bool IsShare { get; set; }
		public bool IsContract { get; set; }
	}

	public class OpenPositionDefinition : PositionDefinition
	{
	}

	public class AccountAndPosObj
	{
		public string Account { get; set; }
		public PositionDefinition Position { get; set; }
	}

	public class PositionsController : IDisposable
	{
		private static PositionsController _instance;

		public static PositionsController Instance => _instance ?? (_instance = new PositionsController());

		public void Dispose()
		{
			_instance = null;
		}
	}
}

namespace L2.Business.Positions.Updates
{
	public class BookCostUpdate
	{
		public string Symbol { get; set; }
		public string Account { get; set; }
		public decimal BookCost { get; set; }
	}
}

namespace L2.Business.Hedging
{
	public class ExposureHedgeDefinition
	{
		public string Symbol { get; set; }
		public InstrumentDefinitionClass InstrumentDefinition { get; set; }
	}
}
