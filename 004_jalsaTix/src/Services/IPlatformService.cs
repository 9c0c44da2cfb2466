/*
 * Exposes a single platform hook with no arguments or result.
 */
namespace jalsaTix.Services;

public interface IPlatformService
{
    void ReturnAutofillAuth();
}
