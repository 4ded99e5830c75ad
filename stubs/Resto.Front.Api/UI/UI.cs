/*
 * Stand-in for the host's API: UI handles passed to plugin callbacks (view manager, receipt
 * printer) and the payment screen operation context. The plugin does not call into them.
 */
namespace Resto.Front.Api.UI
{
    /// <summary>The host's view manager for the current screen.</summary>
    public interface IViewManager
    {
    }

    /// <summary>The host's receipt printer.</summary>
    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.OperationContexts
{
    /// <summary>Context of a move to the payment screen.</summary>
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}
