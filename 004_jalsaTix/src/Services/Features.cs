/*
 * Decides which features the UI may offer from the current subscription type. Every check reads
 * the subscription again on each call, so results follow subscription changes without any state
 * kept here. The plain checks return false only for Trial and true for any other type. The count
 * checks stop a Trial user only once the caller's count reaches a fixed cap of five.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.Subscriptions;
using static jalsaTix.Subscriptions.Subscriptions;

namespace jalsaTix.Services;

public static class Features {

    public static bool IsAvailableNewCategory() {
        if (jalsaTix.Subscriptions.Subscriptions.Instance.GetCurrentTypeSubscription() == TypeSubscription.Trial) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Four fixed category GUIDs from UniDataStore skip the subscription check. Any other GUID,
    /// including user-created categories, is accessible only when IsAvailableNewCategory is true,
    /// which means not on Trial.
    /// </summary>
    public static bool IsCategoryAccessible(string categoryGuid) {
        // System categories and document category are always accessible
        if (categoryGuid == UniDataStore.GuidCategoryAll
            || categoryGuid == UniDataStore.GuidCategoryCard 
            || categoryGuid == UniDataStore.GuidCategoryDiscountCard
            || categoryGuid == UniDataStore.GuidCategoryDocument) {
            return true;
        }
        
        // For user categories, check subscription
        return IsAvailableNewCategory();
    }

    /// <summary>
    /// count is the number of entries the caller already has. On Trial with the cap of 5, count 4
    /// returns true so a fifth may be added, and count 5 returns false. Non-Trial subscriptions
    /// ignore count.
    /// </summary>
    public static bool IsAvailableNewItems(int count) {
        if (jalsaTix.Subscriptions.Subscriptions.Instance.GetCurrentTypeSubscription() == TypeSubscription.Trial
            && count >= GetCountAvailableNewItems()) {
            return false;
        }
        return true;
    }

    public static int GetCountAvailableNewItems() {
        return 5;
    }

    public static bool IsAvalableSynchronize() {
        if (jalsaTix.Subscriptions.Subscriptions.Instance.GetCurrentTypeSubscription() == TypeSubscription.Trial) {
            return false;
        }
        return true;
    }

    public static bool IsAvailableAutofill() {
        if (jalsaTix.Subscriptions.Subscriptions.Instance.GetCurrentTypeSubscription() == TypeSubscription.Trial) {
            return false;
        }
        return true;
    }

    public static bool IsAvailableSupport() {
        if (jalsaTix.Subscriptions.Subscriptions.Instance.GetCurrentTypeSubscription() == TypeSubscription.Trial) {
            return false;
        }
        return true;
    }

    public static bool IsAvailableImport() {
        if (jalsaTix.Subscriptions.Subscriptions.Instance.GetCurrentTypeSubscription() == TypeSubscription.Trial) {
            return false;
        }
        return true;
    }

    public static bool IsAvailableHighlightingColor() {
        if (jalsaTix.Subscriptions.Subscriptions.Instance.GetCurrentTypeSubscription() == TypeSubscription.Trial) {
            return false;
        }
        return true;
    }
    
    public static bool IsAvailableTOTP() {
        if (jalsaTix.Subscriptions.Subscriptions.Instance.GetCurrentTypeSubscription() == TypeSubscription.Trial) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Same rule as IsAvailableNewItems, but checked against its own cap from
    /// GetCountAvailableNewDiscountCard. Changing one cap does not affect the other.
    /// </summary>
    public static bool IsAvailableNewDiscountCard(int count) {
        if (jalsaTix.Subscriptions.Subscriptions.Instance.GetCurrentTypeSubscription() == TypeSubscription.Trial
            && count >= GetCountAvailableNewDiscountCard()) {
            return false;
        }
        return true;
    }

    public static int GetCountAvailableNewDiscountCard() {
        return 5;
    }
    
    /// <summary>
    /// Unlike items and discount cards, documents have no Trial quota, so Trial gets none at all.
    /// </summary>
    public static bool IsAvailableNewDocuments() {
        if (jalsaTix.Subscriptions.Subscriptions.Instance.GetCurrentTypeSubscription() == TypeSubscription.Trial) {
            return false;
        }
        return true;
    }
}
