using System;
using System.Globalization;
using System.Resources;

namespace Paprika.Localization
{
    /// <summary>
    /// Interface texts of the main window and the screens, read by name from this assembly's
    /// resources (Strings.resx and its per-culture satellites) in the current UI culture; a name with
    /// no text gives null.
    /// </summary>
    public class Strings
    {
        private static readonly ResourceManager resourceManager = new ResourceManager(typeof(Strings));

        internal static string Get(string name) => resourceManager.GetString(name, CultureInfo.CurrentUICulture);

        public static string rEo => Get(nameof(rEo));
        public static string rCu => Get(nameof(rCu));
        public static string rCv => Get(nameof(rCv));
        public static string rFj => Get(nameof(rFj));
        public static string rGz => Get(nameof(rGz));
        public static string rHp => Get(nameof(rHp));
        public static string rMw => Get(nameof(rMw));

        // Texts of the timer dialog (Paprika.Windows.Timers.TimerDialog).
        public static string Timer => Get(nameof(Timer));
        public static string Hr => Get(nameof(Hr));
        public static string Min => Get(nameof(Min));
        public static string Sec => Get(nameof(Sec));
        public static string PauseTimer => Get(nameof(PauseTimer));
        public static string ResumeTimer => Get(nameof(ResumeTimer));
        public static string Start => Get(nameof(Start));
        public static string Done => Get(nameof(Done));
        public static string Delete => Get(nameof(Delete));
        public static string Cancel => Get(nameof(Cancel));
        public static string EditTimer => Get(nameof(EditTimer));
        public static string AddTimer => Get(nameof(AddTimer));

        // Texts of the other version's screens and models (src/Paprika), which also read them under
        // the names AppStrings, strings, s, HelpersLoc, InformationLoc, FormatsLoc, SettingsLoc, Texts,
        // LocalizationStrings and Properties.Resources.
        public static string AccountEmail => Get(nameof(AccountEmail));
        public static string AccountPassword => Get(nameof(AccountPassword));
        public static string Actions => Get(nameof(Actions));
        public static string Add => Get(nameof(Add));
        public static string AddAllItemsToGroceryList => Get(nameof(AddAllItemsToGroceryList));
        public static string AddBookmark => Get(nameof(AddBookmark));
        public static string AddFormat2 => Get(nameof(AddFormat2));
        public static string AddItem => Get(nameof(AddItem));
        public static string AddMeal => Get(nameof(AddMeal));
        public static string AddPhoto => Get(nameof(AddPhoto));
        public static string AddRecipe => Get(nameof(AddRecipe));
        public static string AddToGroceryList => Get(nameof(AddToGroceryList));
        public static string AddToHome => Get(nameof(AddToHome));
        public static string AddXItemsToGroceryList => Get(nameof(AddXItemsToGroceryList));
        public static string Aisle => Get(nameof(Aisle));
        public static string AisleUid => Get(nameof(AisleUid));
        public static string AlertIllegalPath => Get(nameof(AlertIllegalPath));
        public static string AllCategories => Get(nameof(AllCategories));
        public static string Alphabetical => Get(nameof(Alphabetical));
        public static string AlsoAvailableOn => Get(nameof(AlsoAvailableOn));
        public static string AnyCategory => Get(nameof(AnyCategory));
        public static string AppName => Get(nameof(AppName));
        public static string AutomaticallyDetect => Get(nameof(AutomaticallyDetect));
        public static string a_LabelOneRecipe => Get(nameof(a_LabelOneRecipe));
        public static string Back => Get(nameof(Back));
        public static string BackToPantry => Get(nameof(BackToPantry));
        public static string BackupLogoutSuccess => Get(nameof(BackupLogoutSuccess));
        public static string BackupTitle => Get(nameof(BackupTitle));
        public static string BlankSheet => Get(nameof(BlankSheet));
        public static string Bold => Get(nameof(Bold));
        public static string Bought => Get(nameof(Bought));
        public static string CancelSearch => Get(nameof(CancelSearch));
        public static string ChooseDayIngredientsMenu => Get(nameof(ChooseDayIngredientsMenu));
        public static string ChooseMenu => Get(nameof(ChooseMenu));
        public static string ChooseMonthIngredientsMenu => Get(nameof(ChooseMonthIngredientsMenu));
        public static string ChooseRecipe => Get(nameof(ChooseRecipe));
        public static string ChooseSelectedIngredientsMenu => Get(nameof(ChooseSelectedIngredientsMenu));
        public static string ChooseWeekIngredientsMenu => Get(nameof(ChooseWeekIngredientsMenu));
        public static string ClearCheckedItems => Get(nameof(ClearCheckedItems));
        public static string ClearGroceryList => Get(nameof(ClearGroceryList));
        public static string ClearGroceryListMessage => Get(nameof(ClearGroceryListMessage));
        public static string ClickAddPhotoButton => Get(nameof(ClickAddPhotoButton));
        public static string Close => Get(nameof(Close));
        public static string CloudLoginEmailMissing => Get(nameof(CloudLoginEmailMissing));
        public static string CloudLoginPasswordMissing => Get(nameof(CloudLoginPasswordMissing));
        public static string CloudLoginSuccess => Get(nameof(CloudLoginSuccess));
        public static string ContextMenu_CopyImage => Get(nameof(ContextMenu_CopyImage));
        public static string ContextMenu_SaveImageAs => Get(nameof(ContextMenu_SaveImageAs));
        public static string ContextMenu_UseAsRecipePhoto => Get(nameof(ContextMenu_UseAsRecipePhoto));
        public static string Continue => Get(nameof(Continue));
        public static string Converted => Get(nameof(Converted));
        public static string CopyRecipes => Get(nameof(CopyRecipes));
        public static string CouldntDetectFormat => Get(nameof(CouldntDetectFormat));
        public static string CredentialSwitchRequired => Get(nameof(CredentialSwitchRequired));
        public static string Day => Get(nameof(Day));
        public static string DeleteGroceryItem => Get(nameof(DeleteGroceryItem));
        public static string DeleteGroceryItemNotification => Get(nameof(DeleteGroceryItemNotification));
        public static string DemoUserWarning => Get(nameof(DemoUserWarning));
        public static string Discard => Get(nameof(Discard));
        public static string discard_changes => Get(nameof(discard_changes));
        public static string Download => Get(nameof(Download));
        public static string DownloadFailure => Get(nameof(DownloadFailure));
        public static string Downloading => Get(nameof(Downloading));
        public static string DownloadPhoto => Get(nameof(DownloadPhoto));
        public static string Duplicate => Get(nameof(Duplicate));
        public static string Easy => Get(nameof(Easy));
        public static string EasyDifficulty => Get(nameof(EasyDifficulty));
        public static string Edit => Get(nameof(Edit));
        public static string EditBookmarks => Get(nameof(EditBookmarks));
        public static string EditItem => Get(nameof(EditItem));
        public static string EditMeal => Get(nameof(EditMeal));
        public static string Email => Get(nameof(Email));
        public static string EmailMealsSubject => Get(nameof(EmailMealsSubject));
        public static string EmailPanel => Get(nameof(EmailPanel));
        public static string EmailRecipesBody => Get(nameof(EmailRecipesBody));
        public static string EmailRecipesSubject => Get(nameof(EmailRecipesSubject));
        public static string EmailsDontMatch => Get(nameof(EmailsDontMatch));
        public static string EmptyTrash => Get(nameof(EmptyTrash));
        public static string EmptyTrashMessage => Get(nameof(EmptyTrashMessage));
        public static string Error => Get(nameof(Error));
        public static string ErrorNoInternet => Get(nameof(ErrorNoInternet));
        public static string Error_UnknownImportFormat => Get(nameof(Error_UnknownImportFormat));
        public static string Expired => Get(nameof(Expired));
        public static string Expires => Get(nameof(Expires));
        public static string ExpiresLater => Get(nameof(ExpiresLater));
        public static string ExpiresThisWeek => Get(nameof(ExpiresThisWeek));
        public static string ExpiresToday => Get(nameof(ExpiresToday));
        public static string ExpiresTomorrow => Get(nameof(ExpiresTomorrow));
        public static string Export => Get(nameof(Export));
        public static string FiltersLabel => Get(nameof(FiltersLabel));
        public static string FiveInDecimal => Get(nameof(FiveInDecimal));
        public static string FourInDecimal => Get(nameof(FourInDecimal));
        public static string FromInt_LabelsRecipes => Get(nameof(FromInt_LabelsRecipes));
        public static string fvl => Get(nameof(fvl));
        public static string GetStartedByAddingRecipe => Get(nameof(GetStartedByAddingRecipe));
        public static string Grid => Get(nameof(Grid));
        public static string Groceries => Get(nameof(Groceries));
        public static string GroceryDescription => Get(nameof(GroceryDescription));
        public static string HalfInDecimal => Get(nameof(HalfInDecimal));
        public static string Hard => Get(nameof(Hard));
        public static string HardDifficulty => Get(nameof(HardDifficulty));
        public static string HashCheckFailed => Get(nameof(HashCheckFailed));
        public static string ImageErrorTitle => Get(nameof(ImageErrorTitle));
        public static string ImportProgressDialogMessageFailed => Get(nameof(ImportProgressDialogMessageFailed));
        public static string ImportProgressDialogMessageImported => Get(nameof(ImportProgressDialogMessageImported));
        public static string ImportProgressDialogMessageProcessing => Get(nameof(ImportProgressDialogMessageProcessing));
        public static string ImportProgressDialogMessageProcessingOf => Get(nameof(ImportProgressDialogMessageProcessingOf));
        public static string ImportProgressDialogTitleCanceled => Get(nameof(ImportProgressDialogTitleCanceled));
        public static string ImportProgressDialogTitleFailed => Get(nameof(ImportProgressDialogTitleFailed));
        public static string ImportProgressDialogTitleSucceeded => Get(nameof(ImportProgressDialogTitleSucceeded));
        public static string Ingredient => Get(nameof(Ingredient));
        public static string Insert => Get(nameof(Insert));
        public static string InStock => Get(nameof(InStock));
        public static string Instruction => Get(nameof(Instruction));
        public static string InvalidImageFile => Get(nameof(InvalidImageFile));
        public static string Italic => Get(nameof(Italic));
        public static string LastSynced => Get(nameof(LastSynced));
        public static string LicensedTo => Get(nameof(LicensedTo));
        public static string List => Get(nameof(List));
        public static string ListUid => Get(nameof(ListUid));
        public static string Login => Get(nameof(Login));
        public static string LogOut => Get(nameof(LogOut));
        public static string MailHeader => Get(nameof(MailHeader));
        public static string MailHelp => Get(nameof(MailHelp));
        public static string MailMessage => Get(nameof(MailMessage));
        public static string MailSubject => Get(nameof(MailSubject));
        public static string MarkdownBlockquote => Get(nameof(MarkdownBlockquote));
        public static string MarkdownCode => Get(nameof(MarkdownCode));
        public static string MarkdownNoImagesDescription => Get(nameof(MarkdownNoImagesDescription));
        public static string MarkdownNoImagesTitle => Get(nameof(MarkdownNoImagesTitle));
        public static string MarkdownOrderedList => Get(nameof(MarkdownOrderedList));
        public static string MarkdownUnorderedList => Get(nameof(MarkdownUnorderedList));
        public static string MarkRead => Get(nameof(MarkRead));
        public static string MarkUnread => Get(nameof(MarkUnread));
        public static string Meals => Get(nameof(Meals));
        public static string MealType => Get(nameof(MealType));
        public static string Medium => Get(nameof(Medium));
        public static string MediumDifficulty => Get(nameof(MediumDifficulty));
        public static string Menu => Get(nameof(Menu));
        public static string MenuDayFormat => Get(nameof(MenuDayFormat));
        public static string MenuIsEmpty => Get(nameof(MenuIsEmpty));
        public static string MoveCheckedToPantry => Get(nameof(MoveCheckedToPantry));
        public static string MoveToPantry => Get(nameof(MoveToPantry));
        public static string MoveToPantryList => Get(nameof(MoveToPantryList));
        public static string Never => Get(nameof(Never));
        public static string NewNote => Get(nameof(NewNote));
        public static string Next => Get(nameof(Next));
        public static string NoDate => Get(nameof(NoDate));
        public static string NoExpiration => Get(nameof(NoExpiration));
        public static string NoFileSelected => Get(nameof(NoFileSelected));
        public static string NoMenuSelected => Get(nameof(NoMenuSelected));
        public static string NoMenuSelectedDescription => Get(nameof(NoMenuSelectedDescription));
        public static string None => Get(nameof(None));
        public static string NoneSelectedPlaceholder => Get(nameof(NoneSelectedPlaceholder));
        public static string NoPurchaseDate => Get(nameof(NoPurchaseDate));
        public static string NoRecipes => Get(nameof(NoRecipes));
        public static string NoRecipesFoundDescription => Get(nameof(NoRecipesFoundDescription));
        public static string Note => Get(nameof(Note));
        public static string NotScaled => Get(nameof(NotScaled));
        public static string Ok => Get(nameof(Ok));
        public static string OneInDecimal => Get(nameof(OneInDecimal));
        public static string OpenRecipe => Get(nameof(OpenRecipe));
        public static string OutOfStock => Get(nameof(OutOfStock));
        public static string Overwrite => Get(nameof(Overwrite));
        public static string Pantry => Get(nameof(Pantry));
        public static string PantryEmptyDescription => Get(nameof(PantryEmptyDescription));
        public static string PaprikaCloudSyncUnavailable => Get(nameof(PaprikaCloudSyncUnavailable));
        public static string PasswordResetSuccess => Get(nameof(PasswordResetSuccess));
        public static string PasswordResetTitle => Get(nameof(PasswordResetTitle));
        public static string PasswordsDontMatch => Get(nameof(PasswordsDontMatch));
        public static string PasswordTooShort => Get(nameof(PasswordTooShort));
        public static string Paste => Get(nameof(Paste));
        public static string PhotoDownloadComplete => Get(nameof(PhotoDownloadComplete));
        public static string PhotoDownloadFailed => Get(nameof(PhotoDownloadFailed));
        public static string PhotoDownloadSuccess => Get(nameof(PhotoDownloadSuccess));
        public static string PhotoDownloadTitle => Get(nameof(PhotoDownloadTitle));
        public static string PinchInDecimal => Get(nameof(PinchInDecimal));
        public static string PinRecipe => Get(nameof(PinRecipe));
        public static string PlanAsMainMeal => Get(nameof(PlanAsMainMeal));
        public static string PleaseConfirm => Get(nameof(PleaseConfirm));
        public static string Plural_DeleteBookmarks => Get(nameof(Plural_DeleteBookmarks));
        public static string PremiumFeatureDownloadPhotos => Get(nameof(PremiumFeatureDownloadPhotos));
        public static string PreparingToDownloadPhotos => Get(nameof(PreparingToDownloadPhotos));
        public static string Print => Get(nameof(Print));
        public static string PromptEmail => Get(nameof(PromptEmail));
        public static string PromptPassword => Get(nameof(PromptPassword));
        public static string Purchased => Get(nameof(Purchased));
        public static string PurchasedEarlier => Get(nameof(PurchasedEarlier));
        public static string PurchasedThisWeek => Get(nameof(PurchasedThisWeek));
        public static string PurchasedToday => Get(nameof(PurchasedToday));
        public static string PurchasedYesterday => Get(nameof(PurchasedYesterday));
        public static string Quantity => Get(nameof(Quantity));
        public static string QuestionOverwriteFolder => Get(nameof(QuestionOverwriteFolder));
        public static string QuestionOverwriteRecipe => Get(nameof(QuestionOverwriteRecipe));
        public static string Recipe => Get(nameof(Recipe));
        public static string RecipeLinkHeader => Get(nameof(RecipeLinkHeader));
        public static string RecipeLinkInTrash => Get(nameof(RecipeLinkInTrash));
        public static string RecipeLinkNotFound => Get(nameof(RecipeLinkNotFound));
        public static string Recipes => Get(nameof(Recipes));
        public static string RecipesInTrashCannotBeOpened => Get(nameof(RecipesInTrashCannotBeOpened));
        public static string RestartTheseApplications => Get(nameof(RestartTheseApplications));
        public static string RestoreRecipeFromTrashToEdit => Get(nameof(RestoreRecipeFromTrashToEdit));
        public static string RestoreSelected => Get(nameof(RestoreSelected));
        public static string Save => Get(nameof(Save));
        public static string Scale => Get(nameof(Scale));
        public static string Scaled => Get(nameof(Scaled));
        public static string Search => Get(nameof(Search));
        public static string Send => Get(nameof(Send));
        public static string Settings => Get(nameof(Settings));
        public static string SetUpSync => Get(nameof(SetUpSync));
        public static string Share => Get(nameof(Share));
        public static string SignInToDownloadPhotos => Get(nameof(SignInToDownloadPhotos));
        public static string SignUpSuccess => Get(nameof(SignUpSuccess));
        public static string Singular_DeleteBookmarks => Get(nameof(Singular_DeleteBookmarks));
        public static string SmidgeInDecimal => Get(nameof(SmidgeInDecimal));
        public static string Sort => Get(nameof(Sort));
        public static string Success => Get(nameof(Success));
        public static string SyncFailed => Get(nameof(SyncFailed));
        public static string Syncing => Get(nameof(Syncing));
        public static string SyncingEllipses => Get(nameof(SyncingEllipses));
        public static string SyncNow => Get(nameof(SyncNow));
        public static string ThereAreNoPhotos => Get(nameof(ThereAreNoPhotos));
        public static string ThreeInDecimal => Get(nameof(ThreeInDecimal));
        public static string ToImportSelectFormat => Get(nameof(ToImportSelectFormat));
        public static string TrialVersion => Get(nameof(TrialVersion));
        public static string TwoInDecimal => Get(nameof(TwoInDecimal));
        public static string UncategorizedAisle => Get(nameof(UncategorizedAisle));
        public static string UnlockFullVersion => Get(nameof(UnlockFullVersion));
        public static string Unpin => Get(nameof(Unpin));
        public static string UnpinRecipe => Get(nameof(UnpinRecipe));
        public static string UnrecognizedLicenseKey => Get(nameof(UnrecognizedLicenseKey));
        public static string UnsuccessfulDownload => Get(nameof(UnsuccessfulDownload));
        public static string UnsuccessfulDownloadMessage => Get(nameof(UnsuccessfulDownloadMessage));
        public static string UpdateDescriptionFormat => Get(nameof(UpdateDescriptionFormat));
        public static string VersionFormat => Get(nameof(VersionFormat));
        public static string VisualSettingsChanged => Get(nameof(VisualSettingsChanged));
        public static string XAlertTextSignupEmailNotSame => Get(nameof(XAlertTextSignupEmailNotSame));
        public static string XAlertTextSignupEmailNotSpecified => Get(nameof(XAlertTextSignupEmailNotSpecified));
        public static string XAlertTextSignupPasswordLengthMnimum6 => Get(nameof(XAlertTextSignupPasswordLengthMnimum6));
        public static string XAlertTextSignupPasswordNotSame => Get(nameof(XAlertTextSignupPasswordNotSame));
        public static string XAlertTextSignupPasswordNotSpecified => Get(nameof(XAlertTextSignupPasswordNotSpecified));
        public static string XMessageCaptionAccountCreatedOk => Get(nameof(XMessageCaptionAccountCreatedOk));
        public static string XMessageExportExportComplete => Get(nameof(XMessageExportExportComplete));
        public static string XMessageExportExportError => Get(nameof(XMessageExportExportError));
        public static string XMessageExportExportProgress => Get(nameof(XMessageExportExportProgress));
        public static string XMessageExportFileExported => Get(nameof(XMessageExportFileExported));
        public static string XMessageExportProgress => Get(nameof(XMessageExportProgress));
        public static string XMessageTextSignupOk => Get(nameof(XMessageTextSignupOk));
        public static string Yes => Get(nameof(Yes));

        /// <summary>
        /// The text named by key; a key with no text is shown as it is (a stored value such as a
        /// difficulty).
        /// </summary>
        public static string Localize(string key) => key == null ? null : Get(key) ?? key;

        /// <summary>The text of a stored difficulty (see <see cref="Localize"/>).</summary>
        public static string GetDifficulty(string difficulty) => Localize(difficulty);

        /// <summary>
        /// The difficulty (Easy, Medium or Hard) whose text is given; a text of none of them stays as
        /// it is.
        /// </summary>
        public static string GetReverseDifficulty(string text) =>
            Array.Find(new[] { nameof(Easy), nameof(Medium), nameof(Hard) }, name => Get(name) == text) ?? text;
    }

    /// <summary>
    /// Accessible names of the sign-in window's buttons, from the same resources as <see cref="Strings"/>.
    /// </summary>
    public class Lang
    {
        public static string btn_free_trial => Strings.Get(nameof(btn_free_trial));
        public static string btn_enter_key => Strings.Get(nameof(btn_enter_key));
        public static string btn_exchange => Strings.Get(nameof(btn_exchange));
    }
}
