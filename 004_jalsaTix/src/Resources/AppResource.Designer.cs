namespace jalsaTix.Resources {

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class AppResource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal AppResource() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("jalsaTix.Resources.AppResource", typeof(AppResource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AboutButtonMarketAndroid {
            get {
                return ResourceManager.GetString("AboutButtonMarketAndroid", resourceCulture);
            }
        }
        
        internal static string AboutButtonMarketUWP {
            get {
                return ResourceManager.GetString("AboutButtonMarketUWP", resourceCulture);
            }
        }
        
        internal static string AboutDescription {
            get {
                return ResourceManager.GetString("AboutDescription", resourceCulture);
            }
        }

        internal static string AboutDescription2 {
            get {
                return ResourceManager.GetString("AboutDescription2", resourceCulture);
            }
        }

        internal static string AboutDescription3 {
            get {
                return ResourceManager.GetString("AboutDescription3", resourceCulture);
            }
        }

        internal static string AboutDescription4 {
            get {
                return ResourceManager.GetString("AboutDescription4", resourceCulture);
            }
        }

        internal static string AboutHeader {
            get {
                return ResourceManager.GetString("AboutHeader", resourceCulture);
            }
        }
        
        internal static string AboutTitle {
            get {
                return ResourceManager.GetString("AboutTitle", resourceCulture);
            }
        }
        
        internal static string AccountChoiceEmail {
            get {
                return ResourceManager.GetString("AccountChoiceEmail", resourceCulture);
            }
        }

        internal static string AccountChoiceLegalPrefix {
            get {
                return ResourceManager.GetString("AccountChoiceLegalPrefix", resourceCulture);
            }
        }

        internal static string AccountChoiceSubtitle {
            get {
                return ResourceManager.GetString("AccountChoiceSubtitle", resourceCulture);
            }
        }

        internal static string AccountChoiceTrial {
            get {
                return ResourceManager.GetString("AccountChoiceTrial", resourceCulture);
            }
        }
        
        internal static string AccountMergeAutoRenew {
            get {
                return ResourceManager.GetString("AccountMergeAutoRenew", resourceCulture);
            }
        }

        internal static string AccountMergeCancel {
            get {
                return ResourceManager.GetString("AccountMergeCancel", resourceCulture);
            }
        }
        
        internal static string AccountMergeConfirm {
            get {
                return ResourceManager.GetString("AccountMergeConfirm", resourceCulture);
            }
        }
        
        internal static string AccountMergeCurrentAccount {
            get {
                return ResourceManager.GetString("AccountMergeCurrentAccount", resourceCulture);
            }
        }
        
        internal static string AccountMergeDone {
            get {
                return ResourceManager.GetString("AccountMergeDone", resourceCulture);
            }
        }
        
        internal static string AccountMergeExistingAccountFound {
            get {
                return ResourceManager.GetString("AccountMergeExistingAccountFound", resourceCulture);
            }
        }
        
        internal static string AccountMergeFailed {
            get {
                return ResourceManager.GetString("AccountMergeFailed", resourceCulture);
            }
        }
        
        internal static string AccountMergeInstallations {
            get {
                return ResourceManager.GetString("AccountMergeInstallations", resourceCulture);
            }
        }

        internal static string AccountMergeMultipleAutoRenewWarning {
            get {
                return ResourceManager.GetString("AccountMergeMultipleAutoRenewWarning", resourceCulture);
            }
        }

        internal static string AccountMergeNotAllowedDuplicate {
            get {
                return ResourceManager.GetString("AccountMergeNotAllowedDuplicate", resourceCulture);
            }
        }

        internal static string AccountMergeNotAllowedUnavailable {
            get {
                return ResourceManager.GetString("AccountMergeNotAllowedUnavailable", resourceCulture);
            }
        }
        
        internal static string AccountMergeOtherAccount {
            get {
                return ResourceManager.GetString("AccountMergeOtherAccount", resourceCulture);
            }
        }
        
        internal static string AccountMergeSameAccount {
            get {
                return ResourceManager.GetString("AccountMergeSameAccount", resourceCulture);
            }
        }
        
        internal static string AccountMergeSubscriptions {
            get {
                return ResourceManager.GetString("AccountMergeSubscriptions", resourceCulture);
            }
        }
        
        internal static string AccountMergeTitle {
            get {
                return ResourceManager.GetString("AccountMergeTitle", resourceCulture);
            }
        }
        
        internal static string AccountMergeWarning {
            get {
                return ResourceManager.GetString("AccountMergeWarning", resourceCulture);
            }
        }
        
        internal static string AccountPasswordNotMaster {
            get {
                return ResourceManager.GetString("AccountPasswordNotMaster", resourceCulture);
            }
        }
        
        internal static string AccountPasswordRules {
            get {
                return ResourceManager.GetString("AccountPasswordRules", resourceCulture);
            }
        }
        
        internal static string AccountPrivacyNote {
            get {
                return ResourceManager.GetString("AccountPrivacyNote", resourceCulture);
            }
        }
        
        internal static string AccountTabRegister {
            get {
                return ResourceManager.GetString("AccountTabRegister", resourceCulture);
            }
        }
        
        internal static string AccountTabSignIn {
            get {
                return ResourceManager.GetString("AccountTabSignIn", resourceCulture);
            }
        }
        
        internal static string AccountWindowSubtitle {
            get {
                return ResourceManager.GetString("AccountWindowSubtitle", resourceCulture);
            }
        }
        
        internal static string AccountWindowTitle {
            get {
                return ResourceManager.GetString("AccountWindowTitle", resourceCulture);
            }
        }
        
        internal static string AddCategorySubscriptionButton {
            get {
                return ResourceManager.GetString("AddCategorySubscriptionButton", resourceCulture);
            }
        }
        
        internal static string AddCategorySubscriptionMessage {
            get {
                return ResourceManager.GetString("AddCategorySubscriptionMessage", resourceCulture);
            }
        }
        
        internal static string AddCategorySubscriptionTitle {
            get {
                return ResourceManager.GetString("AddCategorySubscriptionTitle", resourceCulture);
            }
        }
        
        internal static string AlreadyHasSubscriptionMessage {
            get {
                return ResourceManager.GetString("AlreadyHasSubscriptionMessage", resourceCulture);
            }
        }
        
        internal static string AlreadyHasSubscriptionOkBtn {
            get {
                return ResourceManager.GetString("AlreadyHasSubscriptionOkBtn", resourceCulture);
            }
        }
        
        internal static string AlreadyHasSubscriptionTitle {
            get {
                return ResourceManager.GetString("AlreadyHasSubscriptionTitle", resourceCulture);
            }
        }
        
        internal static string AnswerNo {
            get {
                return ResourceManager.GetString("AnswerNo", resourceCulture);
            }
        }
        
        internal static string AnswerYes {
            get {
                return ResourceManager.GetString("AnswerYes", resourceCulture);
            }
        }
        
        internal static string AppDescription {
            get {
                return ResourceManager.GetString("AppDescription", resourceCulture);
            }
        }
        
        internal static string AppDisplayName {
            get {
                return ResourceManager.GetString("AppDisplayName", resourceCulture);
            }
        }
        
        internal static string AppName {
            get {
                return ResourceManager.GetString("AppName", resourceCulture);
            }
        }
        
        internal static string AuthBrandFeatureEncryptionText {
            get {
                return ResourceManager.GetString("AuthBrandFeatureEncryptionText", resourceCulture);
            }
        }
        
        internal static string AuthBrandFeatureEncryptionTitle {
            get {
                return ResourceManager.GetString("AuthBrandFeatureEncryptionTitle", resourceCulture);
            }
        }
        
        internal static string AuthBrandFeaturePrivacyText {
            get {
                return ResourceManager.GetString("AuthBrandFeaturePrivacyText", resourceCulture);
            }
        }
        
        internal static string AuthBrandFeaturePrivacyTitle {
            get {
                return ResourceManager.GetString("AuthBrandFeaturePrivacyTitle", resourceCulture);
            }
        }
        
        internal static string AuthBrandFeatureSyncText {
            get {
                return ResourceManager.GetString("AuthBrandFeatureSyncText", resourceCulture);
            }
        }
        
        internal static string AuthBrandFeatureSyncTitle {
            get {
                return ResourceManager.GetString("AuthBrandFeatureSyncTitle", resourceCulture);
            }
        }
        
        internal static string AuthBrandFeatureTotpText {
            get {
                return ResourceManager.GetString("AuthBrandFeatureTotpText", resourceCulture);
            }
        }
        
        internal static string AuthBrandFeatureTotpTitle {
            get {
                return ResourceManager.GetString("AuthBrandFeatureTotpTitle", resourceCulture);
            }
        }
        
        internal static string AuthBrandSiteLink {
            get {
                return ResourceManager.GetString("AuthBrandSiteLink", resourceCulture);
            }
        }
        
        internal static string AuthBrandSiteLinkShort {
            get {
                return ResourceManager.GetString("AuthBrandSiteLinkShort", resourceCulture);
            }
        }
        
        internal static string AuthBrandTagline {
            get {
                return ResourceManager.GetString("AuthBrandTagline", resourceCulture);
            }
        }
        
        internal static string AuthButton {
            get {
                return ResourceManager.GetString("AuthButton", resourceCulture);
            }
        }
        
        internal static string AuthButton2 {
            get {
                return ResourceManager.GetString("AuthButton2", resourceCulture);
            }
        }
        
        internal static string AuthConnectedWithEmail {
            get {
                return ResourceManager.GetString("AuthConnectedWithEmail", resourceCulture);
            }
        }
        
        internal static string AuthConnectedWithGoogle {
            get {
                return ResourceManager.GetString("AuthConnectedWithGoogle", resourceCulture);
            }
        }
        
        internal static string AuthConnectedWithVK {
            get {
                return ResourceManager.GetString("AuthConnectedWithVK", resourceCulture);
            }
        }
        
        internal static string AuthDisconnectCancel {
            get {
                return ResourceManager.GetString("AuthDisconnectCancel", resourceCulture);
            }
        }
        
        internal static string AuthDisconnectConfirm {
            get {
                return ResourceManager.GetString("AuthDisconnectConfirm", resourceCulture);
            }
        }
        
        internal static string AuthDisconnectMessage {
            get {
                return ResourceManager.GetString("AuthDisconnectMessage", resourceCulture);
            }
        }
        
        internal static string AuthDisconnectTitle {
            get {
                return ResourceManager.GetString("AuthDisconnectTitle", resourceCulture);
            }
        }
        
        internal static string AuthEmailRegister {
            get {
                return ResourceManager.GetString("AuthEmailRegister", resourceCulture);
            }
        }
        
        internal static string AuthErrorMessage {
            get {
                return ResourceManager.GetString("AuthErrorMessage", resourceCulture);
            }
        }
        
        internal static string AuthErrorTitle {
            get {
                return ResourceManager.GetString("AuthErrorTitle", resourceCulture);
            }
        }
        
        internal static string AuthFlowExpired {
            get {
                return ResourceManager.GetString("AuthFlowExpired", resourceCulture);
            }
        }
        
        internal static string AuthGoogle {
            get {
                return ResourceManager.GetString("AuthGoogle", resourceCulture);
            }
        }
        
        internal static string AuthHelpText {
            get {
                return ResourceManager.GetString("AuthHelpText", resourceCulture);
            }
        }
        
        internal static string AuthStartCreateText {
            get {
                return ResourceManager.GetString("AuthStartCreateText", resourceCulture);
            }
        }
        
        internal static string AuthStartCreateTextShort {
            get {
                return ResourceManager.GetString("AuthStartCreateTextShort", resourceCulture);
            }
        }
        
        internal static string AuthStartRecommended {
            get {
                return ResourceManager.GetString("AuthStartRecommended", resourceCulture);
            }
        }
        
        internal static string AuthStartRestoreText {
            get {
                return ResourceManager.GetString("AuthStartRestoreText", resourceCulture);
            }
        }
        
        internal static string AuthStartRestoreTextShort {
            get {
                return ResourceManager.GetString("AuthStartRestoreTextShort", resourceCulture);
            }
        }
        
        internal static string AuthStartRestoreTitleShort {
            get {
                return ResourceManager.GetString("AuthStartRestoreTitleShort", resourceCulture);
            }
        }
        
        internal static string AuthStepConnectThenMaster {
            get {
                return ResourceManager.GetString("AuthStepConnectThenMaster", resourceCulture);
            }
        }
        
        internal static string AuthStepFormat {
            get {
                return ResourceManager.GetString("AuthStepFormat", resourceCulture);
            }
        }
        
        internal static string AuthStepMasterShort {
            get {
                return ResourceManager.GetString("AuthStepMasterShort", resourceCulture);
            }
        }
        
        internal static string AuthStepMasterThenPin {
            get {
                return ResourceManager.GetString("AuthStepMasterThenPin", resourceCulture);
            }
        }
        
        internal static string AuthStepNewMaster {
            get {
                return ResourceManager.GetString("AuthStepNewMaster", resourceCulture);
            }
        }
        
        internal static string AuthStepPin {
            get {
                return ResourceManager.GetString("AuthStepPin", resourceCulture);
            }
        }
        
        internal static string AuthStepVaultPassword {
            get {
                return ResourceManager.GetString("AuthStepVaultPassword", resourceCulture);
            }
        }
        
        internal static string AuthUserName {
            get {
                return ResourceManager.GetString("AuthUserName", resourceCulture);
            }
        }
        
        internal static string AuthVK {
            get {
                return ResourceManager.GetString("AuthVK", resourceCulture);
            }
        }
        
        internal static string AutoRenewConsentContinueBtn {
            get {
                return ResourceManager.GetString("AutoRenewConsentContinueBtn", resourceCulture);
            }
        }
        
        internal static string AutoRenewConsentDescGeneric {
            get {
                return ResourceManager.GetString("AutoRenewConsentDescGeneric", resourceCulture);
            }
        }
        
        internal static string AutoRenewConsentDescWithPrice {
            get {
                return ResourceManager.GetString("AutoRenewConsentDescWithPrice", resourceCulture);
            }
        }
        
        internal static string AutoRenewConsentHowToDisable {
            get {
                return ResourceManager.GetString("AutoRenewConsentHowToDisable", resourceCulture);
            }
        }
        
        internal static string AutoRenewConsentTitle {
            get {
                return ResourceManager.GetString("AutoRenewConsentTitle", resourceCulture);
            }
        }
        
        internal static string BarcodeScannerCancel {
            get {
                return ResourceManager.GetString("BarcodeScannerCancel", resourceCulture);
            }
        }
        
        internal static string BarcodeScannerHint {
            get {
                return ResourceManager.GetString("BarcodeScannerHint", resourceCulture);
            }
        }
        
        internal static string BarcodeScannerTorch {
            get {
                return ResourceManager.GetString("BarcodeScannerTorch", resourceCulture);
            }
        }
        
        internal static string BarcodeScannerTorchOff {
            get {
                return ResourceManager.GetString("BarcodeScannerTorchOff", resourceCulture);
            }
        }
        
        internal static string BrowserAddCard {
            get {
                return ResourceManager.GetString("BrowserAddCard", resourceCulture);
            }
        }
        
        internal static string BrowserAddDiscountCard {
            get {
                return ResourceManager.GetString("BrowserAddDiscountCard", resourceCulture);
            }
        }
        
        internal static string BrowserAddItem {
            get {
                return ResourceManager.GetString("BrowserAddItem", resourceCulture);
            }
        }
        
        internal static string BrowserSortDate {
            get {
                return ResourceManager.GetString("BrowserSortDate", resourceCulture);
            }
        }
        
        internal static string BrowserSortDocumentType {
            get {
                return ResourceManager.GetString("BrowserSortDocumentType", resourceCulture);
            }
        }
        
        internal static string BrowserSortName {
            get {
                return ResourceManager.GetString("BrowserSortName", resourceCulture);
            }
        }
        
        internal static string BrowserViewSequential {
            get {
                return ResourceManager.GetString("BrowserViewSequential", resourceCulture);
            }
        }
        
        internal static string BrowserViewStacked {
            get {
                return ResourceManager.GetString("BrowserViewStacked", resourceCulture);
            }
        }
        
        internal static string BrowserViewToggle {
            get {
                return ResourceManager.GetString("BrowserViewToggle", resourceCulture);
            }
        }
        
        internal static string BrowserViewTwoColumn {
            get {
                return ResourceManager.GetString("BrowserViewTwoColumn", resourceCulture);
            }
        }
        
        internal static string BrowseTitle {
            get {
                return ResourceManager.GetString("BrowseTitle", resourceCulture);
            }
        }
        
        internal static string CameraPermission {
            get {
                return ResourceManager.GetString("CameraPermission", resourceCulture);
            }
        }
        
        internal static string CameraPermissionTitle {
            get {
                return ResourceManager.GetString("CameraPermissionTitle", resourceCulture);
            }
        }
        
        internal static string CameraUnavailable {
            get {
                return ResourceManager.GetString("CameraUnavailable", resourceCulture);
            }
        }
        
        internal static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        internal static string CardAdd {
            get {
                return ResourceManager.GetString("CardAdd", resourceCulture);
            }
        }
        
        internal static string CardAddedOn {
            get {
                return ResourceManager.GetString("CardAddedOn", resourceCulture);
            }
        }
        
        internal static string CardCopyNumber {
            get {
                return ResourceManager.GetString("CardCopyNumber", resourceCulture);
            }
        }
        
        internal static string CardDeletedElsewhere {
            get {
                return ResourceManager.GetString("CardDeletedElsewhere", resourceCulture);
            }
        }
        
        internal static string CardEdit {
            get {
                return ResourceManager.GetString("CardEdit", resourceCulture);
            }
        }
        
        internal static string CardNewTitle {
            get {
                return ResourceManager.GetString("CardNewTitle", resourceCulture);
            }
        }
        
        internal static string CardNumberCopied {
            get {
                return ResourceManager.GetString("CardNumberCopied", resourceCulture);
            }
        }
        
        internal static string CardPanelClose {
            get {
                return ResourceManager.GetString("CardPanelClose", resourceCulture);
            }
        }
        
        internal static string CardSavedAnnouncement {
            get {
                return ResourceManager.GetString("CardSavedAnnouncement", resourceCulture);
            }
        }
        
        internal static string CardSearchPlaceholder {
            get {
                return ResourceManager.GetString("CardSearchPlaceholder", resourceCulture);
            }
        }
        
        internal static string CardsEmpty {
            get {
                return ResourceManager.GetString("CardsEmpty", resourceCulture);
            }
        }
        
        internal static string CardShowBarcodeName {
            get {
                return ResourceManager.GetString("CardShowBarcodeName", resourceCulture);
            }
        }
        
        internal static string CardShowFooter {
            get {
                return ResourceManager.GetString("CardShowFooter", resourceCulture);
            }
        }
        
        internal static string CardShowFooterEsc {
            get {
                return ResourceManager.GetString("CardShowFooterEsc", resourceCulture);
            }
        }
        
        internal static string CardShowHintCompact {
            get {
                return ResourceManager.GetString("CardShowHintCompact", resourceCulture);
            }
        }
        
        internal static string CardShowHintWide {
            get {
                return ResourceManager.GetString("CardShowHintWide", resourceCulture);
            }
        }
        
        internal static string CardShowToCashier {
            get {
                return ResourceManager.GetString("CardShowToCashier", resourceCulture);
            }
        }
        
        internal static string CardStore {
            get {
                return ResourceManager.GetString("CardStore", resourceCulture);
            }
        }
        
        internal static string CardTileName {
            get {
                return ResourceManager.GetString("CardTileName", resourceCulture);
            }
        }
        
        internal static string CategoriesPaneTitle {
            get {
                return ResourceManager.GetString("CategoriesPaneTitle", resourceCulture);
            }
        }
        
        internal static string CategoriesTitle {
            get {
                return ResourceManager.GetString("CategoriesTitle", resourceCulture);
            }
        }
        
        internal static string CategoryAddNew {
            get {
                return ResourceManager.GetString("CategoryAddNew", resourceCulture);
            }
        }
        
        internal static string CategoryColorItem {
            get {
                return ResourceManager.GetString("CategoryColorItem", resourceCulture);
            }
        }
        
        internal static string CategoryDeleteQ {
            get {
                return ResourceManager.GetString("CategoryDeleteQ", resourceCulture);
            }
        }
        
        internal static string CategoryDeleteTitle {
            get {
                return ResourceManager.GetString("CategoryDeleteTitle", resourceCulture);
            }
        }
        
        internal static string CategoryEmpty {
            get {
                return ResourceManager.GetString("CategoryEmpty", resourceCulture);
            }
        }
        
        internal static string CategoryName {
            get {
                return ResourceManager.GetString("CategoryName", resourceCulture);
            }
        }
        
        internal static string CategoryNameAll {
            get {
                return ResourceManager.GetString("CategoryNameAll", resourceCulture);
            }
        }
        
        internal static string CategoryNameCards {
            get {
                return ResourceManager.GetString("CategoryNameCards", resourceCulture);
            }
        }
        
        internal static string CategoryNameDiscountCards {
            get {
                return ResourceManager.GetString("CategoryNameDiscountCards", resourceCulture);
            }
        }
        
        internal static string CategoryNameDocuments {
            get {
                return ResourceManager.GetString("CategoryNameDocuments", resourceCulture);
            }
        }
        
        internal static string CategorySectionsHint {
            get {
                return ResourceManager.GetString("CategorySectionsHint", resourceCulture);
            }
        }
        
        internal static string ChangeButton {
            get {
                return ResourceManager.GetString("ChangeButton", resourceCulture);
            }
        }
        
        internal static string ChangePasswordButton {
            get {
                return ResourceManager.GetString("ChangePasswordButton", resourceCulture);
            }
        }
        
        internal static string ChangePasswordCurrent {
            get {
                return ResourceManager.GetString("ChangePasswordCurrent", resourceCulture);
            }
        }
        
        internal static string ChangePasswordDone {
            get {
                return ResourceManager.GetString("ChangePasswordDone", resourceCulture);
            }
        }
        
        internal static string ChangePasswordInvalidCurrent {
            get {
                return ResourceManager.GetString("ChangePasswordInvalidCurrent", resourceCulture);
            }
        }
        
        internal static string ChangePasswordNew {
            get {
                return ResourceManager.GetString("ChangePasswordNew", resourceCulture);
            }
        }
        
        internal static string ChangePasswordSignOutOthers {
            get {
                return ResourceManager.GetString("ChangePasswordSignOutOthers", resourceCulture);
            }
        }
        
        internal static string ChangePasswordTitle {
            get {
                return ResourceManager.GetString("ChangePasswordTitle", resourceCulture);
            }
        }
        
        internal static string CheckSubscription {
            get {
                return ResourceManager.GetString("CheckSubscription", resourceCulture);
            }
        }
        
        internal static string CloseButton {
            get {
                return ResourceManager.GetString("CloseButton", resourceCulture);
            }
        }
        
        internal static string ColorCustom {
            get {
                return ResourceManager.GetString("ColorCustom", resourceCulture);
            }
        }
        
        internal static string ColorHexName {
            get {
                return ResourceManager.GetString("ColorHexName", resourceCulture);
            }
        }
        
        internal static string ColorPickerSelect {
            get {
                return ResourceManager.GetString("ColorPickerSelect", resourceCulture);
            }
        }
        
        internal static string ColorPickerTitle {
            get {
                return ResourceManager.GetString("ColorPickerTitle", resourceCulture);
            }
        }
        
        internal static string ColorSelected {
            get {
                return ResourceManager.GetString("ColorSelected", resourceCulture);
            }
        }
        
        internal static string CommonPasswordWarningMessage {
            get {
                return ResourceManager.GetString("CommonPasswordWarningMessage", resourceCulture);
            }
        }
        
        internal static string CommonPasswordWarningTitle {
            get {
                return ResourceManager.GetString("CommonPasswordWarningTitle", resourceCulture);
            }
        }
        
        internal static string ContinueButton {
            get {
                return ResourceManager.GetString("ContinueButton", resourceCulture);
            }
        }
        
        internal static string CopyClipboardCancel {
            get {
                return ResourceManager.GetString("CopyClipboardCancel", resourceCulture);
            }
        }
        
        internal static string CopyClipboardCopy {
            get {
                return ResourceManager.GetString("CopyClipboardCopy", resourceCulture);
            }
        }
        
        internal static string CopyClipboardOk {
            get {
                return ResourceManager.GetString("CopyClipboardOk", resourceCulture);
            }
        }
        
        internal static string CopyClipboardRun {
            get {
                return ResourceManager.GetString("CopyClipboardRun", resourceCulture);
            }
        }
        
        internal static string CopyClipboardText {
            get {
                return ResourceManager.GetString("CopyClipboardText", resourceCulture);
            }
        }
        
        internal static string CountSimbols {
            get {
                return ResourceManager.GetString("CountSimbols", resourceCulture);
            }
        }
        
        internal static string CreditCardholderName {
            get {
                return ResourceManager.GetString("CreditCardholderName", resourceCulture);
            }
        }
        
        internal static string CreditCVC {
            get {
                return ResourceManager.GetString("CreditCVC", resourceCulture);
            }
        }
        
        internal static string CreditDateCard {
            get {
                return ResourceManager.GetString("CreditDateCard", resourceCulture);
            }
        }
        
        internal static string CreditNumber {
            get {
                return ResourceManager.GetString("CreditNumber", resourceCulture);
            }
        }
        
        internal static string CreditPIN {
            get {
                return ResourceManager.GetString("CreditPIN", resourceCulture);
            }
        }
        
        internal static string DetectFingerprintDesc {
            get {
                return ResourceManager.GetString("DetectFingerprintDesc", resourceCulture);
            }
        }
        
        internal static string DetectFingerprintTitle {
            get {
                return ResourceManager.GetString("DetectFingerprintTitle", resourceCulture);
            }
        }
        
        internal static string DiscountCardBarcodeLabel {
            get {
                return ResourceManager.GetString("DiscountCardBarcodeLabel", resourceCulture);
            }
        }
        
        internal static string DiscountCardChoose {
            get {
                return ResourceManager.GetString("DiscountCardChoose", resourceCulture);
            }
        }
        
        internal static string DiscountCardDeletePhoto {
            get {
                return ResourceManager.GetString("DiscountCardDeletePhoto", resourceCulture);
            }
        }
        
        internal static string DiscountCardDesign {
            get {
                return ResourceManager.GetString("DiscountCardDesign", resourceCulture);
            }
        }
        
        internal static string DiscountCardDesignCreate {
            get {
                return ResourceManager.GetString("DiscountCardDesignCreate", resourceCulture);
            }
        }
        
        internal static string DiscountCardIssuer {
            get {
                return ResourceManager.GetString("DiscountCardIssuer", resourceCulture);
            }
        }
        
        internal static string DiscountCardName {
            get {
                return ResourceManager.GetString("DiscountCardName", resourceCulture);
            }
        }
        
        internal static string DiscountCardNumber {
            get {
                return ResourceManager.GetString("DiscountCardNumber", resourceCulture);
            }
        }
        
        internal static string DiscountCardScan {
            get {
                return ResourceManager.GetString("DiscountCardScan", resourceCulture);
            }
        }
        
        internal static string DiscountCardScanInstructions {
            get {
                return ResourceManager.GetString("DiscountCardScanInstructions", resourceCulture);
            }
        }
        
        internal static string DiscountCardSymbology {
            get {
                return ResourceManager.GetString("DiscountCardSymbology", resourceCulture);
            }
        }
        
        internal static string DiscountCardTapToView {
            get {
                return ResourceManager.GetString("DiscountCardTapToView", resourceCulture);
            }
        }
        
        internal static string DiscountQuickAccessBanner {
            get {
                return ResourceManager.GetString("DiscountQuickAccessBanner", resourceCulture);
            }
        }
        
        internal static string DiscountQuickAccessBuildFailed {
            get {
                return ResourceManager.GetString("DiscountQuickAccessBuildFailed", resourceCulture);
            }
        }
        
        internal static string DiscountQuickAccessConsentMessage {
            get {
                return ResourceManager.GetString("DiscountQuickAccessConsentMessage", resourceCulture);
            }
        }
        
        internal static string DiscountQuickAccessConsentTitle {
            get {
                return ResourceManager.GetString("DiscountQuickAccessConsentTitle", resourceCulture);
            }
        }
        
        internal static string DiscountQuickAccessEmpty {
            get {
                return ResourceManager.GetString("DiscountQuickAccessEmpty", resourceCulture);
            }
        }
        
        internal static string DiscountQuickAccessEnableButton {
            get {
                return ResourceManager.GetString("DiscountQuickAccessEnableButton", resourceCulture);
            }
        }
        
        internal static string DiscountQuickAccessLockedCard {
            get {
                return ResourceManager.GetString("DiscountQuickAccessLockedCard", resourceCulture);
            }
        }
        
        internal static string DiscountQuickAccessNotReady {
            get {
                return ResourceManager.GetString("DiscountQuickAccessNotReady", resourceCulture);
            }
        }
        
        internal static string DiscountQuickAccessOpenApp {
            get {
                return ResourceManager.GetString("DiscountQuickAccessOpenApp", resourceCulture);
            }
        }
        
        internal static string DiscountQuickAccessPinNotSupported {
            get {
                return ResourceManager.GetString("DiscountQuickAccessPinNotSupported", resourceCulture);
            }
        }
        
        internal static string DiscountQuickAccessReadOnlyAction {
            get {
                return ResourceManager.GetString("DiscountQuickAccessReadOnlyAction", resourceCulture);
            }
        }
        
        internal static string DiscountQuickAccessUnavailable {
            get {
                return ResourceManager.GetString("DiscountQuickAccessUnavailable", resourceCulture);
            }
        }
        
        internal static string DiscountQuickAccessUpdatedAt {
            get {
                return ResourceManager.GetString("DiscountQuickAccessUpdatedAt", resourceCulture);
            }
        }
        
        internal static string DocumentAddPhoto {
            get {
                return ResourceManager.GetString("DocumentAddPhoto", resourceCulture);
            }
        }
        
        internal static string DocumentBirthCertificateSubtitle {
            get {
                return ResourceManager.GetString("DocumentBirthCertificateSubtitle", resourceCulture);
            }
        }
        
        internal static string DocumentBirthDate {
            get {
                return ResourceManager.GetString("DocumentBirthDate", resourceCulture);
            }
        }
        
        internal static string DocumentBirthPlace {
            get {
                return ResourceManager.GetString("DocumentBirthPlace", resourceCulture);
            }
        }
        
        internal static string DocumentDeleteConfirm {
            get {
                return ResourceManager.GetString("DocumentDeleteConfirm", resourceCulture);
            }
        }
        
        internal static string DocumentDepartmentCode {
            get {
                return ResourceManager.GetString("DocumentDepartmentCode", resourceCulture);
            }
        }
        
        internal static string DocumentDepartmentGIBDD {
            get {
                return ResourceManager.GetString("DocumentDepartmentGIBDD", resourceCulture);
            }
        }
        
        internal static string DocumentDriverLicenseCategories {
            get {
                return ResourceManager.GetString("DocumentDriverLicenseCategories", resourceCulture);
            }
        }
        
        internal static string DocumentDriverLicenseSubtitle {
            get {
                return ResourceManager.GetString("DocumentDriverLicenseSubtitle", resourceCulture);
            }
        }
        
        internal static string DocumentExpirationDate {
            get {
                return ResourceManager.GetString("DocumentExpirationDate", resourceCulture);
            }
        }
        
        internal static string DocumentExpired {
            get {
                return ResourceManager.GetString("DocumentExpired", resourceCulture);
            }
        }
        
        internal static string DocumentExpiresIn {
            get {
                return ResourceManager.GetString("DocumentExpiresIn", resourceCulture);
            }
        }
        
        internal static string DocumentForeignPassportSubtitle {
            get {
                return ResourceManager.GetString("DocumentForeignPassportSubtitle", resourceCulture);
            }
        }
        
        internal static string DocumentFullName {
            get {
                return ResourceManager.GetString("DocumentFullName", resourceCulture);
            }
        }
        
        internal static string DocumentGender {
            get {
                return ResourceManager.GetString("DocumentGender", resourceCulture);
            }
        }
        
        internal static string DocumentGenderFemale {
            get {
                return ResourceManager.GetString("DocumentGenderFemale", resourceCulture);
            }
        }
        
        internal static string DocumentGenderMale {
            get {
                return ResourceManager.GetString("DocumentGenderMale", resourceCulture);
            }
        }
        
        internal static string DocumentGenderNotSpecified {
            get {
                return ResourceManager.GetString("DocumentGenderNotSpecified", resourceCulture);
            }
        }
        
        internal static string DocumentINNCertificate {
            get {
                return ResourceManager.GetString("DocumentINNCertificate", resourceCulture);
            }
        }
        
        internal static string DocumentINNCertificateSubtitle {
            get {
                return ResourceManager.GetString("DocumentINNCertificateSubtitle", resourceCulture);
            }
        }
        
        internal static string DocumentIssueDate {
            get {
                return ResourceManager.GetString("DocumentIssueDate", resourceCulture);
            }
        }
        
        internal static string DocumentIssuedBy {
            get {
                return ResourceManager.GetString("DocumentIssuedBy", resourceCulture);
            }
        }
        
        internal static string DocumentMilitaryIDSubtitle {
            get {
                return ResourceManager.GetString("DocumentMilitaryIDSubtitle", resourceCulture);
            }
        }
        
        internal static string DocumentName {
            get {
                return ResourceManager.GetString("DocumentName", resourceCulture);
            }
        }
        
        internal static string DocumentNumber {
            get {
                return ResourceManager.GetString("DocumentNumber", resourceCulture);
            }
        }
        
        internal static string DocumentPassportSubtitle {
            get {
                return ResourceManager.GetString("DocumentPassportSubtitle", resourceCulture);
            }
        }
        
        internal static string DocumentPermanentAddress {
            get {
                return ResourceManager.GetString("DocumentPermanentAddress", resourceCulture);
            }
        }
        
        internal static string DocumentPhoto1Title {
            get {
                return ResourceManager.GetString("DocumentPhoto1Title", resourceCulture);
            }
        }
        
        internal static string DocumentPhoto2Title {
            get {
                return ResourceManager.GetString("DocumentPhoto2Title", resourceCulture);
            }
        }
        
        internal static string DocumentPhoto3Title {
            get {
                return ResourceManager.GetString("DocumentPhoto3Title", resourceCulture);
            }
        }
        
        internal static string DocumentPhotoFaceAdded {
            get {
                return ResourceManager.GetString("DocumentPhotoFaceAdded", resourceCulture);
            }
        }
        
        internal static string DocumentPhotoFaceDelete {
            get {
                return ResourceManager.GetString("DocumentPhotoFaceDelete", resourceCulture);
            }
        }
        
        internal static string DocumentPhotoFacePickFromGallery {
            get {
                return ResourceManager.GetString("DocumentPhotoFacePickFromGallery", resourceCulture);
            }
        }
        
        internal static string DocumentPhotoFaceProcessError {
            get {
                return ResourceManager.GetString("DocumentPhotoFaceProcessError", resourceCulture);
            }
        }
        
        internal static string DocumentPhotoFaceTakeSelfie {
            get {
                return ResourceManager.GetString("DocumentPhotoFaceTakeSelfie", resourceCulture);
            }
        }
        
        internal static string DocumentPhotoFaceTitle {
            get {
                return ResourceManager.GetString("DocumentPhotoFaceTitle", resourceCulture);
            }
        }
        
        internal static string DocumentPhotoFaceTooLarge {
            get {
                return ResourceManager.GetString("DocumentPhotoFaceTooLarge", resourceCulture);
            }
        }
        
        internal static string DocumentPhotoFaceWarningTitle {
            get {
                return ResourceManager.GetString("DocumentPhotoFaceWarningTitle", resourceCulture);
            }
        }
        
        internal static string DocumentPhotos {
            get {
                return ResourceManager.GetString("DocumentPhotos", resourceCulture);
            }
        }
        
        internal static string DocumentRegionIssue {
            get {
                return ResourceManager.GetString("DocumentRegionIssue", resourceCulture);
            }
        }
        
        internal static string DocumentSeries {
            get {
                return ResourceManager.GetString("DocumentSeries", resourceCulture);
            }
        }
        
        internal static string DocumentSeriesAndNumber {
            get {
                return ResourceManager.GetString("DocumentSeriesAndNumber", resourceCulture);
            }
        }
        
        internal static string DocumentShowCard {
            get {
                return ResourceManager.GetString("DocumentShowCard", resourceCulture);
            }
        }
        
        internal static string DocumentShowDetails {
            get {
                return ResourceManager.GetString("DocumentShowDetails", resourceCulture);
            }
        }
        
        internal static string DocumentSNILSSubtitle {
            get {
                return ResourceManager.GetString("DocumentSNILSSubtitle", resourceCulture);
            }
        }
        
        internal static string DocumentsSubscriptionRequired {
            get {
                return ResourceManager.GetString("DocumentsSubscriptionRequired", resourceCulture);
            }
        }
        
        internal static string DocumentTemporaryAddress {
            get {
                return ResourceManager.GetString("DocumentTemporaryAddress", resourceCulture);
            }
        }
        
        internal static string DocumentType {
            get {
                return ResourceManager.GetString("DocumentType", resourceCulture);
            }
        }
        
        internal static string DocumentTypeBirthCertificate {
            get {
                return ResourceManager.GetString("DocumentTypeBirthCertificate", resourceCulture);
            }
        }
        
        internal static string DocumentTypeDriverLicense {
            get {
                return ResourceManager.GetString("DocumentTypeDriverLicense", resourceCulture);
            }
        }
        
        internal static string DocumentTypeForeignPassport {
            get {
                return ResourceManager.GetString("DocumentTypeForeignPassport", resourceCulture);
            }
        }
        
        internal static string DocumentTypeINN {
            get {
                return ResourceManager.GetString("DocumentTypeINN", resourceCulture);
            }
        }
        
        internal static string DocumentTypeMilitaryID {
            get {
                return ResourceManager.GetString("DocumentTypeMilitaryID", resourceCulture);
            }
        }
        
        internal static string DocumentTypeOther {
            get {
                return ResourceManager.GetString("DocumentTypeOther", resourceCulture);
            }
        }
        
        internal static string DocumentTypePassport {
            get {
                return ResourceManager.GetString("DocumentTypePassport", resourceCulture);
            }
        }
        
        internal static string DocumentTypeSelect {
            get {
                return ResourceManager.GetString("DocumentTypeSelect", resourceCulture);
            }
        }
        
        internal static string DocumentTypeSNILS {
            get {
                return ResourceManager.GetString("DocumentTypeSNILS", resourceCulture);
            }
        }
        
        internal static string DocumentViewDetails {
            get {
                return ResourceManager.GetString("DocumentViewDetails", resourceCulture);
            }
        }
        
        internal static string EmailAccountBlocked {
            get {
                return ResourceManager.GetString("EmailAccountBlocked", resourceCulture);
            }
        }
        
        internal static string EmailAddressTooLong {
            get {
                return ResourceManager.GetString("EmailAddressTooLong", resourceCulture);
            }
        }
        
        internal static string EmailAuthBackToSignIn {
            get {
                return ResourceManager.GetString("EmailAuthBackToSignIn", resourceCulture);
            }
        }
        
        internal static string EmailAuthHidePassword {
            get {
                return ResourceManager.GetString("EmailAuthHidePassword", resourceCulture);
            }
        }
        
        internal static string EmailAuthResetSubtitle {
            get {
                return ResourceManager.GetString("EmailAuthResetSubtitle", resourceCulture);
            }
        }
        
        internal static string EmailAuthServiceBusy {
            get {
                return ResourceManager.GetString("EmailAuthServiceBusy", resourceCulture);
            }
        }
        
        internal static string EmailAuthShowPassword {
            get {
                return ResourceManager.GetString("EmailAuthShowPassword", resourceCulture);
            }
        }
        
        internal static string EmailAuthUnavailable {
            get {
                return ResourceManager.GetString("EmailAuthUnavailable", resourceCulture);
            }
        }
        
        internal static string EmailCheckingMasterPassword {
            get {
                return ResourceManager.GetString("EmailCheckingMasterPassword", resourceCulture);
            }
        }
        
        internal static string EmailCodeAttemptsExhausted {
            get {
                return ResourceManager.GetString("EmailCodeAttemptsExhausted", resourceCulture);
            }
        }
        
        internal static string EmailCodeConfirmButton {
            get {
                return ResourceManager.GetString("EmailCodeConfirmButton", resourceCulture);
            }
        }
        
        internal static string EmailCodeExpired {
            get {
                return ResourceManager.GetString("EmailCodeExpired", resourceCulture);
            }
        }
        
        internal static string EmailCodeInvalid {
            get {
                return ResourceManager.GetString("EmailCodeInvalid", resourceCulture);
            }
        }
        
        internal static string EmailCodeInvalidFormat {
            get {
                return ResourceManager.GetString("EmailCodeInvalidFormat", resourceCulture);
            }
        }
        
        internal static string EmailCodePlaceholder {
            get {
                return ResourceManager.GetString("EmailCodePlaceholder", resourceCulture);
            }
        }
        
        internal static string EmailCodeResend {
            get {
                return ResourceManager.GetString("EmailCodeResend", resourceCulture);
            }
        }
        
        internal static string EmailCodeResendIn {
            get {
                return ResourceManager.GetString("EmailCodeResendIn", resourceCulture);
            }
        }
        
        internal static string EmailCodeSentMessage {
            get {
                return ResourceManager.GetString("EmailCodeSentMessage", resourceCulture);
            }
        }
        
        internal static string EmailCodeTitle {
            get {
                return ResourceManager.GetString("EmailCodeTitle", resourceCulture);
            }
        }
        
        internal static string EmailConsentAnd {
            get {
                return ResourceManager.GetString("EmailConsentAnd", resourceCulture);
            }
        }
        
        internal static string EmailConsentPrefix {
            get {
                return ResourceManager.GetString("EmailConsentPrefix", resourceCulture);
            }
        }
        
        internal static string EmailConsentPrivacyLink {
            get {
                return ResourceManager.GetString("EmailConsentPrivacyLink", resourceCulture);
            }
        }
        
        internal static string EmailConsentRequired {
            get {
                return ResourceManager.GetString("EmailConsentRequired", resourceCulture);
            }
        }
        
        internal static string EmailConsentTermsLink {
            get {
                return ResourceManager.GetString("EmailConsentTermsLink", resourceCulture);
            }
        }
        
        internal static string EmailDeliveryUnavailable {
            get {
                return ResourceManager.GetString("EmailDeliveryUnavailable", resourceCulture);
            }
        }
        
        internal static string EmailFieldPlaceholder {
            get {
                return ResourceManager.GetString("EmailFieldPlaceholder", resourceCulture);
            }
        }
        
        internal static string EmailForgotPasswordLink {
            get {
                return ResourceManager.GetString("EmailForgotPasswordLink", resourceCulture);
            }
        }
        
        internal static string EmailInvalidAddress {
            get {
                return ResourceManager.GetString("EmailInvalidAddress", resourceCulture);
            }
        }
        
        internal static string EmailInvalidCredentials {
            get {
                return ResourceManager.GetString("EmailInvalidCredentials", resourceCulture);
            }
        }
        
        internal static string EmailLoginLocked {
            get {
                return ResourceManager.GetString("EmailLoginLocked", resourceCulture);
            }
        }
        
        internal static string EmailPasswordCommon {
            get {
                return ResourceManager.GetString("EmailPasswordCommon", resourceCulture);
            }
        }
        
        internal static string EmailPasswordInvalidCharacters {
            get {
                return ResourceManager.GetString("EmailPasswordInvalidCharacters", resourceCulture);
            }
        }
        
        internal static string EmailPasswordMatchesEmail {
            get {
                return ResourceManager.GetString("EmailPasswordMatchesEmail", resourceCulture);
            }
        }
        
        internal static string EmailPasswordMatchesMasterPassword {
            get {
                return ResourceManager.GetString("EmailPasswordMatchesMasterPassword", resourceCulture);
            }
        }
        
        internal static string EmailPasswordRecommendedLength {
            get {
                return ResourceManager.GetString("EmailPasswordRecommendedLength", resourceCulture);
            }
        }
        
        internal static string EmailPasswordTooLong {
            get {
                return ResourceManager.GetString("EmailPasswordTooLong", resourceCulture);
            }
        }
        
        internal static string EmailPasswordTooShort {
            get {
                return ResourceManager.GetString("EmailPasswordTooShort", resourceCulture);
            }
        }
        
        internal static string EmailRegisterButton {
            get {
                return ResourceManager.GetString("EmailRegisterButton", resourceCulture);
            }
        }
        
        internal static string EmailRegisterTitle {
            get {
                return ResourceManager.GetString("EmailRegisterTitle", resourceCulture);
            }
        }
        
        internal static string EmailSignInButton {
            get {
                return ResourceManager.GetString("EmailSignInButton", resourceCulture);
            }
        }
        
        internal static string EmailSignInTitle {
            get {
                return ResourceManager.GetString("EmailSignInTitle", resourceCulture);
            }
        }
        
        internal static string EmailTooManyRequests {
            get {
                return ResourceManager.GetString("EmailTooManyRequests", resourceCulture);
            }
        }
        
        internal static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        internal static string ErrorSavingItem {
            get {
                return ResourceManager.GetString("ErrorSavingItem", resourceCulture);
            }
        }
        
        internal static string ErrorTitle {
            get {
                return ResourceManager.GetString("ErrorTitle", resourceCulture);
            }
        }
        
        internal static string ExcellentPassword {
            get {
                return ResourceManager.GetString("ExcellentPassword", resourceCulture);
            }
        }
        
        internal static string ExportButton {
            get {
                return ResourceManager.GetString("ExportButton", resourceCulture);
            }
        }
        
        internal static string ExportCommonPasswordWarningMessage {
            get {
                return ResourceManager.GetString("ExportCommonPasswordWarningMessage", resourceCulture);
            }
        }
        
        internal static string ExportError {
            get {
                return ResourceManager.GetString("ExportError", resourceCulture);
            }
        }
        
        internal static string ExportFormatDecrypted {
            get {
                return ResourceManager.GetString("ExportFormatDecrypted", resourceCulture);
            }
        }
        
        internal static string ExportFormatDecryptedWarning {
            get {
                return ResourceManager.GetString("ExportFormatDecryptedWarning", resourceCulture);
            }
        }
        
        internal static string ExportFormatEncrypted {
            get {
                return ResourceManager.GetString("ExportFormatEncrypted", resourceCulture);
            }
        }
        
        internal static string ExportFormatEncryptedDesc {
            get {
                return ResourceManager.GetString("ExportFormatEncryptedDesc", resourceCulture);
            }
        }
        
        internal static string ExportMasterPasswordInvalid {
            get {
                return ResourceManager.GetString("ExportMasterPasswordInvalid", resourceCulture);
            }
        }
        
        internal static string ExportMasterPasswordPlaceholder {
            get {
                return ResourceManager.GetString("ExportMasterPasswordPlaceholder", resourceCulture);
            }
        }
        
        internal static string ExportPasswordCannotBeRecovered {
            get {
                return ResourceManager.GetString("ExportPasswordCannotBeRecovered", resourceCulture);
            }
        }
        
        internal static string ExportPasswordConfirmPlaceholder {
            get {
                return ResourceManager.GetString("ExportPasswordConfirmPlaceholder", resourceCulture);
            }
        }
        
        internal static string ExportPasswordMismatch {
            get {
                return ResourceManager.GetString("ExportPasswordMismatch", resourceCulture);
            }
        }
        
        internal static string ExportPasswordPlaceholder {
            get {
                return ResourceManager.GetString("ExportPasswordPlaceholder", resourceCulture);
            }
        }
        
        internal static string ExportPasswordTooShort {
            get {
                return ResourceManager.GetString("ExportPasswordTooShort", resourceCulture);
            }
        }
        
        internal static string ExportSuccessDesc {
            get {
                return ResourceManager.GetString("ExportSuccessDesc", resourceCulture);
            }
        }
        
        internal static string ExportSuccessTitle {
            get {
                return ResourceManager.GetString("ExportSuccessTitle", resourceCulture);
            }
        }
        
        internal static string ExportTitle {
            get {
                return ResourceManager.GetString("ExportTitle", resourceCulture);
            }
        }
        
        internal static string ExportWeakPasswordWarningMessage {
            get {
                return ResourceManager.GetString("ExportWeakPasswordWarningMessage", resourceCulture);
            }
        }
        
        internal static string FingerEnterTitle {
            get {
                return ResourceManager.GetString("FingerEnterTitle", resourceCulture);
            }
        }
        
        internal static string ForgotMasterResetButton {
            get {
                return ResourceManager.GetString("ForgotMasterResetButton", resourceCulture);
            }
        }
        
        internal static string ForgotPINIncorrectText {
            get {
                return ResourceManager.GetString("ForgotPINIncorrectText", resourceCulture);
            }
        }
        
        internal static string FormCloseWithoutSaving {
            get {
                return ResourceManager.GetString("FormCloseWithoutSaving", resourceCulture);
            }
        }
        
        internal static string FormFieldRequired {
            get {
                return ResourceManager.GetString("FormFieldRequired", resourceCulture);
            }
        }
        
        internal static string FormFieldRequiredName {
            get {
                return ResourceManager.GetString("FormFieldRequiredName", resourceCulture);
            }
        }
        
        internal static string FormKeyboardHint {
            get {
                return ResourceManager.GetString("FormKeyboardHint", resourceCulture);
            }
        }
        
        internal static string GeneratorDigits {
            get {
                return ResourceManager.GetString("GeneratorDigits", resourceCulture);
            }
        }
        
        internal static string GeneratorLengthName {
            get {
                return ResourceManager.GetString("GeneratorLengthName", resourceCulture);
            }
        }
        
        internal static string GeneratorLengthShort {
            get {
                return ResourceManager.GetString("GeneratorLengthShort", resourceCulture);
            }
        }
        
        internal static string GeneratorLowercase {
            get {
                return ResourceManager.GetString("GeneratorLowercase", resourceCulture);
            }
        }
        
        internal static string GeneratorSymbols {
            get {
                return ResourceManager.GetString("GeneratorSymbols", resourceCulture);
            }
        }
        
        internal static string GeneratorUppercase {
            get {
                return ResourceManager.GetString("GeneratorUppercase", resourceCulture);
            }
        }
        
        internal static string GoogleAuthButton {
            get {
                return ResourceManager.GetString("GoogleAuthButton", resourceCulture);
            }
        }
        
        internal static string GoogleAuthCodeNotFound {
            get {
                return ResourceManager.GetString("GoogleAuthCodeNotFound", resourceCulture);
            }
        }
        
        internal static string GoogleAuthFlowNotStarted {
            get {
                return ResourceManager.GetString("GoogleAuthFlowNotStarted", resourceCulture);
            }
        }
        
        internal static byte[] jalsatix_wide {
            get {
                object obj = ResourceManager.GetObject("jalsatix_wide", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string ImportAllSkipped {
            get {
                return ResourceManager.GetString("ImportAllSkipped", resourceCulture);
            }
        }
        
        internal static string ImportBrowserAndroidDesc {
            get {
                return ResourceManager.GetString("ImportBrowserAndroidDesc", resourceCulture);
            }
        }
        
        internal static string ImportBrowserAndroidTitle {
            get {
                return ResourceManager.GetString("ImportBrowserAndroidTitle", resourceCulture);
            }
        }
        
        internal static string ImportBrowserDesktopDesc {
            get {
                return ResourceManager.GetString("ImportBrowserDesktopDesc", resourceCulture);
            }
        }
        
        internal static string ImportBrowserDesktopTitle {
            get {
                return ResourceManager.GetString("ImportBrowserDesktopTitle", resourceCulture);
            }
        }
        
        internal static string ImportBrowserRulesDesc {
            get {
                return ResourceManager.GetString("ImportBrowserRulesDesc", resourceCulture);
            }
        }
        
        internal static string ImportBrowserRulesTitle {
            get {
                return ResourceManager.GetString("ImportBrowserRulesTitle", resourceCulture);
            }
        }
        
        internal static string ImportBrowserSubtitle {
            get {
                return ResourceManager.GetString("ImportBrowserSubtitle", resourceCulture);
            }
        }
        
        internal static string ImportBrowserTitle {
            get {
                return ResourceManager.GetString("ImportBrowserTitle", resourceCulture);
            }
        }
        
        internal static string ImportButton {
            get {
                return ResourceManager.GetString("ImportButton", resourceCulture);
            }
        }
        
        internal static string ImportCorruptedFile {
            get {
                return ResourceManager.GetString("ImportCorruptedFile", resourceCulture);
            }
        }
        
        internal static string ImportDescription {
            get {
                return ResourceManager.GetString("ImportDescription", resourceCulture);
            }
        }
        
        internal static string ImportEncryptedDesc {
            get {
                return ResourceManager.GetString("ImportEncryptedDesc", resourceCulture);
            }
        }
        
        internal static string ImportError {
            get {
                return ResourceManager.GetString("ImportError", resourceCulture);
            }
        }
        
        internal static string ImportErrorTitle {
            get {
                return ResourceManager.GetString("ImportErrorTitle", resourceCulture);
            }
        }
        
        internal static string ImportFromGoogle {
            get {
                return ResourceManager.GetString("ImportFromGoogle", resourceCulture);
            }
        }
        
        internal static string ImportGoogleHowTo {
            get {
                return ResourceManager.GetString("ImportGoogleHowTo", resourceCulture);
            }
        }
        
        internal static string ImportGoogleStartScan {
            get {
                return ResourceManager.GetString("ImportGoogleStartScan", resourceCulture);
            }
        }
        
        internal static string ImportGoogleStep1Desc {
            get {
                return ResourceManager.GetString("ImportGoogleStep1Desc", resourceCulture);
            }
        }
        
        internal static string ImportGoogleStep1Title {
            get {
                return ResourceManager.GetString("ImportGoogleStep1Title", resourceCulture);
            }
        }
        
        internal static string ImportGoogleStep2Desc {
            get {
                return ResourceManager.GetString("ImportGoogleStep2Desc", resourceCulture);
            }
        }
        
        internal static string ImportGoogleStep2Title {
            get {
                return ResourceManager.GetString("ImportGoogleStep2Title", resourceCulture);
            }
        }
        
        internal static string ImportGoogleStep3Desc {
            get {
                return ResourceManager.GetString("ImportGoogleStep3Desc", resourceCulture);
            }
        }
        
        internal static string ImportGoogleStep3Title {
            get {
                return ResourceManager.GetString("ImportGoogleStep3Title", resourceCulture);
            }
        }
        
        internal static string ImportGoogleStep4Desc {
            get {
                return ResourceManager.GetString("ImportGoogleStep4Desc", resourceCulture);
            }
        }
        
        internal static string ImportGoogleStep4Title {
            get {
                return ResourceManager.GetString("ImportGoogleStep4Title", resourceCulture);
            }
        }
        
        internal static string ImportGoogleStep5Desc {
            get {
                return ResourceManager.GetString("ImportGoogleStep5Desc", resourceCulture);
            }
        }
        
        internal static string ImportGoogleStep5Title {
            get {
                return ResourceManager.GetString("ImportGoogleStep5Title", resourceCulture);
            }
        }
        
        internal static string ImportGoogleWarningText {
            get {
                return ResourceManager.GetString("ImportGoogleWarningText", resourceCulture);
            }
        }
        
        internal static string ImportGoogleWarningTitle {
            get {
                return ResourceManager.GetString("ImportGoogleWarningTitle", resourceCulture);
            }
        }
        
        internal static string ImportMergeHint {
            get {
                return ResourceManager.GetString("ImportMergeHint", resourceCulture);
            }
        }
        
        internal static string ImportNoAccount {
            get {
                return ResourceManager.GetString("ImportNoAccount", resourceCulture);
            }
        }
        
        internal static string ImportPasswordRequired {
            get {
                return ResourceManager.GetString("ImportPasswordRequired", resourceCulture);
            }
        }
        
        internal static string ImportQRGoogleDesc {
            get {
                return ResourceManager.GetString("ImportQRGoogleDesc", resourceCulture);
            }
        }
        
        internal static string ImportScanQR {
            get {
                return ResourceManager.GetString("ImportScanQR", resourceCulture);
            }
        }
        
        internal static string ImportSuccessDesc {
            get {
                return ResourceManager.GetString("ImportSuccessDesc", resourceCulture);
            }
        }
        
        internal static string ImportSuccessTitle {
            get {
                return ResourceManager.GetString("ImportSuccessTitle", resourceCulture);
            }
        }
        
        internal static string ImportTitle {
            get {
                return ResourceManager.GetString("ImportTitle", resourceCulture);
            }
        }
        
        internal static string ImportTOTPCount {
            get {
                return ResourceManager.GetString("ImportTOTPCount", resourceCulture);
            }
        }
        
        internal static string ImportTOTPDeselectAll {
            get {
                return ResourceManager.GetString("ImportTOTPDeselectAll", resourceCulture);
            }
        }
        
        internal static string ImportTOTPDigits {
            get {
                return ResourceManager.GetString("ImportTOTPDigits", resourceCulture);
            }
        }
        
        internal static string ImportTOTPError {
            get {
                return ResourceManager.GetString("ImportTOTPError", resourceCulture);
            }
        }
        
        internal static string ImportTOTPErrorMessage {
            get {
                return ResourceManager.GetString("ImportTOTPErrorMessage", resourceCulture);
            }
        }
        
        internal static string ImportTOTPImportButton {
            get {
                return ResourceManager.GetString("ImportTOTPImportButton", resourceCulture);
            }
        }
        
        internal static string ImportTOTPImporting {
            get {
                return ResourceManager.GetString("ImportTOTPImporting", resourceCulture);
            }
        }
        
        internal static string ImportTOTPNoSelection {
            get {
                return ResourceManager.GetString("ImportTOTPNoSelection", resourceCulture);
            }
        }
        
        internal static string ImportTOTPNoSelectionMessage {
            get {
                return ResourceManager.GetString("ImportTOTPNoSelectionMessage", resourceCulture);
            }
        }
        
        internal static string ImportTOTPPageHeader {
            get {
                return ResourceManager.GetString("ImportTOTPPageHeader", resourceCulture);
            }
        }
        
        internal static string ImportTOTPPageTitle {
            get {
                return ResourceManager.GetString("ImportTOTPPageTitle", resourceCulture);
            }
        }
        
        internal static string ImportTOTPSelectAll {
            get {
                return ResourceManager.GetString("ImportTOTPSelectAll", resourceCulture);
            }
        }
        
        internal static string ImportTOTPSuccess {
            get {
                return ResourceManager.GetString("ImportTOTPSuccess", resourceCulture);
            }
        }
        
        internal static string ImportTOTPSuccessMessage {
            get {
                return ResourceManager.GetString("ImportTOTPSuccessMessage", resourceCulture);
            }
        }
        
        internal static string ImportUnsupportedFormat {
            get {
                return ResourceManager.GetString("ImportUnsupportedFormat", resourceCulture);
            }
        }
        
        internal static string ImportUnsupportedVersion {
            get {
                return ResourceManager.GetString("ImportUnsupportedVersion", resourceCulture);
            }
        }
        
        internal static string ImportWrongPassword {
            get {
                return ResourceManager.GetString("ImportWrongPassword", resourceCulture);
            }
        }
        
        internal static string InportSuccessWithSkipped {
            get {
                return ResourceManager.GetString("InportSuccessWithSkipped", resourceCulture);
            }
        }
        
        internal static string ItemColorItem {
            get {
                return ResourceManager.GetString("ItemColorItem", resourceCulture);
            }
        }
        
        internal static string ItemDatePasswordModify {
            get {
                return ResourceManager.GetString("ItemDatePasswordModify", resourceCulture);
            }
        }
        
        internal static string ItemDeleteCancel {
            get {
                return ResourceManager.GetString("ItemDeleteCancel", resourceCulture);
            }
        }
        
        internal static string ItemDeleteOK {
            get {
                return ResourceManager.GetString("ItemDeleteOK", resourceCulture);
            }
        }
        
        internal static string ItemDeleteQ {
            get {
                return ResourceManager.GetString("ItemDeleteQ", resourceCulture);
            }
        }
        
        internal static string ItemDeleteTitle {
            get {
                return ResourceManager.GetString("ItemDeleteTitle", resourceCulture);
            }
        }
        
        internal static string ItemEmail {
            get {
                return ResourceManager.GetString("ItemEmail", resourceCulture);
            }
        }
        
        internal static string ItemName {
            get {
                return ResourceManager.GetString("ItemName", resourceCulture);
            }
        }
        
        internal static string ItemNote1 {
            get {
                return ResourceManager.GetString("ItemNote1", resourceCulture);
            }
        }
        
        internal static string ItemNotePlaceholder {
            get {
                return ResourceManager.GetString("ItemNotePlaceholder", resourceCulture);
            }
        }
        
        internal static string ItemOpenOK {
            get {
                return ResourceManager.GetString("ItemOpenOK", resourceCulture);
            }
        }
        
        internal static string ItemPassword {
            get {
                return ResourceManager.GetString("ItemPassword", resourceCulture);
            }
        }
        
        internal static string ItemsAddRecord {
            get {
                return ResourceManager.GetString("ItemsAddRecord", resourceCulture);
            }
        }
        
        internal static string ItemSaveOK {
            get {
                return ResourceManager.GetString("ItemSaveOK", resourceCulture);
            }
        }
        
        internal static string ItemsLoadErrorMessage {
            get {
                return ResourceManager.GetString("ItemsLoadErrorMessage", resourceCulture);
            }
        }
        
        internal static string ItemsSelectCategoryHint {
            get {
                return ResourceManager.GetString("ItemsSelectCategoryHint", resourceCulture);
            }
        }
        
        internal static string ItemsSortByDate {
            get {
                return ResourceManager.GetString("ItemsSortByDate", resourceCulture);
            }
        }
        
        internal static string ItemsSortByDocumentType {
            get {
                return ResourceManager.GetString("ItemsSortByDocumentType", resourceCulture);
            }
        }
        
        internal static string ItemsSortByName {
            get {
                return ResourceManager.GetString("ItemsSortByName", resourceCulture);
            }
        }
        
        internal static string ItemsSortLabel {
            get {
                return ResourceManager.GetString("ItemsSortLabel", resourceCulture);
            }
        }
        
        internal static string ItemWebSite {
            get {
                return ResourceManager.GetString("ItemWebSite", resourceCulture);
            }
        }
        
        internal static string ItemWebSitePlaceholder {
            get {
                return ResourceManager.GetString("ItemWebSitePlaceholder", resourceCulture);
            }
        }
        
        internal static string KdfInsufficientMemoryMessage {
            get {
                return ResourceManager.GetString("KdfInsufficientMemoryMessage", resourceCulture);
            }
        }
        
        internal static string LanguageChineSimple {
            get {
                return ResourceManager.GetString("LanguageChineSimple", resourceCulture);
            }
        }
        
        internal static string LanguageChineTradic {
            get {
                return ResourceManager.GetString("LanguageChineTradic", resourceCulture);
            }
        }
        
        internal static string LanguageEn {
            get {
                return ResourceManager.GetString("LanguageEn", resourceCulture);
            }
        }
        
        internal static string LanguageRu {
            get {
                return ResourceManager.GetString("LanguageRu", resourceCulture);
            }
        }
        
        internal static string LinkNotNow {
            get {
                return ResourceManager.GetString("LinkNotNow", resourceCulture);
            }
        }
        
        internal static string LinkOfferEnterPassword {
            get {
                return ResourceManager.GetString("LinkOfferEnterPassword", resourceCulture);
            }
        }
        
        internal static string LinkOfferGetCode {
            get {
                return ResourceManager.GetString("LinkOfferGetCode", resourceCulture);
            }
        }
        
        internal static string LinkOfferMessage {
            get {
                return ResourceManager.GetString("LinkOfferMessage", resourceCulture);
            }
        }
        
        internal static string LinkOfferTitle {
            get {
                return ResourceManager.GetString("LinkOfferTitle", resourceCulture);
            }
        }
        
        internal static string LinkSuggestionMessage {
            get {
                return ResourceManager.GetString("LinkSuggestionMessage", resourceCulture);
            }
        }
        
        internal static string LinkSuggestionSignInVkid {
            get {
                return ResourceManager.GetString("LinkSuggestionSignInVkid", resourceCulture);
            }
        }
        
        internal static string LinkSuggestionTitle {
            get {
                return ResourceManager.GetString("LinkSuggestionTitle", resourceCulture);
            }
        }
        
        internal static string LockerPinEnter {
            get {
                return ResourceManager.GetString("LockerPinEnter", resourceCulture);
            }
        }
        
        internal static string LockerPinForgotPINButton {
            get {
                return ResourceManager.GetString("LockerPinForgotPINButton", resourceCulture);
            }
        }
        
        internal static string LockerPinIncorrectText {
            get {
                return ResourceManager.GetString("LockerPinIncorrectText", resourceCulture);
            }
        }
        
        internal static string LockerPinIncorrectTextAttemptsLeft {
            get {
                return ResourceManager.GetString("LockerPinIncorrectTextAttemptsLeft", resourceCulture);
            }
        }
        
        internal static string LoginMethodAdded {
            get {
                return ResourceManager.GetString("LoginMethodAdded", resourceCulture);
            }
        }
        
        internal static string LoginMethodAddEmail {
            get {
                return ResourceManager.GetString("LoginMethodAddEmail", resourceCulture);
            }
        }
        
        internal static string LoginMethodAddVkid {
            get {
                return ResourceManager.GetString("LoginMethodAddVkid", resourceCulture);
            }
        }
        
        internal static string LoginMethodEmail {
            get {
                return ResourceManager.GetString("LoginMethodEmail", resourceCulture);
            }
        }
        
        internal static string LoginMethodEmailAlreadyLinked {
            get {
                return ResourceManager.GetString("LoginMethodEmailAlreadyLinked", resourceCulture);
            }
        }
        
        internal static string LoginMethodGoogle {
            get {
                return ResourceManager.GetString("LoginMethodGoogle", resourceCulture);
            }
        }
        
        internal static string LoginMethodLastCannotUnlink {
            get {
                return ResourceManager.GetString("LoginMethodLastCannotUnlink", resourceCulture);
            }
        }
        
        internal static string LoginMethodLinkedAt {
            get {
                return ResourceManager.GetString("LoginMethodLinkedAt", resourceCulture);
            }
        }
        
        internal static string LoginMethodRemoved {
            get {
                return ResourceManager.GetString("LoginMethodRemoved", resourceCulture);
            }
        }
        
        internal static string LoginMethodsTitle {
            get {
                return ResourceManager.GetString("LoginMethodsTitle", resourceCulture);
            }
        }
        
        internal static string LoginMethodUnlink {
            get {
                return ResourceManager.GetString("LoginMethodUnlink", resourceCulture);
            }
        }
        
        internal static string LoginMethodUnlinkConfirmMessage {
            get {
                return ResourceManager.GetString("LoginMethodUnlinkConfirmMessage", resourceCulture);
            }
        }
        
        internal static string LoginMethodUnlinkConfirmTitle {
            get {
                return ResourceManager.GetString("LoginMethodUnlinkConfirmTitle", resourceCulture);
            }
        }
        
        internal static string LoginMethodUnlinkedMessage {
            get {
                return ResourceManager.GetString("LoginMethodUnlinkedMessage", resourceCulture);
            }
        }
        
        internal static string LoginMethodVkid {
            get {
                return ResourceManager.GetString("LoginMethodVkid", resourceCulture);
            }
        }
        
        internal static string LoginMethodVkidAlreadyLinked {
            get {
                return ResourceManager.GetString("LoginMethodVkidAlreadyLinked", resourceCulture);
            }
        }
        
        internal static string LogoutAllDevices {
            get {
                return ResourceManager.GetString("LogoutAllDevices", resourceCulture);
            }
        }
        
        internal static string LogoutAllDevicesDone {
            get {
                return ResourceManager.GetString("LogoutAllDevicesDone", resourceCulture);
            }
        }
        
        internal static string LogoutAllDevicesWarning {
            get {
                return ResourceManager.GetString("LogoutAllDevicesWarning", resourceCulture);
            }
        }
        
        internal static string MasterCreateFailed {
            get {
                return ResourceManager.GetString("MasterCreateFailed", resourceCulture);
            }
        }
        
        internal static string MasterCreateSubtitle {
            get {
                return ResourceManager.GetString("MasterCreateSubtitle", resourceCulture);
            }
        }
        
        internal static string MasterCreateSubtitleShort {
            get {
                return ResourceManager.GetString("MasterCreateSubtitleShort", resourceCulture);
            }
        }
        
        internal static string MasterCreateTitle {
            get {
                return ResourceManager.GetString("MasterCreateTitle", resourceCulture);
            }
        }
        
        internal static string MasterCreateTitleShort {
            get {
                return ResourceManager.GetString("MasterCreateTitleShort", resourceCulture);
            }
        }
        
        internal static string MasterCreating {
            get {
                return ResourceManager.GetString("MasterCreating", resourceCulture);
            }
        }
        
        internal static string MasterForgotLink {
            get {
                return ResourceManager.GetString("MasterForgotLink", resourceCulture);
            }
        }
        
        internal static string MasterPass {
            get {
                return ResourceManager.GetString("MasterPass", resourceCulture);
            }
        }
        
        internal static string MasterPasswordMismatch {
            get {
                return ResourceManager.GetString("MasterPasswordMismatch", resourceCulture);
            }
        }
        
        internal static string MasterPasswordPlaceholder {
            get {
                return ResourceManager.GetString("MasterPasswordPlaceholder", resourceCulture);
            }
        }
        
        internal static string MasterPasswordRepeatPlaceholder {
            get {
                return ResourceManager.GetString("MasterPasswordRepeatPlaceholder", resourceCulture);
            }
        }
        
        internal static string MasterPasswordWarning {
            get {
                return ResourceManager.GetString("MasterPasswordWarning", resourceCulture);
            }
        }
        
        internal static string MasterRuleCase {
            get {
                return ResourceManager.GetString("MasterRuleCase", resourceCulture);
            }
        }
        
        internal static string MasterRuleDigit {
            get {
                return ResourceManager.GetString("MasterRuleDigit", resourceCulture);
            }
        }
        
        internal static string MasterRuleLength {
            get {
                return ResourceManager.GetString("MasterRuleLength", resourceCulture);
            }
        }
        
        internal static string MasterRuleNotCommon {
            get {
                return ResourceManager.GetString("MasterRuleNotCommon", resourceCulture);
            }
        }
        
        internal static string MasterRuleSpecial {
            get {
                return ResourceManager.GetString("MasterRuleSpecial", resourceCulture);
            }
        }
        
        internal static string MasterSaveButton {
            get {
                return ResourceManager.GetString("MasterSaveButton", resourceCulture);
            }
        }
        
        internal static string MasterUnlockButton {
            get {
                return ResourceManager.GetString("MasterUnlockButton", resourceCulture);
            }
        }
        
        internal static string MasterUnlockSubtitle {
            get {
                return ResourceManager.GetString("MasterUnlockSubtitle", resourceCulture);
            }
        }
        
        internal static string MasterUnlockTitle {
            get {
                return ResourceManager.GetString("MasterUnlockTitle", resourceCulture);
            }
        }
        
        internal static string MediumPassword {
            get {
                return ResourceManager.GetString("MediumPassword", resourceCulture);
            }
        }
        
        internal static string MenuCheckUpdates {
            get {
                return ResourceManager.GetString("MenuCheckUpdates", resourceCulture);
            }
        }
        
        internal static string MenuCopyCardHolder {
            get {
                return ResourceManager.GetString("MenuCopyCardHolder", resourceCulture);
            }
        }
        
        internal static string MenuCopyCardNumber {
            get {
                return ResourceManager.GetString("MenuCopyCardNumber", resourceCulture);
            }
        }
        
        internal static string MenuCopyLogin {
            get {
                return ResourceManager.GetString("MenuCopyLogin", resourceCulture);
            }
        }
        
        internal static string MenuCopyPassword {
            get {
                return ResourceManager.GetString("MenuCopyPassword", resourceCulture);
            }
        }
        
        internal static string MenuCopyTotp {
            get {
                return ResourceManager.GetString("MenuCopyTotp", resourceCulture);
            }
        }
        
        internal static string MenuCopyUrl {
            get {
                return ResourceManager.GetString("MenuCopyUrl", resourceCulture);
            }
        }
        
        internal static string MenuDelete {
            get {
                return ResourceManager.GetString("MenuDelete", resourceCulture);
            }
        }
        
        internal static string MenuEdit {
            get {
                return ResourceManager.GetString("MenuEdit", resourceCulture);
            }
        }
        
        internal static string MenuEditItem {
            get {
                return ResourceManager.GetString("MenuEditItem", resourceCulture);
            }
        }
        
        internal static string MenuExit {
            get {
                return ResourceManager.GetString("MenuExit", resourceCulture);
            }
        }
        
        internal static string MenuFile {
            get {
                return ResourceManager.GetString("MenuFile", resourceCulture);
            }
        }
        
        internal static string MenuHelp {
            get {
                return ResourceManager.GetString("MenuHelp", resourceCulture);
            }
        }
        
        internal static string MenuMoveItem {
            get {
                return ResourceManager.GetString("MenuMoveItem", resourceCulture);
            }
        }
        
        internal static string MenuNewItem {
            get {
                return ResourceManager.GetString("MenuNewItem", resourceCulture);
            }
        }
        
        internal static string MenuOpen {
            get {
                return ResourceManager.GetString("MenuOpen", resourceCulture);
            }
        }
        
        internal static string MenuRename {
            get {
                return ResourceManager.GetString("MenuRename", resourceCulture);
            }
        }
        
        internal static string MenuSave {
            get {
                return ResourceManager.GetString("MenuSave", resourceCulture);
            }
        }
        
        internal static string MenuSearch {
            get {
                return ResourceManager.GetString("MenuSearch", resourceCulture);
            }
        }
        
        internal static string MenuShowBarcode {
            get {
                return ResourceManager.GetString("MenuShowBarcode", resourceCulture);
            }
        }
        
        internal static string MenuSync {
            get {
                return ResourceManager.GetString("MenuSync", resourceCulture);
            }
        }
        
        internal static string MenuView {
            get {
                return ResourceManager.GetString("MenuView", resourceCulture);
            }
        }
        
        internal static string MessagePopupOK {
            get {
                return ResourceManager.GetString("MessagePopupOK", resourceCulture);
            }
        }
        
        internal static string NavigateBack {
            get {
                return ResourceManager.GetString("NavigateBack", resourceCulture);
            }
        }
        
        internal static string NavRailCollapse {
            get {
                return ResourceManager.GetString("NavRailCollapse", resourceCulture);
            }
        }
        
        internal static string NavRailExpand {
            get {
                return ResourceManager.GetString("NavRailExpand", resourceCulture);
            }
        }
        
        internal static string NeedAuth {
            get {
                return ResourceManager.GetString("NeedAuth", resourceCulture);
            }
        }
        
        internal static string NewCategoryTitle {
            get {
                return ResourceManager.GetString("NewCategoryTitle", resourceCulture);
            }
        }
        
        internal static string NewCreditCardTitle {
            get {
                return ResourceManager.GetString("NewCreditCardTitle", resourceCulture);
            }
        }
        
        internal static string NewDiscountCardTitle {
            get {
                return ResourceManager.GetString("NewDiscountCardTitle", resourceCulture);
            }
        }
        
        internal static string NewDocumentTitle {
            get {
                return ResourceManager.GetString("NewDocumentTitle", resourceCulture);
            }
        }
        
        internal static string NewItemTitle {
            get {
                return ResourceManager.GetString("NewItemTitle", resourceCulture);
            }
        }
        
        internal static string NewRecordAnnouncement {
            get {
                return ResourceManager.GetString("NewRecordAnnouncement", resourceCulture);
            }
        }
        
        internal static string NewTOTPCameraPermissionMessage {
            get {
                return ResourceManager.GetString("NewTOTPCameraPermissionMessage", resourceCulture);
            }
        }
        
        internal static string NewTOTPEnterIssuer {
            get {
                return ResourceManager.GetString("NewTOTPEnterIssuer", resourceCulture);
            }
        }
        
        internal static string NewTOTPEnterSecret {
            get {
                return ResourceManager.GetString("NewTOTPEnterSecret", resourceCulture);
            }
        }
        
        internal static string NewTOTPInvalidQRCode {
            get {
                return ResourceManager.GetString("NewTOTPInvalidQRCode", resourceCulture);
            }
        }
        
        internal static string NewTOTPInvalidSecret {
            get {
                return ResourceManager.GetString("NewTOTPInvalidSecret", resourceCulture);
            }
        }
        
        internal static string NewTOTPInvalidSecretMessage {
            get {
                return ResourceManager.GetString("NewTOTPInvalidSecretMessage", resourceCulture);
            }
        }
        
        internal static string NewTOTPPageAccount {
            get {
                return ResourceManager.GetString("NewTOTPPageAccount", resourceCulture);
            }
        }
        
        internal static string NewTOTPPageAccountHint {
            get {
                return ResourceManager.GetString("NewTOTPPageAccountHint", resourceCulture);
            }
        }
        
        internal static string NewTOTPPageAccountPlaceholder {
            get {
                return ResourceManager.GetString("NewTOTPPageAccountPlaceholder", resourceCulture);
            }
        }
        
        internal static string NewTOTPPageCancel {
            get {
                return ResourceManager.GetString("NewTOTPPageCancel", resourceCulture);
            }
        }
        
        internal static string NewTOTPPageInfo {
            get {
                return ResourceManager.GetString("NewTOTPPageInfo", resourceCulture);
            }
        }
        
        internal static string NewTOTPPageIssuer {
            get {
                return ResourceManager.GetString("NewTOTPPageIssuer", resourceCulture);
            }
        }
        
        internal static string NewTOTPPageIssuerPlaceholder {
            get {
                return ResourceManager.GetString("NewTOTPPageIssuerPlaceholder", resourceCulture);
            }
        }
        
        internal static string NewTOTPPageSave {
            get {
                return ResourceManager.GetString("NewTOTPPageSave", resourceCulture);
            }
        }
        
        internal static string NewTOTPPageScanQR {
            get {
                return ResourceManager.GetString("NewTOTPPageScanQR", resourceCulture);
            }
        }
        
        internal static string NewTOTPPageSecret {
            get {
                return ResourceManager.GetString("NewTOTPPageSecret", resourceCulture);
            }
        }
        
        internal static string NewTOTPPageSecretHint {
            get {
                return ResourceManager.GetString("NewTOTPPageSecretHint", resourceCulture);
            }
        }
        
        internal static string NewTOTPPageSecretPlaceholder {
            get {
                return ResourceManager.GetString("NewTOTPPageSecretPlaceholder", resourceCulture);
            }
        }
        
        internal static string NewTOTPPageTitle {
            get {
                return ResourceManager.GetString("NewTOTPPageTitle", resourceCulture);
            }
        }
        
        internal static string NewTOTPQRCodeError {
            get {
                return ResourceManager.GetString("NewTOTPQRCodeError", resourceCulture);
            }
        }
        
        internal static string NewTOTPSecretEmpty {
            get {
                return ResourceManager.GetString("NewTOTPSecretEmpty", resourceCulture);
            }
        }
        
        internal static string NewTOTPSuccess {
            get {
                return ResourceManager.GetString("NewTOTPSuccess", resourceCulture);
            }
        }
        
        internal static string NewTOTPSuccessMessage {
            get {
                return ResourceManager.GetString("NewTOTPSuccessMessage", resourceCulture);
            }
        }
        
        internal static string NewTOTPSuccessMessageWithAccount {
            get {
                return ResourceManager.GetString("NewTOTPSuccessMessageWithAccount", resourceCulture);
            }
        }
        
        internal static string NewTOTPValidationError {
            get {
                return ResourceManager.GetString("NewTOTPValidationError", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionClear {
            get {
                return ResourceManager.GetString("NewYearSubscriptionClear", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionDesc {
            get {
                return ResourceManager.GetString("NewYearSubscriptionDesc", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionDesc2 {
            get {
                return ResourceManager.GetString("NewYearSubscriptionDesc2", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionDesc3 {
            get {
                return ResourceManager.GetString("NewYearSubscriptionDesc3", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionDesc4 {
            get {
                return ResourceManager.GetString("NewYearSubscriptionDesc4", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionDesc5 {
            get {
                return ResourceManager.GetString("NewYearSubscriptionDesc5", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionDesc6 {
            get {
                return ResourceManager.GetString("NewYearSubscriptionDesc6", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionDescLine1 {
            get {
                return ResourceManager.GetString("NewYearSubscriptionDescLine1", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionDescLine2 {
            get {
                return ResourceManager.GetString("NewYearSubscriptionDescLine2", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionDescLine3 {
            get {
                return ResourceManager.GetString("NewYearSubscriptionDescLine3", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionDescLine4 {
            get {
                return ResourceManager.GetString("NewYearSubscriptionDescLine4", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionDescLine5 {
            get {
                return ResourceManager.GetString("NewYearSubscriptionDescLine5", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionDescLine6 {
            get {
                return ResourceManager.GetString("NewYearSubscriptionDescLine6", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionDescLine7 {
            get {
                return ResourceManager.GetString("NewYearSubscriptionDescLine7", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionSave {
            get {
                return ResourceManager.GetString("NewYearSubscriptionSave", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionSubscribeButton {
            get {
                return ResourceManager.GetString("NewYearSubscriptionSubscribeButton", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionTitle {
            get {
                return ResourceManager.GetString("NewYearSubscriptionTitle", resourceCulture);
            }
        }
        
        internal static string NewYearSubscriptionViewAllButton {
            get {
                return ResourceManager.GetString("NewYearSubscriptionViewAllButton", resourceCulture);
            }
        }
        
        internal static string NothingFound {
            get {
                return ResourceManager.GetString("NothingFound", resourceCulture);
            }
        }
        
        internal static string OAuthRetry {
            get {
                return ResourceManager.GetString("OAuthRetry", resourceCulture);
            }
        }
        
        internal static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }
        
        internal static string Onboarding_TrialOfferButton {
            get {
                return ResourceManager.GetString("Onboarding_TrialOfferButton", resourceCulture);
            }
        }
        
        internal static string Onboarding_TrialOfferDescription {
            get {
                return ResourceManager.GetString("Onboarding_TrialOfferDescription", resourceCulture);
            }
        }
        
        internal static string Onboarding_TrialOfferTitle {
            get {
                return ResourceManager.GetString("Onboarding_TrialOfferTitle", resourceCulture);
            }
        }
        
        internal static string OnboardingPageNext {
            get {
                return ResourceManager.GetString("OnboardingPageNext", resourceCulture);
            }
        }
        
        internal static string OnboardingPageSkip {
            get {
                return ResourceManager.GetString("OnboardingPageSkip", resourceCulture);
            }
        }
        
        internal static string OnboardingPageStart {
            get {
                return ResourceManager.GetString("OnboardingPageStart", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide1 {
            get {
                return ResourceManager.GetString("OnboardingSlide1", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide1Desc {
            get {
                return ResourceManager.GetString("OnboardingSlide1Desc", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide2 {
            get {
                return ResourceManager.GetString("OnboardingSlide2", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide2Desc {
            get {
                return ResourceManager.GetString("OnboardingSlide2Desc", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide2Hint {
            get {
                return ResourceManager.GetString("OnboardingSlide2Hint", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide3 {
            get {
                return ResourceManager.GetString("OnboardingSlide3", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide3Desc {
            get {
                return ResourceManager.GetString("OnboardingSlide3Desc", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide4 {
            get {
                return ResourceManager.GetString("OnboardingSlide4", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide4Desc {
            get {
                return ResourceManager.GetString("OnboardingSlide4Desc", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide5 {
            get {
                return ResourceManager.GetString("OnboardingSlide5", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide5Desc {
            get {
                return ResourceManager.GetString("OnboardingSlide5Desc", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide6 {
            get {
                return ResourceManager.GetString("OnboardingSlide6", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide6Desc {
            get {
                return ResourceManager.GetString("OnboardingSlide6Desc", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide6Hint {
            get {
                return ResourceManager.GetString("OnboardingSlide6Hint", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide7 {
            get {
                return ResourceManager.GetString("OnboardingSlide7", resourceCulture);
            }
        }
        
        internal static string OnboardingSlide7Desc {
            get {
                return ResourceManager.GetString("OnboardingSlide7Desc", resourceCulture);
            }
        }
        
        internal static string OnboardingSlideDocsDesc {
            get {
                return ResourceManager.GetString("OnboardingSlideDocsDesc", resourceCulture);
            }
        }
        
        internal static string OnboardingSlideDocsHint {
            get {
                return ResourceManager.GetString("OnboardingSlideDocsHint", resourceCulture);
            }
        }
        
        internal static string OnboardingSlideDocsTitle {
            get {
                return ResourceManager.GetString("OnboardingSlideDocsTitle", resourceCulture);
            }
        }
        
        internal static string Other {
            get {
                return ResourceManager.GetString("Other", resourceCulture);
            }
        }
        
        internal static string Password_AddDigit {
            get {
                return ResourceManager.GetString("Password_AddDigit", resourceCulture);
            }
        }
        
        internal static string Password_AddLowercase {
            get {
                return ResourceManager.GetString("Password_AddLowercase", resourceCulture);
            }
        }
        
        internal static string Password_AddSpecialChar {
            get {
                return ResourceManager.GetString("Password_AddSpecialChar", resourceCulture);
            }
        }
        
        internal static string Password_AddUppercase {
            get {
                return ResourceManager.GetString("Password_AddUppercase", resourceCulture);
            }
        }
        
        internal static string Password_NotEmpty {
            get {
                return ResourceManager.GetString("Password_NotEmpty", resourceCulture);
            }
        }
        
        internal static string Password_RecommendedLength {
            get {
                return ResourceManager.GetString("Password_RecommendedLength", resourceCulture);
            }
        }
        
        internal static string Password_RequireMinLength {
            get {
                return ResourceManager.GetString("Password_RequireMinLength", resourceCulture);
            }
        }
        
        internal static string PasswordFieldPlaceholder {
            get {
                return ResourceManager.GetString("PasswordFieldPlaceholder", resourceCulture);
            }
        }
        
        internal static string PasswordGenerate {
            get {
                return ResourceManager.GetString("PasswordGenerate", resourceCulture);
            }
        }
        
        internal static string PasswordHide {
            get {
                return ResourceManager.GetString("PasswordHide", resourceCulture);
            }
        }
        
        internal static string PasswordResetCodeSentMessage {
            get {
                return ResourceManager.GetString("PasswordResetCodeSentMessage", resourceCulture);
            }
        }
        
        internal static string PasswordResetConfirmButton {
            get {
                return ResourceManager.GetString("PasswordResetConfirmButton", resourceCulture);
            }
        }
        
        internal static string PasswordResetDone {
            get {
                return ResourceManager.GetString("PasswordResetDone", resourceCulture);
            }
        }
        
        internal static string PasswordResetNewPassword {
            get {
                return ResourceManager.GetString("PasswordResetNewPassword", resourceCulture);
            }
        }
        
        internal static string PasswordResetRequestButton {
            get {
                return ResourceManager.GetString("PasswordResetRequestButton", resourceCulture);
            }
        }
        
        internal static string PasswordResetTitle {
            get {
                return ResourceManager.GetString("PasswordResetTitle", resourceCulture);
            }
        }
        
        internal static string PasswordShow {
            get {
                return ResourceManager.GetString("PasswordShow", resourceCulture);
            }
        }
        
        internal static string PasswordStrengthLabel {
            get {
                return ResourceManager.GetString("PasswordStrengthLabel", resourceCulture);
            }
        }
        
        internal static string PermissionGallery {
            get {
                return ResourceManager.GetString("PermissionGallery", resourceCulture);
            }
        }
        
        internal static string PinBiometricLink {
            get {
                return ResourceManager.GetString("PinBiometricLink", resourceCulture);
            }
        }
        
        internal static string PinCreateMismatch {
            get {
                return ResourceManager.GetString("PinCreateMismatch", resourceCulture);
            }
        }
        
        internal static string PinCreateNewTitle {
            get {
                return ResourceManager.GetString("PinCreateNewTitle", resourceCulture);
            }
        }
        
        internal static string PinCreateRepeatTitle {
            get {
                return ResourceManager.GetString("PinCreateRepeatTitle", resourceCulture);
            }
        }
        
        internal static string PinCreateSubtitle {
            get {
                return ResourceManager.GetString("PinCreateSubtitle", resourceCulture);
            }
        }
        
        internal static string PinCreateTitle {
            get {
                return ResourceManager.GetString("PinCreateTitle", resourceCulture);
            }
        }
        
        internal static string PinErase {
            get {
                return ResourceManager.GetString("PinErase", resourceCulture);
            }
        }
        
        internal static string PinKeyboardHint {
            get {
                return ResourceManager.GetString("PinKeyboardHint", resourceCulture);
            }
        }
        
        internal static string PinSaveFailed {
            get {
                return ResourceManager.GetString("PinSaveFailed", resourceCulture);
            }
        }
        
        internal static string PinUnlockWithMaster {
            get {
                return ResourceManager.GetString("PinUnlockWithMaster", resourceCulture);
            }
        }
        
        internal static string PriceIncreaseReminderDeadline {
            get {
                return ResourceManager.GetString("PriceIncreaseReminderDeadline", resourceCulture);
            }
        }
        
        internal static string PriceIncreaseReminderDesc {
            get {
                return ResourceManager.GetString("PriceIncreaseReminderDesc", resourceCulture);
            }
        }
        
        internal static string PriceIncreaseReminderNewPrice {
            get {
                return ResourceManager.GetString("PriceIncreaseReminderNewPrice", resourceCulture);
            }
        }
        
        internal static string PriceIncreaseReminderOldPrice {
            get {
                return ResourceManager.GetString("PriceIncreaseReminderOldPrice", resourceCulture);
            }
        }
        
        internal static string PriceIncreaseReminderSubscribe {
            get {
                return ResourceManager.GetString("PriceIncreaseReminderSubscribe", resourceCulture);
            }
        }
        
        internal static string PriceIncreaseReminderTitle {
            get {
                return ResourceManager.GetString("PriceIncreaseReminderTitle", resourceCulture);
            }
        }
        
        internal static string ReauthConfirm {
            get {
                return ResourceManager.GetString("ReauthConfirm", resourceCulture);
            }
        }
        
        internal static string ReauthMessage {
            get {
                return ResourceManager.GetString("ReauthMessage", resourceCulture);
            }
        }
        
        internal static string ReauthTitle {
            get {
                return ResourceManager.GetString("ReauthTitle", resourceCulture);
            }
        }
        
        internal static string ReauthVkidMismatch {
            get {
                return ResourceManager.GetString("ReauthVkidMismatch", resourceCulture);
            }
        }
        
        internal static string ReauthWithCode {
            get {
                return ResourceManager.GetString("ReauthWithCode", resourceCulture);
            }
        }
        
        internal static string ReauthWithPassword {
            get {
                return ResourceManager.GetString("ReauthWithPassword", resourceCulture);
            }
        }
        
        internal static string ReauthWithVkid {
            get {
                return ResourceManager.GetString("ReauthWithVkid", resourceCulture);
            }
        }
        
        internal static string ReceiptEmailContinueBtn {
            get {
                return ResourceManager.GetString("ReceiptEmailContinueBtn", resourceCulture);
            }
        }
        
        internal static string ReceiptEmailDesc {
            get {
                return ResourceManager.GetString("ReceiptEmailDesc", resourceCulture);
            }
        }
        
        internal static string ReceiptEmailInvalid {
            get {
                return ResourceManager.GetString("ReceiptEmailInvalid", resourceCulture);
            }
        }
        
        internal static string ReceiptEmailPlaceholder {
            get {
                return ResourceManager.GetString("ReceiptEmailPlaceholder", resourceCulture);
            }
        }
        
        internal static string ReceiptEmailTitle {
            get {
                return ResourceManager.GetString("ReceiptEmailTitle", resourceCulture);
            }
        }
        
        internal static string RecordPaneClose {
            get {
                return ResourceManager.GetString("RecordPaneClose", resourceCulture);
            }
        }
        
        internal static string RecordSavedAnnouncement {
            get {
                return ResourceManager.GetString("RecordSavedAnnouncement", resourceCulture);
            }
        }
        
        internal static string RowActionsMenu {
            get {
                return ResourceManager.GetString("RowActionsMenu", resourceCulture);
            }
        }
        
        internal static string RuleMet {
            get {
                return ResourceManager.GetString("RuleMet", resourceCulture);
            }
        }
        
        internal static string RuleNotMet {
            get {
                return ResourceManager.GetString("RuleNotMet", resourceCulture);
            }
        }
        
        internal static string RuStoreInternalError {
            get {
                return ResourceManager.GetString("RuStoreInternalError", resourceCulture);
            }
        }
        
        internal static string SamsungAppInstallTime {
            get {
                return ResourceManager.GetString("SamsungAppInstallTime", resourceCulture);
            }
        }
        
        internal static string SamsungReferrerClickTime {
            get {
                return ResourceManager.GetString("SamsungReferrerClickTime", resourceCulture);
            }
        }
        
        internal static string SamsungReferrerConnectionFailed {
            get {
                return ResourceManager.GetString("SamsungReferrerConnectionFailed", resourceCulture);
            }
        }
        
        internal static string SamsungReferrerDeveloperError {
            get {
                return ResourceManager.GetString("SamsungReferrerDeveloperError", resourceCulture);
            }
        }
        
        internal static string SamsungReferrerError {
            get {
                return ResourceManager.GetString("SamsungReferrerError", resourceCulture);
            }
        }
        
        internal static string SamsungReferrerFeatureNotSupported {
            get {
                return ResourceManager.GetString("SamsungReferrerFeatureNotSupported", resourceCulture);
            }
        }
        
        internal static string SamsungReferrerServiceDisconnected {
            get {
                return ResourceManager.GetString("SamsungReferrerServiceDisconnected", resourceCulture);
            }
        }
        
        internal static string SamsungReferrerServiceUnavailable {
            get {
                return ResourceManager.GetString("SamsungReferrerServiceUnavailable", resourceCulture);
            }
        }
        
        internal static string SamsungReferrerUrl {
            get {
                return ResourceManager.GetString("SamsungReferrerUrl", resourceCulture);
            }
        }
        
        internal static string ScanCamera {
            get {
                return ResourceManager.GetString("ScanCamera", resourceCulture);
            }
        }
        
        internal static string ScanFile {
            get {
                return ResourceManager.GetString("ScanFile", resourceCulture);
            }
        }
        
        internal static string ScanLabel {
            get {
                return ResourceManager.GetString("ScanLabel", resourceCulture);
            }
        }
        
        internal static string ScanNotFound {
            get {
                return ResourceManager.GetString("ScanNotFound", resourceCulture);
            }
        }
        
        internal static string ScanScreen {
            get {
                return ResourceManager.GetString("ScanScreen", resourceCulture);
            }
        }
        
        internal static string ScreenCaptureHint {
            get {
                return ResourceManager.GetString("ScreenCaptureHint", resourceCulture);
            }
        }
        
        internal static string SearchItems {
            get {
                return ResourceManager.GetString("SearchItems", resourceCulture);
            }
        }
        
        internal static string SectionCreate {
            get {
                return ResourceManager.GetString("SectionCreate", resourceCulture);
            }
        }
        
        internal static string SectionCreatedAnnouncement {
            get {
                return ResourceManager.GetString("SectionCreatedAnnouncement", resourceCulture);
            }
        }
        
        internal static string SectionDeleteButton {
            get {
                return ResourceManager.GetString("SectionDeleteButton", resourceCulture);
            }
        }
        
        internal static string SectionDeletedElsewhere {
            get {
                return ResourceManager.GetString("SectionDeletedElsewhere", resourceCulture);
            }
        }
        
        internal static string SectionDeleteDialogText {
            get {
                return ResourceManager.GetString("SectionDeleteDialogText", resourceCulture);
            }
        }
        
        internal static string SectionDeleteDialogTitle {
            get {
                return ResourceManager.GetString("SectionDeleteDialogTitle", resourceCulture);
            }
        }
        
        internal static string SectionDeleteError {
            get {
                return ResourceManager.GetString("SectionDeleteError", resourceCulture);
            }
        }
        
        internal static string SectionDeleteHint {
            get {
                return ResourceManager.GetString("SectionDeleteHint", resourceCulture);
            }
        }
        
        internal static string SectionDeleteMoveItems {
            get {
                return ResourceManager.GetString("SectionDeleteMoveItems", resourceCulture);
            }
        }
        
        internal static string SectionDeleteWithItems {
            get {
                return ResourceManager.GetString("SectionDeleteWithItems", resourceCulture);
            }
        }
        
        internal static string SectionEditButtonName {
            get {
                return ResourceManager.GetString("SectionEditButtonName", resourceCulture);
            }
        }
        
        internal static string SectionEditTitle {
            get {
                return ResourceManager.GetString("SectionEditTitle", resourceCulture);
            }
        }
        
        internal static string SectionPreviewTile {
            get {
                return ResourceManager.GetString("SectionPreviewTile", resourceCulture);
            }
        }
        
        internal static string SectionRecordsCountFew {
            get {
                return ResourceManager.GetString("SectionRecordsCountFew", resourceCulture);
            }
        }
        
        internal static string SectionRecordsCountMany {
            get {
                return ResourceManager.GetString("SectionRecordsCountMany", resourceCulture);
            }
        }
        
        internal static string SectionRecordsCountOne {
            get {
                return ResourceManager.GetString("SectionRecordsCountOne", resourceCulture);
            }
        }
        
        internal static string SectionSavedAnnouncement {
            get {
                return ResourceManager.GetString("SectionSavedAnnouncement", resourceCulture);
            }
        }
        
        internal static string SectionSaveError {
            get {
                return ResourceManager.GetString("SectionSaveError", resourceCulture);
            }
        }
        
        internal static string SelectCategoryLabel {
            get {
                return ResourceManager.GetString("SelectCategoryLabel", resourceCulture);
            }
        }
        
        internal static string SessionEndedMessage {
            get {
                return ResourceManager.GetString("SessionEndedMessage", resourceCulture);
            }
        }
        
        internal static string SettingPinCancel {
            get {
                return ResourceManager.GetString("SettingPinCancel", resourceCulture);
            }
        }
        
        internal static string SettingPinEnter {
            get {
                return ResourceManager.GetString("SettingPinEnter", resourceCulture);
            }
        }
        
        internal static string SettingPinEnter2 {
            get {
                return ResourceManager.GetString("SettingPinEnter2", resourceCulture);
            }
        }
        
        internal static string SettingPinTitle {
            get {
                return ResourceManager.GetString("SettingPinTitle", resourceCulture);
            }
        }
        
        internal static string SettingsAnalyticsConsent {
            get {
                return ResourceManager.GetString("SettingsAnalyticsConsent", resourceCulture);
            }
        }
        
        internal static string SettingsAnalyticsConsentDesc {
            get {
                return ResourceManager.GetString("SettingsAnalyticsConsentDesc", resourceCulture);
            }
        }
        
        internal static string SettingsAutofillBrowserGeneric {
            get {
                return ResourceManager.GetString("SettingsAutofillBrowserGeneric", resourceCulture);
            }
        }
        
        internal static string SettingsAutofillBrowserManualHint {
            get {
                return ResourceManager.GetString("SettingsAutofillBrowserManualHint", resourceCulture);
            }
        }
        
        internal static string SettingsAutofillBrowserSettings {
            get {
                return ResourceManager.GetString("SettingsAutofillBrowserSettings", resourceCulture);
            }
        }
        
        internal static string SettingsAutofillEnable {
            get {
                return ResourceManager.GetString("SettingsAutofillEnable", resourceCulture);
            }
        }
        
        internal static string SettingsAutofillEnableDesc {
            get {
                return ResourceManager.GetString("SettingsAutofillEnableDesc", resourceCulture);
            }
        }
        
        internal static string SettingsAutofillOpenBrowser {
            get {
                return ResourceManager.GetString("SettingsAutofillOpenBrowser", resourceCulture);
            }
        }
        
        internal static string SettingsAutofillOpenBrowserSettings {
            get {
                return ResourceManager.GetString("SettingsAutofillOpenBrowserSettings", resourceCulture);
            }
        }
        
        internal static string SettingsAutofillSelectService {
            get {
                return ResourceManager.GetString("SettingsAutofillSelectService", resourceCulture);
            }
        }
        
        internal static string SettingsAutofillStatusAllEnabled {
            get {
                return ResourceManager.GetString("SettingsAutofillStatusAllEnabled", resourceCulture);
            }
        }
        
        internal static string SettingsAutofillStatusBrowserDisabled {
            get {
                return ResourceManager.GetString("SettingsAutofillStatusBrowserDisabled", resourceCulture);
            }
        }
        
        internal static string SettingsAutofillStatusBrowserUnverified {
            get {
                return ResourceManager.GetString("SettingsAutofillStatusBrowserUnverified", resourceCulture);
            }
        }
        
        internal static string SettingsAutofillStatusServiceEnabled {
            get {
                return ResourceManager.GetString("SettingsAutofillStatusServiceEnabled", resourceCulture);
            }
        }
        
        internal static string SettingsAutofillStatusServiceNotSelected {
            get {
                return ResourceManager.GetString("SettingsAutofillStatusServiceNotSelected", resourceCulture);
            }
        }
        
        internal static string SettingsAutoSync {
            get {
                return ResourceManager.GetString("SettingsAutoSync", resourceCulture);
            }
        }
        
        internal static string SettingsBackup {
            get {
                return ResourceManager.GetString("SettingsBackup", resourceCulture);
            }
        }
        
        internal static string SettingsDays {
            get {
                return ResourceManager.GetString("SettingsDays", resourceCulture);
            }
        }
        
        internal static string SettingsExportData {
            get {
                return ResourceManager.GetString("SettingsExportData", resourceCulture);
            }
        }
        
        internal static string SettingsFailedSync {
            get {
                return ResourceManager.GetString("SettingsFailedSync", resourceCulture);
            }
        }
        
        internal static string SettingsFingerprint {
            get {
                return ResourceManager.GetString("SettingsFingerprint", resourceCulture);
            }
        }
        
        internal static string SettingsGroupAccount {
            get {
                return ResourceManager.GetString("SettingsGroupAccount", resourceCulture);
            }
        }
        
        internal static string SettingsGroupAppearance {
            get {
                return ResourceManager.GetString("SettingsGroupAppearance", resourceCulture);
            }
        }
        
        internal static string SettingsGroupData {
            get {
                return ResourceManager.GetString("SettingsGroupData", resourceCulture);
            }
        }
        
        internal static string SettingsGroupDeveloper {
            get {
                return ResourceManager.GetString("SettingsGroupDeveloper", resourceCulture);
            }
        }
        
        internal static string SettingsAppVersion {
            get {
                return ResourceManager.GetString("SettingsAppVersion", resourceCulture);
            }
        }
        
        internal static string SettingsBetaNote {
            get {
                return ResourceManager.GetString("SettingsBetaNote", resourceCulture);
            }
        }
        
        internal static string SettingsGroupIntegrations {
            get {
                return ResourceManager.GetString("SettingsGroupIntegrations", resourceCulture);
            }
        }
        
        internal static string SettingsGroupSecurity {
            get {
                return ResourceManager.GetString("SettingsGroupSecurity", resourceCulture);
            }
        }
        
        internal static string SettingsGroupSync {
            get {
                return ResourceManager.GetString("SettingsGroupSync", resourceCulture);
            }
        }
        
        internal static string SettingsImportChrome {
            get {
                return ResourceManager.GetString("SettingsImportChrome", resourceCulture);
            }
        }
        
        internal static string SettingsImportData {
            get {
                return ResourceManager.GetString("SettingsImportData", resourceCulture);
            }
        }
        
        internal static string SettingsImportFailed {
            get {
                return ResourceManager.GetString("SettingsImportFailed", resourceCulture);
            }
        }
        
        internal static string SettingsImportSuccess {
            get {
                return ResourceManager.GetString("SettingsImportSuccess", resourceCulture);
            }
        }
        
        internal static string SettingsIncorrectText {
            get {
                return ResourceManager.GetString("SettingsIncorrectText", resourceCulture);
            }
        }
        
        internal static string SettingsLanguage {
            get {
                return ResourceManager.GetString("SettingsLanguage", resourceCulture);
            }
        }
        
        internal static string SettingsLoginMethods {
            get {
                return ResourceManager.GetString("SettingsLoginMethods", resourceCulture);
            }
        }
        
        internal static string SettingsMonth {
            get {
                return ResourceManager.GetString("SettingsMonth", resourceCulture);
            }
        }
        
        internal static string SettingsNewYearMood {
            get {
                return ResourceManager.GetString("SettingsNewYearMood", resourceCulture);
            }
        }
        
        internal static string SettingsNewYearMoodDesc {
            get {
                return ResourceManager.GetString("SettingsNewYearMoodDesc", resourceCulture);
            }
        }
        
        internal static string SettingsPasswordTimeValid {
            get {
                return ResourceManager.GetString("SettingsPasswordTimeValid", resourceCulture);
            }
        }
        
        internal static string SettingsPasswordTimeValidDesc {
            get {
                return ResourceManager.GetString("SettingsPasswordTimeValidDesc", resourceCulture);
            }
        }
        
        internal static string SettingsPickerTitleCSV {
            get {
                return ResourceManager.GetString("SettingsPickerTitleCSV", resourceCulture);
            }
        }
        
        internal static string SettingsPIN {
            get {
                return ResourceManager.GetString("SettingsPIN", resourceCulture);
            }
        }
        
        internal static string SettingsPINEnable {
            get {
                return ResourceManager.GetString("SettingsPINEnable", resourceCulture);
            }
        }
        
        internal static string SettingsPrivacyPolicyLink {
            get {
                return ResourceManager.GetString("SettingsPrivacyPolicyLink", resourceCulture);
            }
        }
        
        internal static string SettingsPrivacySectionTitle {
            get {
                return ResourceManager.GetString("SettingsPrivacySectionTitle", resourceCulture);
            }
        }
        
        internal static string SettingsRestore {
            get {
                return ResourceManager.GetString("SettingsRestore", resourceCulture);
            }
        }
        
        internal static string SettingsShortcutDisabled {
            get {
                return ResourceManager.GetString("SettingsShortcutDisabled", resourceCulture);
            }
        }
        
        internal static string SettingsShortcutMessage {
            get {
                return ResourceManager.GetString("SettingsShortcutMessage", resourceCulture);
            }
        }
        
        internal static string SettingsShotcutDiscountDesc {
            get {
                return ResourceManager.GetString("SettingsShotcutDiscountDesc", resourceCulture);
            }
        }
        
        internal static string SettingsShotcutDiscountLable {
            get {
                return ResourceManager.GetString("SettingsShotcutDiscountLable", resourceCulture);
            }
        }
        
        internal static string SettingsShotcutDiscountScreenDescription {
            get {
                return ResourceManager.GetString("SettingsShotcutDiscountScreenDescription", resourceCulture);
            }
        }
        
        internal static string SettingsShotcutDiscountScreenDisabled {
            get {
                return ResourceManager.GetString("SettingsShotcutDiscountScreenDisabled", resourceCulture);
            }
        }
        
        internal static string SettingsShotcutDiscountScreenLabel {
            get {
                return ResourceManager.GetString("SettingsShotcutDiscountScreenLabel", resourceCulture);
            }
        }
        
        internal static string SettingsSubscribeText1 {
            get {
                return ResourceManager.GetString("SettingsSubscribeText1", resourceCulture);
            }
        }
        
        internal static string SettingsSubscribeText2 {
            get {
                return ResourceManager.GetString("SettingsSubscribeText2", resourceCulture);
            }
        }
        
        internal static string SettingsSubscribeText3 {
            get {
                return ResourceManager.GetString("SettingsSubscribeText3", resourceCulture);
            }
        }
        
        internal static string SettingsSuccessSync {
            get {
                return ResourceManager.GetString("SettingsSuccessSync", resourceCulture);
            }
        }
        
        internal static string SettingsSync {
            get {
                return ResourceManager.GetString("SettingsSync", resourceCulture);
            }
        }
        
        internal static string SettingsSyncLastTime {
            get {
                return ResourceManager.GetString("SettingsSyncLastTime", resourceCulture);
            }
        }
        
        internal static string SettingsSyncNop {
            get {
                return ResourceManager.GetString("SettingsSyncNop", resourceCulture);
            }
        }
        
        internal static string SettingsTermsLink {
            get {
                return ResourceManager.GetString("SettingsTermsLink", resourceCulture);
            }
        }
        
        internal static string SettingsTimeClearClipboard {
            get {
                return ResourceManager.GetString("SettingsTimeClearClipboard", resourceCulture);
            }
        }
        
        internal static string SettingsTimeClearClipboardDesc {
            get {
                return ResourceManager.GetString("SettingsTimeClearClipboardDesc", resourceCulture);
            }
        }
        
        internal static string SettingsTitle {
            get {
                return ResourceManager.GetString("SettingsTitle", resourceCulture);
            }
        }
        
        internal static string SettingsUserPortal {
            get {
                return ResourceManager.GetString("SettingsUserPortal", resourceCulture);
            }
        }
        
        internal static string SettingsWebDavHostName {
            get {
                return ResourceManager.GetString("SettingsWebDavHostName", resourceCulture);
            }
        }
        
        internal static string SettingsWebDavHostNameDesc {
            get {
                return ResourceManager.GetString("SettingsWebDavHostNameDesc", resourceCulture);
            }
        }
        
        internal static string SettingsWebDavPassword {
            get {
                return ResourceManager.GetString("SettingsWebDavPassword", resourceCulture);
            }
        }
        
        internal static string SettingsWebDavRootPath {
            get {
                return ResourceManager.GetString("SettingsWebDavRootPath", resourceCulture);
            }
        }
        
        internal static string SettingsWebDavUserName {
            get {
                return ResourceManager.GetString("SettingsWebDavUserName", resourceCulture);
            }
        }
        
        internal static string StateCollapsed {
            get {
                return ResourceManager.GetString("StateCollapsed", resourceCulture);
            }
        }
        
        internal static string StateExpanded {
            get {
                return ResourceManager.GetString("StateExpanded", resourceCulture);
            }
        }
        
        internal static string StateOff {
            get {
                return ResourceManager.GetString("StateOff", resourceCulture);
            }
        }
        
        internal static string StateOn {
            get {
                return ResourceManager.GetString("StateOn", resourceCulture);
            }
        }
        
        internal static string StateSelected {
            get {
                return ResourceManager.GetString("StateSelected", resourceCulture);
            }
        }
        
        internal static string StoreRecognized {
            get {
                return ResourceManager.GetString("StoreRecognized", resourceCulture);
            }
        }
        
        internal static string StrongPassword {
            get {
                return ResourceManager.GetString("StrongPassword", resourceCulture);
            }
        }
        
        internal static string SubscribeOptimum {
            get {
                return ResourceManager.GetString("SubscribeOptimum", resourceCulture);
            }
        }
        
        internal static string SubscriptionActive {
            get {
                return ResourceManager.GetString("SubscriptionActive", resourceCulture);
            }
        }
        
        internal static string SubscriptionAuthNoticeCancelBtn {
            get {
                return ResourceManager.GetString("SubscriptionAuthNoticeCancelBtn", resourceCulture);
            }
        }
        
        internal static string SubscriptionAuthNoticeLoginBtn {
            get {
                return ResourceManager.GetString("SubscriptionAuthNoticeLoginBtn", resourceCulture);
            }
        }
        
        internal static string SubscriptionAuthNoticeMessage {
            get {
                return ResourceManager.GetString("SubscriptionAuthNoticeMessage", resourceCulture);
            }
        }
        
        internal static string SubscriptionAuthNoticeTitle {
            get {
                return ResourceManager.GetString("SubscriptionAuthNoticeTitle", resourceCulture);
            }
        }
        
        internal static string SubscriptionCancel {
            get {
                return ResourceManager.GetString("SubscriptionCancel", resourceCulture);
            }
        }
        
        internal static string SubscriptionCancelRustore {
            get {
                return ResourceManager.GetString("SubscriptionCancelRustore", resourceCulture);
            }
        }
        
        internal static string SubscriptionCatalogRefreshedMessage {
            get {
                return ResourceManager.GetString("SubscriptionCatalogRefreshedMessage", resourceCulture);
            }
        }
        
        internal static string SubscriptionClose {
            get {
                return ResourceManager.GetString("SubscriptionClose", resourceCulture);
            }
        }
        
        internal static string SubscriptionCurrent {
            get {
                return ResourceManager.GetString("SubscriptionCurrent", resourceCulture);
            }
        }
        
        internal static string SubscriptionCurrentMaxDevicesFormat {
            get {
                return ResourceManager.GetString("SubscriptionCurrentMaxDevicesFormat", resourceCulture);
            }
        }
        
        internal static string SubscriptionDescriptionProYear {
            get {
                return ResourceManager.GetString("SubscriptionDescriptionProYear", resourceCulture);
            }
        }
        
        internal static string SubscriptionDescSmall {
            get {
                return ResourceManager.GetString("SubscriptionDescSmall", resourceCulture);
            }
        }
        
        internal static string SubscriptionDevicesOne {
            get {
                return ResourceManager.GetString("SubscriptionDevicesOne", resourceCulture);
            }
        }
        
        internal static string SubscriptionDevicesPrompt {
            get {
                return ResourceManager.GetString("SubscriptionDevicesPrompt", resourceCulture);
            }
        }
        
        internal static string SubscriptionDevicesThree {
            get {
                return ResourceManager.GetString("SubscriptionDevicesThree", resourceCulture);
            }
        }
        
        internal static string SubscriptionDiscountFormat {
            get {
                return ResourceManager.GetString("SubscriptionDiscountFormat", resourceCulture);
            }
        }
        
        internal static string SubscriptionEventErrorDesc {
            get {
                return ResourceManager.GetString("SubscriptionEventErrorDesc", resourceCulture);
            }
        }
        
        internal static string SubscriptionEventErrorTitle {
            get {
                return ResourceManager.GetString("SubscriptionEventErrorTitle", resourceCulture);
            }
        }
        
        internal static string SubscriptionEventOK {
            get {
                return ResourceManager.GetString("SubscriptionEventOK", resourceCulture);
            }
        }
        
        internal static string SubscriptionFeaturesMaxYear {
            get {
                return ResourceManager.GetString("SubscriptionFeaturesMaxYear", resourceCulture);
            }
        }
        
        internal static string SubscriptionFeaturesProMonthly {
            get {
                return ResourceManager.GetString("SubscriptionFeaturesProMonthly", resourceCulture);
            }
        }
        
        internal static string SubscriptionFeaturesProYear {
            get {
                return ResourceManager.GetString("SubscriptionFeaturesProYear", resourceCulture);
            }
        }
        
        internal static string SubscriptionFreePeriod {
            get {
                return ResourceManager.GetString("SubscriptionFreePeriod", resourceCulture);
            }
        }
        
        internal static string SubscriptionGotoRustore {
            get {
                return ResourceManager.GetString("SubscriptionGotoRustore", resourceCulture);
            }
        }
        
        internal static string SubscriptionInactive {
            get {
                return ResourceManager.GetString("SubscriptionInactive", resourceCulture);
            }
        }
        
        internal static string SubscriptionInfoRustore {
            get {
                return ResourceManager.GetString("SubscriptionInfoRustore", resourceCulture);
            }
        }
        
        internal static string SubscriptionIntroductoryPrice {
            get {
                return ResourceManager.GetString("SubscriptionIntroductoryPrice", resourceCulture);
            }
        }
        
        internal static string SubscriptionLoadError {
            get {
                return ResourceManager.GetString("SubscriptionLoadError", resourceCulture);
            }
        }
        
        internal static string SubscriptionLoadingMessage {
            get {
                return ResourceManager.GetString("SubscriptionLoadingMessage", resourceCulture);
            }
        }
        
        internal static string SubscriptionLoadingTitle {
            get {
                return ResourceManager.GetString("SubscriptionLoadingTitle", resourceCulture);
            }
        }
        
        internal static string SubscriptionMaxDevicesFormat {
            get {
                return ResourceManager.GetString("SubscriptionMaxDevicesFormat", resourceCulture);
            }
        }
        
        internal static string SubscriptionNameFree {
            get {
                return ResourceManager.GetString("SubscriptionNameFree", resourceCulture);
            }
        }
        
        internal static string SubscriptionNameOptimum {
            get {
                return ResourceManager.GetString("SubscriptionNameOptimum", resourceCulture);
            }
        }
        
        internal static string SubscriptionNameTrial {
            get {
                return ResourceManager.GetString("SubscriptionNameTrial", resourceCulture);
            }
        }
        
        internal static string SubscriptionNoActive {
            get {
                return ResourceManager.GetString("SubscriptionNoActive", resourceCulture);
            }
        }
        
        internal static string SubscriptionNoInternetMessage {
            get {
                return ResourceManager.GetString("SubscriptionNoInternetMessage", resourceCulture);
            }
        }
        
        internal static string SubscriptionNoInternetTitle {
            get {
                return ResourceManager.GetString("SubscriptionNoInternetTitle", resourceCulture);
            }
        }
        
        internal static string SubscriptionOK {
            get {
                return ResourceManager.GetString("SubscriptionOK", resourceCulture);
            }
        }
        
        internal static string SubscriptionOK2 {
            get {
                return ResourceManager.GetString("SubscriptionOK2", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumInfo1 {
            get {
                return ResourceManager.GetString("SubscriptionOptimumInfo1", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumInfo2 {
            get {
                return ResourceManager.GetString("SubscriptionOptimumInfo2", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumInfo3 {
            get {
                return ResourceManager.GetString("SubscriptionOptimumInfo3", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumInfo4 {
            get {
                return ResourceManager.GetString("SubscriptionOptimumInfo4", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumInfo5 {
            get {
                return ResourceManager.GetString("SubscriptionOptimumInfo5", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumInfo6 {
            get {
                return ResourceManager.GetString("SubscriptionOptimumInfo6", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumInfo7 {
            get {
                return ResourceManager.GetString("SubscriptionOptimumInfo7", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumInfo8 {
            get {
                return ResourceManager.GetString("SubscriptionOptimumInfo8", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumInfoHeader {
            get {
                return ResourceManager.GetString("SubscriptionOptimumInfoHeader", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumMonth6Name {
            get {
                return ResourceManager.GetString("SubscriptionOptimumMonth6Name", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumMonth6SoldName {
            get {
                return ResourceManager.GetString("SubscriptionOptimumMonth6SoldName", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumMonthName {
            get {
                return ResourceManager.GetString("SubscriptionOptimumMonthName", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumMonthSoldName {
            get {
                return ResourceManager.GetString("SubscriptionOptimumMonthSoldName", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumName1 {
            get {
                return ResourceManager.GetString("SubscriptionOptimumName1", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumName1_sold {
            get {
                return ResourceManager.GetString("SubscriptionOptimumName1_sold", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumName12 {
            get {
                return ResourceManager.GetString("SubscriptionOptimumName12", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumName12_full {
            get {
                return ResourceManager.GetString("SubscriptionOptimumName12_full", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumName12_sold {
            get {
                return ResourceManager.GetString("SubscriptionOptimumName12_sold", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumName6 {
            get {
                return ResourceManager.GetString("SubscriptionOptimumName6", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumNameNewYear {
            get {
                return ResourceManager.GetString("SubscriptionOptimumNameNewYear", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumYearName {
            get {
                return ResourceManager.GetString("SubscriptionOptimumYearName", resourceCulture);
            }
        }
        
        internal static string SubscriptionOptimumYearSoldName {
            get {
                return ResourceManager.GetString("SubscriptionOptimumYearSoldName", resourceCulture);
            }
        }
        
        internal static string SubscriptionPeriodDay {
            get {
                return ResourceManager.GetString("SubscriptionPeriodDay", resourceCulture);
            }
        }
        
        internal static string SubscriptionPeriodMonth {
            get {
                return ResourceManager.GetString("SubscriptionPeriodMonth", resourceCulture);
            }
        }
        
        internal static string SubscriptionPeriodMonths {
            get {
                return ResourceManager.GetString("SubscriptionPeriodMonths", resourceCulture);
            }
        }
        
        internal static string SubscriptionPeriodYear {
            get {
                return ResourceManager.GetString("SubscriptionPeriodYear", resourceCulture);
            }
        }
        
        internal static string SubscriptionPlan {
            get {
                return ResourceManager.GetString("SubscriptionPlan", resourceCulture);
            }
        }
        
        internal static string SubscriptionPrice11 {
            get {
                return ResourceManager.GetString("SubscriptionPrice11", resourceCulture);
            }
        }
        
        internal static string SubscriptionPrice12 {
            get {
                return ResourceManager.GetString("SubscriptionPrice12", resourceCulture);
            }
        }
        
        internal static string SubscriptionPrice2 {
            get {
                return ResourceManager.GetString("SubscriptionPrice2", resourceCulture);
            }
        }
        
        internal static string SubscriptionPriceFree {
            get {
                return ResourceManager.GetString("SubscriptionPriceFree", resourceCulture);
            }
        }
        
        internal static string SubscriptionReminderDesc {
            get {
                return ResourceManager.GetString("SubscriptionReminderDesc", resourceCulture);
            }
        }
        
        internal static string SubscriptionReminderDesc2 {
            get {
                return ResourceManager.GetString("SubscriptionReminderDesc2", resourceCulture);
            }
        }
        
        internal static string SubscriptionReminderDesc3 {
            get {
                return ResourceManager.GetString("SubscriptionReminderDesc3", resourceCulture);
            }
        }
        
        internal static string SubscriptionReminderDontShow {
            get {
                return ResourceManager.GetString("SubscriptionReminderDontShow", resourceCulture);
            }
        }
        
        internal static string SubscriptionReminderTitle {
            get {
                return ResourceManager.GetString("SubscriptionReminderTitle", resourceCulture);
            }
        }
        
        internal static string SubscriptionRemindLater {
            get {
                return ResourceManager.GetString("SubscriptionRemindLater", resourceCulture);
            }
        }
        
        internal static string SubscriptionRetryLoad {
            get {
                return ResourceManager.GetString("SubscriptionRetryLoad", resourceCulture);
            }
        }
        
        internal static string SubscriptionSelect {
            get {
                return ResourceManager.GetString("SubscriptionSelect", resourceCulture);
            }
        }
        
        internal static string SubscriptionShowAvailablePlansButton {
            get {
                return ResourceManager.GetString("SubscriptionShowAvailablePlansButton", resourceCulture);
            }
        }
        
        internal static string SubscriptionSubscribeButton {
            get {
                return ResourceManager.GetString("SubscriptionSubscribeButton", resourceCulture);
            }
        }
        
        internal static string SubscriptionTariffUnavailableMessage {
            get {
                return ResourceManager.GetString("SubscriptionTariffUnavailableMessage", resourceCulture);
            }
        }
        
        internal static string SubscriptionTariffUnavailableTitle {
            get {
                return ResourceManager.GetString("SubscriptionTariffUnavailableTitle", resourceCulture);
            }
        }
        
        internal static string SubscriptionTerms {
            get {
                return ResourceManager.GetString("SubscriptionTerms", resourceCulture);
            }
        }
        
        internal static string SubscriptionTitle {
            get {
                return ResourceManager.GetString("SubscriptionTitle", resourceCulture);
            }
        }
        
        internal static string SubscriptionTrialPeriod {
            get {
                return ResourceManager.GetString("SubscriptionTrialPeriod", resourceCulture);
            }
        }
        
        internal static string SubscriptionTrialPeriodAfter {
            get {
                return ResourceManager.GetString("SubscriptionTrialPeriodAfter", resourceCulture);
            }
        }
        
        internal static string SubscriptionTrialPeriodFree {
            get {
                return ResourceManager.GetString("SubscriptionTrialPeriodFree", resourceCulture);
            }
        }
        
        internal static string SubscriptionViewAllPlans {
            get {
                return ResourceManager.GetString("SubscriptionViewAllPlans", resourceCulture);
            }
        }
        
        internal static string Success {
            get {
                return ResourceManager.GetString("Success", resourceCulture);
            }
        }
        
        internal static string SupportBack {
            get {
                return ResourceManager.GetString("SupportBack", resourceCulture);
            }
        }
        
        internal static string SupportTitle {
            get {
                return ResourceManager.GetString("SupportTitle", resourceCulture);
            }
        }
        
        internal static string SwipeItemChange {
            get {
                return ResourceManager.GetString("SwipeItemChange", resourceCulture);
            }
        }
        
        internal static string SwipeItemDelete {
            get {
                return ResourceManager.GetString("SwipeItemDelete", resourceCulture);
            }
        }
        
        internal static string SwipeItemMove {
            get {
                return ResourceManager.GetString("SwipeItemMove", resourceCulture);
            }
        }
        
        internal static string SyncErrorMessage {
            get {
                return ResourceManager.GetString("SyncErrorMessage", resourceCulture);
            }
        }
        
        internal static string SyncErrorTitle {
            get {
                return ResourceManager.GetString("SyncErrorTitle", resourceCulture);
            }
        }
        
        internal static string TBankAuthButton {
            get {
                return ResourceManager.GetString("TBankAuthButton", resourceCulture);
            }
        }
        
        internal static string TBankAuthCancelled {
            get {
                return ResourceManager.GetString("TBankAuthCancelled", resourceCulture);
            }
        }
        
        internal static string TBankAuthCodeNotFound {
            get {
                return ResourceManager.GetString("TBankAuthCodeNotFound", resourceCulture);
            }
        }
        
        internal static string TBankAuthConnected {
            get {
                return ResourceManager.GetString("TBankAuthConnected", resourceCulture);
            }
        }
        
        internal static string TBankAuthDisconnect {
            get {
                return ResourceManager.GetString("TBankAuthDisconnect", resourceCulture);
            }
        }
        
        internal static string TBankAuthDisconnectCancel {
            get {
                return ResourceManager.GetString("TBankAuthDisconnectCancel", resourceCulture);
            }
        }
        
        internal static string TBankAuthDisconnectConfirm {
            get {
                return ResourceManager.GetString("TBankAuthDisconnectConfirm", resourceCulture);
            }
        }
        
        internal static string TBankAuthDisconnectMessage {
            get {
                return ResourceManager.GetString("TBankAuthDisconnectMessage", resourceCulture);
            }
        }
        
        internal static string TBankAuthDisconnectTitle {
            get {
                return ResourceManager.GetString("TBankAuthDisconnectTitle", resourceCulture);
            }
        }
        
        internal static string TBankAuthEmptyResponse {
            get {
                return ResourceManager.GetString("TBankAuthEmptyResponse", resourceCulture);
            }
        }
        
        internal static string TBankAuthFlowNotStarted {
            get {
                return ResourceManager.GetString("TBankAuthFlowNotStarted", resourceCulture);
            }
        }
        
        internal static string TBankAuthLoadError {
            get {
                return ResourceManager.GetString("TBankAuthLoadError", resourceCulture);
            }
        }
        
        internal static string TBankAuthLogin {
            get {
                return ResourceManager.GetString("TBankAuthLogin", resourceCulture);
            }
        }
        
        internal static string TBankAuthNetworkError {
            get {
                return ResourceManager.GetString("TBankAuthNetworkError", resourceCulture);
            }
        }
        
        internal static string TBankAuthParseError {
            get {
                return ResourceManager.GetString("TBankAuthParseError", resourceCulture);
            }
        }
        
        internal static string TBankAuthRetry {
            get {
                return ResourceManager.GetString("TBankAuthRetry", resourceCulture);
            }
        }
        
        internal static string TBankAuthServerLoginFailed {
            get {
                return ResourceManager.GetString("TBankAuthServerLoginFailed", resourceCulture);
            }
        }
        
        internal static string TBankAuthSuccess {
            get {
                return ResourceManager.GetString("TBankAuthSuccess", resourceCulture);
            }
        }
        
        internal static string TBankAuthTokenExchangeError {
            get {
                return ResourceManager.GetString("TBankAuthTokenExchangeError", resourceCulture);
            }
        }
        
        internal static string TBankAuthTokenExpired {
            get {
                return ResourceManager.GetString("TBankAuthTokenExpired", resourceCulture);
            }
        }
        
        internal static string TBankPaymentButton {
            get {
                return ResourceManager.GetString("TBankPaymentButton", resourceCulture);
            }
        }
        
        internal static string TBankPaymentCancelledDesc {
            get {
                return ResourceManager.GetString("TBankPaymentCancelledDesc", resourceCulture);
            }
        }
        
        internal static string TBankPaymentCancelledTitle {
            get {
                return ResourceManager.GetString("TBankPaymentCancelledTitle", resourceCulture);
            }
        }
        
        internal static string TBankPaymentCheckLater {
            get {
                return ResourceManager.GetString("TBankPaymentCheckLater", resourceCulture);
            }
        }
        
        internal static string TBankPaymentErrorTitle {
            get {
                return ResourceManager.GetString("TBankPaymentErrorTitle", resourceCulture);
            }
        }
        
        internal static string TBankPaymentInitError {
            get {
                return ResourceManager.GetString("TBankPaymentInitError", resourceCulture);
            }
        }
        
        internal static string TBankPaymentSelectPlan {
            get {
                return ResourceManager.GetString("TBankPaymentSelectPlan", resourceCulture);
            }
        }
        
        internal static string TBankPaymentSuccessDesc {
            get {
                return ResourceManager.GetString("TBankPaymentSuccessDesc", resourceCulture);
            }
        }
        
        internal static string TBankPaymentSuccessTitle {
            get {
                return ResourceManager.GetString("TBankPaymentSuccessTitle", resourceCulture);
            }
        }
        
        internal static string TBankPaymentTitle {
            get {
                return ResourceManager.GetString("TBankPaymentTitle", resourceCulture);
            }
        }
        
        internal static string TBankPaymentWaiting {
            get {
                return ResourceManager.GetString("TBankPaymentWaiting", resourceCulture);
            }
        }
        
        internal static string ToastCopyClipboard {
            get {
                return ResourceManager.GetString("ToastCopyClipboard", resourceCulture);
            }
        }
        
        internal static string ToastPasswordClearClipboard {
            get {
                return ResourceManager.GetString("ToastPasswordClearClipboard", resourceCulture);
            }
        }
        
        internal static string ToastPasswordCopyClipboard {
            get {
                return ResourceManager.GetString("ToastPasswordCopyClipboard", resourceCulture);
            }
        }
        
        internal static string ToastPasswordExpired {
            get {
                return ResourceManager.GetString("ToastPasswordExpired", resourceCulture);
            }
        }
        
        internal static string ToastPasswordExpiredText {
            get {
                return ResourceManager.GetString("ToastPasswordExpiredText", resourceCulture);
            }
        }
        
        internal static string TotpAddAccountName {
            get {
                return ResourceManager.GetString("TotpAddAccountName", resourceCulture);
            }
        }
        
        internal static string TotpAddedAnnouncement {
            get {
                return ResourceManager.GetString("TotpAddedAnnouncement", resourceCulture);
            }
        }
        
        internal static string TotpAdvanced {
            get {
                return ResourceManager.GetString("TotpAdvanced", resourceCulture);
            }
        }
        
        internal static string TotpAlgorithm {
            get {
                return ResourceManager.GetString("TotpAlgorithm", resourceCulture);
            }
        }
        
        internal static string TotpAlgorithmNotSupported {
            get {
                return ResourceManager.GetString("TotpAlgorithmNotSupported", resourceCulture);
            }
        }
        
        internal static string TotpCameraDenied {
            get {
                return ResourceManager.GetString("TotpCameraDenied", resourceCulture);
            }
        }
        
        internal static string TotpCodeCopied {
            get {
                return ResourceManager.GetString("TotpCodeCopied", resourceCulture);
            }
        }
        
        internal static string TotpCodeShownCopied {
            get {
                return ResourceManager.GetString("TotpCodeShownCopied", resourceCulture);
            }
        }
        
        internal static string TOTPCopiedMessage {
            get {
                return ResourceManager.GetString("TOTPCopiedMessage", resourceCulture);
            }
        }
        
        internal static string TOTPCopiedTitle {
            get {
                return ResourceManager.GetString("TOTPCopiedTitle", resourceCulture);
            }
        }
        
        internal static string TotpCopyCode {
            get {
                return ResourceManager.GetString("TotpCopyCode", resourceCulture);
            }
        }
        
        internal static string TotpCopyCodeName {
            get {
                return ResourceManager.GetString("TotpCopyCodeName", resourceCulture);
            }
        }
        
        internal static string TOTPCopyFailedMessage {
            get {
                return ResourceManager.GetString("TOTPCopyFailedMessage", resourceCulture);
            }
        }
        
        internal static string TotpDeletedElsewhere {
            get {
                return ResourceManager.GetString("TotpDeletedElsewhere", resourceCulture);
            }
        }
        
        internal static string TOTPDeleteQuestion {
            get {
                return ResourceManager.GetString("TOTPDeleteQuestion", resourceCulture);
            }
        }
        
        internal static string TOTPDeleteTitle {
            get {
                return ResourceManager.GetString("TOTPDeleteTitle", resourceCulture);
            }
        }
        
        internal static string TotpDetails {
            get {
                return ResourceManager.GetString("TotpDetails", resourceCulture);
            }
        }
        
        internal static string TotpDigits {
            get {
                return ResourceManager.GetString("TotpDigits", resourceCulture);
            }
        }
        
        internal static string TotpDigitsNotSupported {
            get {
                return ResourceManager.GetString("TotpDigitsNotSupported", resourceCulture);
            }
        }
        
        internal static string TotpDuplicateKey {
            get {
                return ResourceManager.GetString("TotpDuplicateKey", resourceCulture);
            }
        }
        
        internal static string TotpEditTitle {
            get {
                return ResourceManager.GetString("TotpEditTitle", resourceCulture);
            }
        }
        
        internal static string TOTPErrorTitle {
            get {
                return ResourceManager.GetString("TOTPErrorTitle", resourceCulture);
            }
        }
        
        internal static string TotpExportConfirmShow {
            get {
                return ResourceManager.GetString("TotpExportConfirmShow", resourceCulture);
            }
        }
        
        internal static string TotpExportConfirmText {
            get {
                return ResourceManager.GetString("TotpExportConfirmText", resourceCulture);
            }
        }
        
        internal static string TotpExportConfirmTitle {
            get {
                return ResourceManager.GetString("TotpExportConfirmTitle", resourceCulture);
            }
        }
        
        internal static string TotpExportPinPrompt {
            get {
                return ResourceManager.GetString("TotpExportPinPrompt", resourceCulture);
            }
        }
        
        internal static string TotpExportQr {
            get {
                return ResourceManager.GetString("TotpExportQr", resourceCulture);
            }
        }
        
        internal static string TotpExportTitle {
            get {
                return ResourceManager.GetString("TotpExportTitle", resourceCulture);
            }
        }
        
        internal static string TotpExportWarning {
            get {
                return ResourceManager.GetString("TotpExportWarning", resourceCulture);
            }
        }
        
        internal static string TotpHidesIn {
            get {
                return ResourceManager.GetString("TotpHidesIn", resourceCulture);
            }
        }
        
        internal static string TotpHotpNotSupported {
            get {
                return ResourceManager.GetString("TotpHotpNotSupported", resourceCulture);
            }
        }
        
        internal static string TotpInvalidKeyRow {
            get {
                return ResourceManager.GetString("TotpInvalidKeyRow", resourceCulture);
            }
        }
        
        internal static string TotpKeyHide {
            get {
                return ResourceManager.GetString("TotpKeyHide", resourceCulture);
            }
        }
        
        internal static string TotpKeyInvalid {
            get {
                return ResourceManager.GetString("TotpKeyInvalid", resourceCulture);
            }
        }
        
        internal static string TotpKeyShow {
            get {
                return ResourceManager.GetString("TotpKeyShow", resourceCulture);
            }
        }
        
        internal static string TotpKeyShowPrompt {
            get {
                return ResourceManager.GetString("TotpKeyShowPrompt", resourceCulture);
            }
        }
        
        internal static string TotpKeyValid {
            get {
                return ResourceManager.GetString("TotpKeyValid", resourceCulture);
            }
        }
        
        internal static string TotpManualEntry {
            get {
                return ResourceManager.GetString("TotpManualEntry", resourceCulture);
            }
        }
        
        internal static string TotpMethodCamera {
            get {
                return ResourceManager.GetString("TotpMethodCamera", resourceCulture);
            }
        }
        
        internal static string TotpMethodCameraHint {
            get {
                return ResourceManager.GetString("TotpMethodCameraHint", resourceCulture);
            }
        }
        
        internal static string TotpMethodImage {
            get {
                return ResourceManager.GetString("TotpMethodImage", resourceCulture);
            }
        }
        
        internal static string TotpMethodImageHintAndroid {
            get {
                return ResourceManager.GetString("TotpMethodImageHintAndroid", resourceCulture);
            }
        }
        
        internal static string TotpMethodImageHintWin {
            get {
                return ResourceManager.GetString("TotpMethodImageHintWin", resourceCulture);
            }
        }
        
        internal static string TotpMethodLink {
            get {
                return ResourceManager.GetString("TotpMethodLink", resourceCulture);
            }
        }
        
        internal static string TotpMethodLinkHint {
            get {
                return ResourceManager.GetString("TotpMethodLinkHint", resourceCulture);
            }
        }
        
        internal static string TotpMethodScreen {
            get {
                return ResourceManager.GetString("TotpMethodScreen", resourceCulture);
            }
        }
        
        internal static string TotpMethodScreenHint {
            get {
                return ResourceManager.GetString("TotpMethodScreenHint", resourceCulture);
            }
        }
        
        internal static string TotpNextCode {
            get {
                return ResourceManager.GetString("TotpNextCode", resourceCulture);
            }
        }
        
        internal static string TotpNextCodeCopied {
            get {
                return ResourceManager.GetString("TotpNextCodeCopied", resourceCulture);
            }
        }
        
        internal static string TotpNoLinkInClipboard {
            get {
                return ResourceManager.GetString("TotpNoLinkInClipboard", resourceCulture);
            }
        }
        
        internal static string TotpOpenSettings {
            get {
                return ResourceManager.GetString("TotpOpenSettings", resourceCulture);
            }
        }
        
        internal static string TotpOrManual {
            get {
                return ResourceManager.GetString("TotpOrManual", resourceCulture);
            }
        }
        
        internal static string TOTPPageAdd {
            get {
                return ResourceManager.GetString("TOTPPageAdd", resourceCulture);
            }
        }
        
        internal static string TOTPPageDelete {
            get {
                return ResourceManager.GetString("TOTPPageDelete", resourceCulture);
            }
        }
        
        internal static string TOTPPageEmptyDesc {
            get {
                return ResourceManager.GetString("TOTPPageEmptyDesc", resourceCulture);
            }
        }
        
        internal static string TOTPPageEmptyTitle {
            get {
                return ResourceManager.GetString("TOTPPageEmptyTitle", resourceCulture);
            }
        }
        
        internal static string TOTPPageSubscriptionRequired {
            get {
                return ResourceManager.GetString("TOTPPageSubscriptionRequired", resourceCulture);
            }
        }
        
        internal static string TOTPPageTapToCopy {
            get {
                return ResourceManager.GetString("TOTPPageTapToCopy", resourceCulture);
            }
        }
        
        internal static string TOTPPageTitle {
            get {
                return ResourceManager.GetString("TOTPPageTitle", resourceCulture);
            }
        }
        
        internal static string TotpPaste {
            get {
                return ResourceManager.GetString("TotpPaste", resourceCulture);
            }
        }
        
        internal static string TotpPasteLink {
            get {
                return ResourceManager.GetString("TotpPasteLink", resourceCulture);
            }
        }
        
        internal static string TotpPeriod {
            get {
                return ResourceManager.GetString("TotpPeriod", resourceCulture);
            }
        }
        
        internal static string TotpPeriodValue {
            get {
                return ResourceManager.GetString("TotpPeriodValue", resourceCulture);
            }
        }
        
        internal static string TotpQrNotTotp {
            get {
                return ResourceManager.GetString("TotpQrNotTotp", resourceCulture);
            }
        }
        
        internal static string TotpRowName {
            get {
                return ResourceManager.GetString("TotpRowName", resourceCulture);
            }
        }
        
        internal static string TotpRowNameCollapsed {
            get {
                return ResourceManager.GetString("TotpRowNameCollapsed", resourceCulture);
            }
        }
        
        internal static string TotpSavedAnnouncement {
            get {
                return ResourceManager.GetString("TotpSavedAnnouncement", resourceCulture);
            }
        }
        
        internal static string TotpScanHint {
            get {
                return ResourceManager.GetString("TotpScanHint", resourceCulture);
            }
        }
        
        internal static string TotpScanTitle {
            get {
                return ResourceManager.GetString("TotpScanTitle", resourceCulture);
            }
        }
        
        internal static string TotpSearchPlaceholder {
            get {
                return ResourceManager.GetString("TotpSearchPlaceholder", resourceCulture);
            }
        }
        
        internal static string TotpSecondsLeft {
            get {
                return ResourceManager.GetString("TotpSecondsLeft", resourceCulture);
            }
        }
        
        internal static string TOTPTimeSyncChecking {
            get {
                return ResourceManager.GetString("TOTPTimeSyncChecking", resourceCulture);
            }
        }
        
        internal static string TOTPTimeSyncFailed {
            get {
                return ResourceManager.GetString("TOTPTimeSyncFailed", resourceCulture);
            }
        }
        
        internal static string TOTPTimeSyncProblem {
            get {
                return ResourceManager.GetString("TOTPTimeSyncProblem", resourceCulture);
            }
        }
        
        internal static string TOTPTimeSyncSynchronized {
            get {
                return ResourceManager.GetString("TOTPTimeSyncSynchronized", resourceCulture);
            }
        }
        
        internal static string TOTPTimeSyncSystemTime {
            get {
                return ResourceManager.GetString("TOTPTimeSyncSystemTime", resourceCulture);
            }
        }
        
        internal static string TOTPTimeSyncWarningOffset {
            get {
                return ResourceManager.GetString("TOTPTimeSyncWarningOffset", resourceCulture);
            }
        }
        
        internal static string UnsavedChangesDiscard {
            get {
                return ResourceManager.GetString("UnsavedChangesDiscard", resourceCulture);
            }
        }
        
        internal static string UnsavedChangesKeepEditing {
            get {
                return ResourceManager.GetString("UnsavedChangesKeepEditing", resourceCulture);
            }
        }
        
        internal static string UnsavedChangesText {
            get {
                return ResourceManager.GetString("UnsavedChangesText", resourceCulture);
            }
        }
        
        internal static string UnsavedChangesTitle {
            get {
                return ResourceManager.GetString("UnsavedChangesTitle", resourceCulture);
            }
        }
        
        internal static string VaultFirstRunCreateButton {
            get {
                return ResourceManager.GetString("VaultFirstRunCreateButton", resourceCulture);
            }
        }
        
        internal static string VaultFirstRunRestoreButton {
            get {
                return ResourceManager.GetString("VaultFirstRunRestoreButton", resourceCulture);
            }
        }
        
        internal static string VaultFirstRunSubtitle {
            get {
                return ResourceManager.GetString("VaultFirstRunSubtitle", resourceCulture);
            }
        }
        
        internal static string VaultFirstRunTitle {
            get {
                return ResourceManager.GetString("VaultFirstRunTitle", resourceCulture);
            }
        }
        
        internal static string VaultHeaderInvalidMessage {
            get {
                return ResourceManager.GetString("VaultHeaderInvalidMessage", resourceCulture);
            }
        }
        
        internal static string VaultLowSpaceMessage {
            get {
                return ResourceManager.GetString("VaultLowSpaceMessage", resourceCulture);
            }
        }
        
        internal static string VaultMigrationFailedMessage {
            get {
                return ResourceManager.GetString("VaultMigrationFailedMessage", resourceCulture);
            }
        }
        
        internal static string VaultOpenErrorMessage {
            get {
                return ResourceManager.GetString("VaultOpenErrorMessage", resourceCulture);
            }
        }
        
        internal static string VaultOpenErrorTitle {
            get {
                return ResourceManager.GetString("VaultOpenErrorTitle", resourceCulture);
            }
        }
        
        internal static string VaultPinAttemptsExhausted {
            get {
                return ResourceManager.GetString("VaultPinAttemptsExhausted", resourceCulture);
            }
        }
        
        internal static string VaultPinAttemptsExhaustedTitle {
            get {
                return ResourceManager.GetString("VaultPinAttemptsExhaustedTitle", resourceCulture);
            }
        }
        
        internal static string VaultRemoteHeaderInvalidMessage {
            get {
                return ResourceManager.GetString("VaultRemoteHeaderInvalidMessage", resourceCulture);
            }
        }
        
        internal static string VaultRemotePasswordPromptMessage {
            get {
                return ResourceManager.GetString("VaultRemotePasswordPromptMessage", resourceCulture);
            }
        }
        
        internal static string VaultRemotePasswordPromptTitle {
            get {
                return ResourceManager.GetString("VaultRemotePasswordPromptTitle", resourceCulture);
            }
        }
        
        internal static string VaultRemotePasswordWrong {
            get {
                return ResourceManager.GetString("VaultRemotePasswordWrong", resourceCulture);
            }
        }
        
        internal static string VaultResetButton {
            get {
                return ResourceManager.GetString("VaultResetButton", resourceCulture);
            }
        }
        
        internal static string VaultResetConfirmText {
            get {
                return ResourceManager.GetString("VaultResetConfirmText", resourceCulture);
            }
        }
        
        internal static string VaultResetConfirmTitle {
            get {
                return ResourceManager.GetString("VaultResetConfirmTitle", resourceCulture);
            }
        }
        
        internal static string VaultResetText {
            get {
                return ResourceManager.GetString("VaultResetText", resourceCulture);
            }
        }
        
        internal static string VaultResetTitle {
            get {
                return ResourceManager.GetString("VaultResetTitle", resourceCulture);
            }
        }
        
        internal static string VaultRestoreContinueButton {
            get {
                return ResourceManager.GetString("VaultRestoreContinueButton", resourceCulture);
            }
        }
        
        internal static string VaultRestoreFailed {
            get {
                return ResourceManager.GetString("VaultRestoreFailed", resourceCulture);
            }
        }
        
        internal static string VaultRestoreOnlyV1Message {
            get {
                return ResourceManager.GetString("VaultRestoreOnlyV1Message", resourceCulture);
            }
        }
        
        internal static string VaultRestoreOnlyV1Title {
            get {
                return ResourceManager.GetString("VaultRestoreOnlyV1Title", resourceCulture);
            }
        }
        
        internal static string VaultRestoreWebDavTitle {
            get {
                return ResourceManager.GetString("VaultRestoreWebDavTitle", resourceCulture);
            }
        }
        
        internal static string VaultRestoreWrongPassword {
            get {
                return ResourceManager.GetString("VaultRestoreWrongPassword", resourceCulture);
            }
        }
        
        internal static string VaultSyncNoticeTitle {
            get {
                return ResourceManager.GetString("VaultSyncNoticeTitle", resourceCulture);
            }
        }
        
        internal static string VaultSyncOldAppVersionWarning {
            get {
                return ResourceManager.GetString("VaultSyncOldAppVersionWarning", resourceCulture);
            }
        }
        
        internal static string VaultSyncRemovedPlaintextNotice {
            get {
                return ResourceManager.GetString("VaultSyncRemovedPlaintextNotice", resourceCulture);
            }
        }
        
        internal static string VaultSyncReplaceConfirmMessage {
            get {
                return ResourceManager.GetString("VaultSyncReplaceConfirmMessage", resourceCulture);
            }
        }
        
        internal static string VaultSyncReplaceConfirmTitle {
            get {
                return ResourceManager.GetString("VaultSyncReplaceConfirmTitle", resourceCulture);
            }
        }
        
        internal static string VaultUpdatingMessage {
            get {
                return ResourceManager.GetString("VaultUpdatingMessage", resourceCulture);
            }
        }
        
        internal static string VaultUpdatingTitle {
            get {
                return ResourceManager.GetString("VaultUpdatingTitle", resourceCulture);
            }
        }
        
        internal static string VoteButton {
            get {
                return ResourceManager.GetString("VoteButton", resourceCulture);
            }
        }
        
        internal static string VoteButtonCancel {
            get {
                return ResourceManager.GetString("VoteButtonCancel", resourceCulture);
            }
        }
        
        internal static string VoteLabel {
            get {
                return ResourceManager.GetString("VoteLabel", resourceCulture);
            }
        }
        
        internal static string WaitProccessLabel {
            get {
                return ResourceManager.GetString("WaitProccessLabel", resourceCulture);
            }
        }
        
        internal static string WeakPassword {
            get {
                return ResourceManager.GetString("WeakPassword", resourceCulture);
            }
        }
        
        internal static string WeakPasswordWarningMessage {
            get {
                return ResourceManager.GetString("WeakPasswordWarningMessage", resourceCulture);
            }
        }
        
        internal static string WeakPasswordWarningTitle {
            get {
                return ResourceManager.GetString("WeakPasswordWarningTitle", resourceCulture);
            }
        }
        
        internal static string WebDavChecking {
            get {
                return ResourceManager.GetString("WebDavChecking", resourceCulture);
            }
        }
        
        internal static string WebDavConnectedFound {
            get {
                return ResourceManager.GetString("WebDavConnectedFound", resourceCulture);
            }
        }
        
        internal static string WebDavConnectedFoundNoDate {
            get {
                return ResourceManager.GetString("WebDavConnectedFoundNoDate", resourceCulture);
            }
        }
        
        internal static string WebDavErrorInvalidAddress {
            get {
                return ResourceManager.GetString("WebDavErrorInvalidAddress", resourceCulture);
            }
        }
        
        internal static string WebDavErrorNotFound {
            get {
                return ResourceManager.GetString("WebDavErrorNotFound", resourceCulture);
            }
        }
        
        internal static string WebDavErrorUnauthorized {
            get {
                return ResourceManager.GetString("WebDavErrorUnauthorized", resourceCulture);
            }
        }
        
        internal static string WebDavErrorUnreachable {
            get {
                return ResourceManager.GetString("WebDavErrorUnreachable", resourceCulture);
            }
        }
        
        internal static string WebDavHostPlaceholder {
            get {
                return ResourceManager.GetString("WebDavHostPlaceholder", resourceCulture);
            }
        }
        
        internal static string WebDavLegacyNote {
            get {
                return ResourceManager.GetString("WebDavLegacyNote", resourceCulture);
            }
        }
        
        internal static string WebDavMasterSubtitle {
            get {
                return ResourceManager.GetString("WebDavMasterSubtitle", resourceCulture);
            }
        }
        
        internal static string WebDavMasterTitle {
            get {
                return ResourceManager.GetString("WebDavMasterTitle", resourceCulture);
            }
        }
        
        internal static string WebDavRestoreButton {
            get {
                return ResourceManager.GetString("WebDavRestoreButton", resourceCulture);
            }
        }
        
        internal static string WebDavRestoreSubtitle {
            get {
                return ResourceManager.GetString("WebDavRestoreSubtitle", resourceCulture);
            }
        }
        
        internal static string WebDavRestoring {
            get {
                return ResourceManager.GetString("WebDavRestoring", resourceCulture);
            }
        }
        
        internal static string WelcomeAuth_Title {
            get {
                return ResourceManager.GetString("WelcomeAuth_Title", resourceCulture);
            }
        }
        
        internal static string WindowsAuthReturnFailed {
            get {
                return ResourceManager.GetString("WindowsAuthReturnFailed", resourceCulture);
            }
        }
        
        internal static string WindowsAuthUseBuiltInWindow {
            get {
                return ResourceManager.GetString("WindowsAuthUseBuiltInWindow", resourceCulture);
            }
        }
        
        internal static string WindowsAutoLockDesc {
            get {
                return ResourceManager.GetString("WindowsAutoLockDesc", resourceCulture);
            }
        }
        
        internal static string WindowsAutoLockNever {
            get {
                return ResourceManager.GetString("WindowsAutoLockNever", resourceCulture);
            }
        }
        
        internal static string WindowsAutoLockNeverWarning {
            get {
                return ResourceManager.GetString("WindowsAutoLockNeverWarning", resourceCulture);
            }
        }
        
        internal static string WindowsAutoLockTitle {
            get {
                return ResourceManager.GetString("WindowsAutoLockTitle", resourceCulture);
            }
        }
        
        internal static string WindowsDeviceKeyLost {
            get {
                return ResourceManager.GetString("WindowsDeviceKeyLost", resourceCulture);
            }
        }
        
        internal static string WindowsDeviceLimitReached {
            get {
                return ResourceManager.GetString("WindowsDeviceLimitReached", resourceCulture);
            }
        }
        
        internal static string WindowsDropFileHint {
            get {
                return ResourceManager.GetString("WindowsDropFileHint", resourceCulture);
            }
        }
        
        internal static string WindowsDropFileTooLarge {
            get {
                return ResourceManager.GetString("WindowsDropFileTooLarge", resourceCulture);
            }
        }
        
        internal static string WindowsDropFileTooMany {
            get {
                return ResourceManager.GetString("WindowsDropFileTooMany", resourceCulture);
            }
        }
        
        internal static string WindowsDropFileUnsupported {
            get {
                return ResourceManager.GetString("WindowsDropFileUnsupported", resourceCulture);
            }
        }
        
        internal static string WindowsExportSaveFailed {
            get {
                return ResourceManager.GetString("WindowsExportSaveFailed", resourceCulture);
            }
        }
        
        internal static string WindowsImportChromeInstructions {
            get {
                return ResourceManager.GetString("WindowsImportChromeInstructions", resourceCulture);
            }
        }
        
        internal static string WindowsImportTotpFromClipboard {
            get {
                return ResourceManager.GetString("WindowsImportTotpFromClipboard", resourceCulture);
            }
        }
        
        internal static string WindowsImportTotpFromImage {
            get {
                return ResourceManager.GetString("WindowsImportTotpFromImage", resourceCulture);
            }
        }
        
        internal static string WindowsImportTotpNotRecognized {
            get {
                return ResourceManager.GetString("WindowsImportTotpNotRecognized", resourceCulture);
            }
        }
        
        internal static string WindowsLockNowButton {
            get {
                return ResourceManager.GetString("WindowsLockNowButton", resourceCulture);
            }
        }
        
        internal static string WindowsNoDiskSpace {
            get {
                return ResourceManager.GetString("WindowsNoDiskSpace", resourceCulture);
            }
        }
        
        internal static string WindowsNotEnoughMemory {
            get {
                return ResourceManager.GetString("WindowsNotEnoughMemory", resourceCulture);
            }
        }
        
        internal static string WindowsThemeDark {
            get {
                return ResourceManager.GetString("WindowsThemeDark", resourceCulture);
            }
        }
        
        internal static string WindowsThemeLight {
            get {
                return ResourceManager.GetString("WindowsThemeLight", resourceCulture);
            }
        }
        
        internal static string WindowsThemeSystem {
            get {
                return ResourceManager.GetString("WindowsThemeSystem", resourceCulture);
            }
        }
        
        internal static string WindowsThemeTitle {
            get {
                return ResourceManager.GetString("WindowsThemeTitle", resourceCulture);
            }
        }
        
        internal static string WindowsUnpackagedWarning {
            get {
                return ResourceManager.GetString("WindowsUnpackagedWarning", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateDevBuildNotice {
            get {
                return ResourceManager.GetString("WindowsUpdateDevBuildNotice", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateErrorAuthenticity {
            get {
                return ResourceManager.GetString("WindowsUpdateErrorAuthenticity", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateErrorCheckInvalid {
            get {
                return ResourceManager.GetString("WindowsUpdateErrorCheckInvalid", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateErrorCheckUnreachable {
            get {
                return ResourceManager.GetString("WindowsUpdateErrorCheckUnreachable", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateErrorInstallExhausted {
            get {
                return ResourceManager.GetString("WindowsUpdateErrorInstallExhausted", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateErrorInterrupted {
            get {
                return ResourceManager.GetString("WindowsUpdateErrorInterrupted", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateErrorNoSpace {
            get {
                return ResourceManager.GetString("WindowsUpdateErrorNoSpace", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateErrorVerification {
            get {
                return ResourceManager.GetString("WindowsUpdateErrorVerification", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateHelperActivated {
            get {
                return ResourceManager.GetString("WindowsUpdateHelperActivated", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateHelperElapsed {
            get {
                return ResourceManager.GetString("WindowsUpdateHelperElapsed", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateHelperHint {
            get {
                return ResourceManager.GetString("WindowsUpdateHelperHint", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateHelperInstalling {
            get {
                return ResourceManager.GetString("WindowsUpdateHelperInstalling", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateHelperLaunchFailed {
            get {
                return ResourceManager.GetString("WindowsUpdateHelperLaunchFailed", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateHelperRebootRequired {
            get {
                return ResourceManager.GetString("WindowsUpdateHelperRebootRequired", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateHelperRelaunchFailed {
            get {
                return ResourceManager.GetString("WindowsUpdateHelperRelaunchFailed", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateHelperSkip {
            get {
                return ResourceManager.GetString("WindowsUpdateHelperSkip", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateHelperTimeout {
            get {
                return ResourceManager.GetString("WindowsUpdateHelperTimeout", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateHelperWaiting {
            get {
                return ResourceManager.GetString("WindowsUpdateHelperWaiting", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateInstallConfirmAccept {
            get {
                return ResourceManager.GetString("WindowsUpdateInstallConfirmAccept", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateInstallConfirmPayment {
            get {
                return ResourceManager.GetString("WindowsUpdateInstallConfirmPayment", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateInstallConfirmUnsaved {
            get {
                return ResourceManager.GetString("WindowsUpdateInstallConfirmUnsaved", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateInstallFailedWithCode {
            get {
                return ResourceManager.GetString("WindowsUpdateInstallFailedWithCode", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateInstallNow {
            get {
                return ResourceManager.GetString("WindowsUpdateInstallNow", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateInstallReasonBlocked {
            get {
                return ResourceManager.GetString("WindowsUpdateInstallReasonBlocked", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateInstallReasonCode {
            get {
                return ResourceManager.GetString("WindowsUpdateInstallReasonCode", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateInstallReasonUnknown {
            get {
                return ResourceManager.GetString("WindowsUpdateInstallReasonUnknown", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateLater {
            get {
                return ResourceManager.GetString("WindowsUpdateLater", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateNotInstalledNotice {
            get {
                return ResourceManager.GetString("WindowsUpdateNotInstalledNotice", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateOfferInstallMessage {
            get {
                return ResourceManager.GetString("WindowsUpdateOfferInstallMessage", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateOpenDownloadPage {
            get {
                return ResourceManager.GetString("WindowsUpdateOpenDownloadPage", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateRetryInstall {
            get {
                return ResourceManager.GetString("WindowsUpdateRetryInstall", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateStatusChecking {
            get {
                return ResourceManager.GetString("WindowsUpdateStatusChecking", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateStatusDeferred {
            get {
                return ResourceManager.GetString("WindowsUpdateStatusDeferred", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateStatusDownloading {
            get {
                return ResourceManager.GetString("WindowsUpdateStatusDownloading", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateStatusInstallAfterOperation {
            get {
                return ResourceManager.GetString("WindowsUpdateStatusInstallAfterOperation", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateStatusReady {
            get {
                return ResourceManager.GetString("WindowsUpdateStatusReady", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateStatusUpToDate {
            get {
                return ResourceManager.GetString("WindowsUpdateStatusUpToDate", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateUpdatedNotice {
            get {
                return ResourceManager.GetString("WindowsUpdateUpdatedNotice", resourceCulture);
            }
        }
        
        internal static string WindowsUpdateVersionLabel {
            get {
                return ResourceManager.GetString("WindowsUpdateVersionLabel", resourceCulture);
            }
        }
        
        internal static string WindowsVaultUnreadable {
            get {
                return ResourceManager.GetString("WindowsVaultUnreadable", resourceCulture);
            }
        }
        
        internal static string WindowsVersionNotSupportedForPlan {
            get {
                return ResourceManager.GetString("WindowsVersionNotSupportedForPlan", resourceCulture);
            }
        }
    }
}
