using L2.Business.OrderManager;
using L2.Business.Positions;

namespace L2DotNetLauncher
{
	public partial class DotNetLauncher
	{
		// Opens the amend ticket for a position or a working order: a share position the equity ticket,
		// a contract the futures amend ticket, and a working order (or several) the OTC levels ticket.
		private void SelectWOAmendTicketToOpen(object o)
		{
			PositionDefinition posDef = o as PositionDefinition;
			if (posDef != null && posDef.IsShare)
			{
				// The equity ticket receives the new order wrapped in an object array, and the
				// futures amend ticket receives the order itself. DotNetAmendOrder passes the same
				// shapes.
				CreateComponent("DMADealTicket", new object[] { L2OrderManager.GetInstance().NewOrder(posDef) });
			}
			else if (posDef != null && posDef.IsContract)
			{
				CreateComponent("DMAFuturesAmend", L2OrderManager.GetInstance().NewOrder(posDef));
			}
			else
			{
				CreateComponent("OTC_EDIT_LEVELS", o);
			}
		}
	}
}
