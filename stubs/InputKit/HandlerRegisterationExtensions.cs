// Stands in for AddInputKitHandlers of the InputKit package, which no registry here serves. The
// package registers the handlers of its own controls here; jalsaTix uses none of those controls,
// so there is nothing to register and the collection is handed back as it is.
using Microsoft.Maui.Hosting;

namespace InputKit.Handlers;

public static class HandlerRegisterationExtensions
{
    public static IMauiHandlersCollection AddInputKitHandlers(this IMauiHandlersCollection handlers) => handlers;
}
