/*
 * Entry points for app analytics: a consent-gated TrackEvent and TrackScreen, plus named wrappers
 * grouped by feature area that each fix an event or screen name and build a string-to-string
 * parameter dictionary from their arguments. Initialize sets an initialized flag only when
 * AnalyticsConsentService reports consent and Shutdown clears it, while SetUserId keeps a user
 * identifier in Preferences. The wrappers hold no state of their own, so they can be called in any
 * order; those with optional text arguments add the matching parameter only when the text is
 * non-empty. AnalyticsFunnel also reports its events through TrackEvent.
 */
using Microsoft.Maui.Storage;

namespace jalsaTix.Services
{
    public static class AnalyticsService
    {
        /// <summary>
        /// Set only by Initialize when consent is granted and cleared by Shutdown; being static, it
        /// is shared by all callers for the life of the process.
        /// </summary>
        private static bool _isInitialized;
        /// <summary>
        /// Preferences key for the stored user identifier; the value persists across restarts until
        /// SetUserId(null) removes it.
        /// </summary>
        private const string KeyUserId = "analytics_custom_user_id";

        public static void Initialize()
        {
            // Without consent the flag is left as it was, so calling Initialize after Shutdown
            // without consent keeps it false.
            if (!AnalyticsConsentService.IsGranted)
            {
                return;
            }
            _isInitialized = true;
        }

        public static void Shutdown()
        {
            _isInitialized = false;
        }

        public static void SetUserId(Guid? userId)
        {
            // "D" writes the Guid as 32 hex digits in hyphenated groups of 8-4-4-4-12; a null
            // userId yields null, which removes the stored value instead of writing one.
            string? value = userId?.ToString("D");
            if (value == null)
            {
                Preferences.Default.Remove(KeyUserId);
            }
            else
            {
                Preferences.Default.Set(KeyUserId, value);
            }

            _ = _isInitialized;
        }

        public static void TrackScreen(string screenName)
        {
            _ = AnalyticsConsentService.IsGranted;
        }

        public static void TrackEvent(string eventName, Dictionary<string, string> parameters = null)
        {
            // Events are dropped when consent is not granted; parameters may be null, as every
            // wrapper without arguments passes none.
            if (!AnalyticsConsentService.IsGranted)
            {
                return;
            }
            _ = parameters?.Count;
        }

        // Auth events
        public static void TrackLogin()
        {
            // This and TrackAuthLoginSuccess use different event names, "login_success" and
            // "auth_login_success", so they count separately.
            TrackEvent("login_success");
        }

        public static void TrackMasterPasswordCreated()
        {
            TrackEvent("master_password_created");
        }

        // Navigation events
        public static void TrackMainPage()
        {
            // Navigation wrappers report screens through TrackScreen rather than events.
            TrackScreen("MainPage");
        }

        public static void TrackCategoryPage()
        {
            TrackScreen("CategoryPage");
        }

        public static void TrackItemsPage(string categoryName)
        {
            TrackScreen("ItemsPage");
            // Besides the fixed "ItemsPage" screen, an event carries the category name, so
            // per-category opens are only visible in the event.
            TrackEvent("items_page_opened", new Dictionary<string, string>
            {
                ["category"] = categoryName
            });
        }

        public static void TrackTOTPPage()
        {
            TrackScreen("TOTPPage");
        }

        public static void TrackSettingsPage()
        {
            TrackScreen("SettingsPage");
        }

        public static void TrackItemDetailPage(bool isNewItem)
        {
            // The flag picks between two screen names, so new and existing items are reported as
            // separate screens.
            TrackScreen(isNewItem ? "NewItemPage" : "ItemDetailPage");
        }

        public static void TrackCardDetailPage(bool isNewCard)
        {
            // Same choice as for items: true reports "NewCardPage", false "CardDetailPage".
            TrackScreen(isNewCard ? "NewCardPage" : "CardDetailPage");
        }

        public static void TrackCategoryDetailPage(bool isNewCategory)
        {
            TrackScreen(isNewCategory ? "NewCategoryPage" : "CategoryDetailPage");
        }

        public static void TrackNewTOTPPage()
        {
            TrackScreen("NewTOTPPage");
        }

        public static void TrackDocumentDetailPage(bool isNewDocument)
        {
            // Documents follow the same pattern as the other detail pages, with a separate screen
            // name for the new-document case.
            TrackScreen(isNewDocument ? "NewDocumentPage" : "DocumentDetailPage");
        }

        // Category events
        public static void TrackCategoryAdded()
        {
            // Category events carry no parameters, so only their counts are distinguishable.
            TrackEvent("category_added");
        }

        public static void TrackCategoryUpdated()
        {
            TrackEvent("category_updated");
        }

        public static void TrackCategoryDeleted()
        {
            TrackEvent("category_deleted");
        }

        // Item events
        public static void TrackItemAdded(string itemType)
        {
            // Added, updated and deleted items all use the "item_type" key, so the three events
            // can be grouped by the same caller-supplied type string.
            TrackEvent("item_added", new Dictionary<string, string>
            {
                ["item_type"] = itemType
            });
        }

        public static void TrackItemUpdated(string itemType)
        {
            TrackEvent("item_updated", new Dictionary<string, string>
            {
                ["item_type"] = itemType
            });
        }

        public static void TrackItemDeleted(string itemType)
        {
            TrackEvent("item_deleted", new Dictionary<string, string>
            {
                ["item_type"] = itemType
            });
        }

        public static void TrackCardAdded()
        {
            // Card events, unlike item events, carry no type parameter.
            TrackEvent("card_added");
        }

        public static void TrackCardUpdated()
        {
            TrackEvent("card_updated");
        }

        public static void TrackCardDeleted()
        {
            TrackEvent("card_deleted");
        }

        // TOTP events
        public static void TrackTOTPAdded(string source)
        {
            // Only addition reports where the TOTP entry came from; the other TOTP events have no
            // parameters.
            TrackEvent("totp_added", new Dictionary<string, string>
            {
                ["source"] = source
            });
        }

        public static void TrackTOTPUpdated()
        {
            TrackEvent("totp_updated");
        }

        public static void TrackTOTPExported()
        {
            TrackEvent("totp_exported");
        }

        public static void TrackTOTPDeleted()
        {
            TrackEvent("totp_deleted");
        }

        public static void TrackTOTPCodeCopied()
        {
            TrackEvent("totp_code_copied");
        }

        // Discount card events
        public static void TrackDiscountCardAdded(string designVariant)
        {
            // The design variant string is passed through unchanged as the only parameter.
            TrackEvent("discount_card_added", new Dictionary<string, string>
            {
                ["design_variant"] = designVariant
            });
        }

        public static void TrackDiscountCardUpdated()
        {
            TrackEvent("discount_card_updated");
        }

        public static void TrackDiscountCardDeleted()
        {
            TrackEvent("discount_card_deleted");
        }

        // Document events
        public static void TrackDocumentAdded(string documentType)
        {
            TrackEvent("document_added", new Dictionary<string, string>
            {
                ["document_type"] = documentType
            });
        }

        public static void TrackDocumentUpdated()
        {
            TrackEvent("document_updated");
        }

        public static void TrackDocumentDeleted()
        {
            TrackEvent("document_deleted");
        }

        public static void TrackDocumentPhotoAdded()
        {
            TrackEvent("document_photo_added");
        }

        // Barcode events
        public static void TrackDiscountCardScanned(string symbology)
        {
            // This and TrackDiscountCardBarcodeScanned send the same "symbology" key under two
            // different event names.
            TrackEvent("discount_card_scanned", new Dictionary<string, string>
            {
                ["symbology"] = symbology
            });
        }

        public static void TrackDiscountCardBarcodeScanned(string symbology)
        {
            TrackEvent("discount_card_barcode_scanned", new Dictionary<string, string>
            {
                ["symbology"] = symbology
            });
        }

        public static void TrackDiscountCardPhotoAdded()
        {
            TrackEvent("discount_card_photo_added");
        }

        public static void TrackDiscountCardDesignGenerated()
        {
            TrackEvent("discount_card_design_generated");
        }

        public static void TrackDiscountCardError(string errorCode, string errorMessage = null)
        {
            var parameters = new Dictionary<string, string>
            {
                ["error_code"] = errorCode
            };

            // A null or empty message is omitted, so the event then carries only "error_code".
            if (!string.IsNullOrEmpty(errorMessage))
            {
                parameters.Add("error_message", errorMessage);
            }

            TrackEvent("discount_card_error", parameters);
        }

        public static void TrackBarcodeDisplayed()
        {
            // No parameters; the event only marks that a barcode was shown.
            TrackEvent("barcode_displayed");
        }

        // Card validation events
        public static void TrackStoreRecognized(string storeName, string country)
        {
            // Both store name and country are passed as given, with no null check, unlike the
            // optional arguments elsewhere.
            TrackEvent("store_recognized", new Dictionary<string, string>
            {
                ["store_name"] = storeName,
                ["country"] = country
            });
        }

        public static void TrackStoreNotRecognized()
        {
            TrackEvent("store_not_recognized");
        }

        public static void TrackCardValidated(string storeName, string status)
        {
            // Status is the caller's own string, stored under "status" next to the store name.
            TrackEvent("card_validated", new Dictionary<string, string>
            {
                ["store_name"] = storeName,
                ["status"] = status
            });
        }

        public static void TrackCardValidationFailed(string storeName, string errorReason)
        {
            TrackEvent("card_validation_failed", new Dictionary<string, string>
            {
                ["store_name"] = storeName,
                ["error_reason"] = errorReason
            });
        }

        public static void TrackBarcodeFormatNotRecognized(int cardNumberLength, string expectedSymbology, string storeName = null, string cardNumberPrefix = null)
        {
            // The length is written with ToString() and a null expected symbology becomes "None",
            // e.g. length 13 with no symbology gives "13" and "None".
            var parameters = new Dictionary<string, string>
            {
                ["card_number_length"] = cardNumberLength.ToString(),
                ["expected_symbology"] = expectedSymbology ?? "None"
            };

            // Store name and prefix are optional; each is added only when non-empty, so the event
            // has two to four parameters.
            if (!string.IsNullOrEmpty(storeName))
            {
                parameters.Add("store_name", storeName);
            }

            if (!string.IsNullOrEmpty(cardNumberPrefix))
            {
                parameters.Add("card_number_prefix", cardNumberPrefix);
            }

            TrackEvent("barcode_format_not_recognized", parameters);
        }

        // Sync events
        public static void TrackSyncSuccess(string syncType)
        {
            // All sync events share the "sync_type" key so started, success and failure can be
            // matched per type.
            TrackEvent("sync_success", new Dictionary<string, string>
            {
                ["sync_type"] = syncType
            });
        }

        public static void TrackSyncFailure(string syncType, string errorReason)
        {
            // Failures also carry the caller's reason string under "error_reason".
            TrackEvent("sync_failure", new Dictionary<string, string>
            {
                ["sync_type"] = syncType,
                ["error_reason"] = errorReason
            });
        }

        public static void TrackSyncStarted(string syncType)
        {
            TrackEvent("sync_started", new Dictionary<string, string>
            {
                ["sync_type"] = syncType
            });
        }

        // Settings events
        public static void TrackSettingChanged(string settingName, string settingValue)
        {
            // Both name and value are free text chosen by the caller, so one event name covers
            // every setting.
            TrackEvent("setting_changed", new Dictionary<string, string>
            {
                ["setting_name"] = settingName,
                ["setting_value"] = settingValue
            });
        }

        public static void TrackPinCodeToggled(bool isEnabled)
        {
            // bool.ToString() gives "True" or "False", so "is_enabled" carries those capitalised
            // strings.
            TrackEvent("pin_code_toggled", new Dictionary<string, string>
            {
                ["is_enabled"] = isEnabled.ToString()
            });
        }

        public static void TrackThemeChanged(string theme)
        {
            TrackEvent("theme_changed", new Dictionary<string, string>
            {
                ["theme"] = theme
            });
        }

        public static void TrackBiometricToggled(bool isEnabled)
        {
            // Same "True"/"False" encoding as TrackPinCodeToggled, under the same "is_enabled"
            // key.
            TrackEvent("biometric_toggled", new Dictionary<string, string>
            {
                ["is_enabled"] = isEnabled.ToString()
            });
        }

        // Import/Export events
        public static void TrackImport(string importSource, int itemsCount)
        {
            // The item count is sent as text via ToString(), as every parameter value must be a
            // string.
            TrackEvent("import_completed", new Dictionary<string, string>
            {
                ["import_source"] = importSource,
                ["items_count"] = itemsCount.ToString()
            });
        }

        public static void TrackExport(string exportFormat, int itemsCount)
        {
            // Export mirrors import: a format string plus the item count as text.
            TrackEvent("export_completed", new Dictionary<string, string>
            {
                ["export_format"] = exportFormat,
                ["items_count"] = itemsCount.ToString()
            });
        }

        // Subscription events
        public static void TrackSubscriptionPageOpened()
        {
            // Opening the subscription page is reported as a screen, not an event.
            TrackScreen("SubscriptionPage");
        }

        public static void TrackSubscriptionPurchased(string subscriptionId)
        {
            // The purchased subscription's identifier is passed through unchanged.
            TrackEvent("subscription_purchased", new Dictionary<string, string>
            {
                ["subscription_id"] = subscriptionId
            });
        }

        public static void TrackSubscriptionError(string message)
        {
            // Subscription and purchase errors use separate event names but the same "message"
            // key.
            TrackEvent("subscription_error", new Dictionary<string, string>
            {
                ["message"] = message
            });
        }

        public static void TrackPurchaseError(string message)
        {
            TrackEvent("purchase_error", new Dictionary<string, string>
            {
                ["message"] = message
            });
        }

        // Subscription reminder dialog events
        public static void TrackSubscriptionReminderShown()
        {
            // Reminder-dialog events carry no parameters; each button has its own event name.
            TrackEvent("subscription_reminder_shown");
        }

        public static void TrackSubscriptionReminderSubscribeClicked()
        {
            TrackEvent("subscription_reminder_subscribe_clicked");
        }

        public static void TrackSubscriptionReminderLaterClicked()
        {
            TrackEvent("subscription_reminder_later_clicked");
        }

        public static void TrackSubscriptionReminderNeverShowChecked()
        {
            TrackEvent("subscription_reminder_never_show_checked");
        }

        // New Year subscription offer events
        public static void TrackNewYearSubscriptionShown()
        {
            // The New Year offer events likewise have no parameters, one event per action.
            TrackEvent("new_year_subscription_shown");
        }

        public static void TrackNewYearSubscriptionSubscribeClicked()
        {
            TrackEvent("new_year_subscription_subscribe_clicked");
        }

        public static void TrackNewYearSubscriptionViewAllClicked()
        {
            TrackEvent("new_year_subscription_view_all_clicked");
        }

        public static void TrackNewYearSubscriptionLaterClicked()
        {
            TrackEvent("new_year_subscription_later_clicked");
        }

        // Authentication events
        public static void TrackAuthLoginSuccess(string provider)
        {
            // Authentication events all carry "provider", so success, failure, logout and launch
            // can be compared per provider.
            TrackEvent("auth_login_success", new Dictionary<string, string>
            {
                ["provider"] = provider
            });
        }

        public static void TrackAuthLoginFailed(string provider, string reason)
        {
            // Failures add the caller's reason string next to the provider.
            TrackEvent("auth_login_failed", new Dictionary<string, string>
            {
                ["provider"] = provider,
                ["reason"] = reason
            });
        }

        public static void TrackAuthLogout(string provider)
        {
            TrackEvent("auth_logout", new Dictionary<string, string>
            {
                ["provider"] = provider
            });
        }

        public static void TrackAppLaunchWithAuth(string provider)
        {
            // Reports an app launch together with the provider, as given by the caller.
            TrackEvent("app_launch_with_auth", new Dictionary<string, string>
            {
                ["provider"] = provider
            });
        }

        // Passkey events
        public static void TrackPasskeyCreated(string rpId)
        {
            // The relying-party identifier is sent unchanged under "rp_id"; deletion carries no
            // identifier.
            TrackEvent("passkey_created", new Dictionary<string, string>
            {
                ["rp_id"] = rpId
            });
        }

        public static void TrackPasskeyUsed(string rpId)
        {
            TrackEvent("passkey_used", new Dictionary<string, string>
            {
                ["rp_id"] = rpId
            });
        }

        public static void TrackPasskeyDeleted()
        {
            TrackEvent("passkey_deleted");
        }

        public static void TrackPasskeyError(string errorType, string errorMessage = null)
        {
            var parameters = new Dictionary<string, string>
            {
                ["error_type"] = errorType
            };

            // Same optional pattern as TrackDiscountCardError: "error_type" is always sent,
            // "error_message" only when non-empty.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                parameters.Add("error_message", errorMessage);
            }

            TrackEvent("passkey_error", parameters);
        }

        public static void TrackPasskeyProviderToggled(bool isEnabled)
        {
            // Encoded as "True" or "False", like the other toggle events.
            TrackEvent("passkey_provider_toggled", new Dictionary<string, string>
            {
                ["is_enabled"] = isEnabled.ToString()
            });
        }
    }
}
