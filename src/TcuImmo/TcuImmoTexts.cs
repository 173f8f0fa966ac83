/*
 * Supplies the fixed English text for the TCU immobilizer service screen and turns server reply
 * codes and loosely typed decision data into display strings and row records. Code lookup goes
 * through MessageFor, which checks the page table, then the server table, then a caller fallback,
 * then the raw code. ErrorText, FailureNote and AccessSummary all build on that lookup. The
 * decision helpers walk nested objects through TcuJs accessors, turn absent values into "-", and
 * clip shown values to 400 characters. All members are static, and the only shared state is the
 * read-only tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElreRo.Desktop.TcuImmo;

public static class TcuImmoTexts
{
	/// <summary>
	/// ServiceSummary repeats this version text literally, so changing the version means editing
	/// both constants.
	/// </summary>
	public const string ServiceVersion = "2.5.16";
	public const string ServiceLastUpdate = "2026-10-03";
	public const string ServiceSummary = "TCU IMMO Service v2.5.16";
	public const string Breadcrumb = "ECU Services  ›  TCU IMMO";
	public const string Title = "TCU IMMO SERVICES";
	public const string Subtitle =
		"Professional transmission control unit solutions for immobilizer data, supported file workflows, cloning, adaptation and secure data transfer.";
	public const string Hint =
		"Select the TCU type, upload the required files, then press Analyze IMMO Data. The result will appear automatically when the analysis is complete.";
	public const string ProfileLabel = "TCU Profile";
	public const string ProfilePlaceholder = "Select TCU profile";
	public const string UnitLabel = "TCU Type / Unit";
	public const string UnitPlaceholder = "Select TCU type";
	public const string OptionPlaceholder = "Select option";
	/// <summary>
	/// The leading space lets this be appended straight onto a label with no separator.
	/// </summary>
	public const string ComingSoonSuffix = " - Coming soon";
	public const string ComingSoonText = "This service is not available yet.";
	public const string ResultBadge = "TCU SERVICE RESULT";
	public const string AccessTitle = "SERVICE ACCESS";
	public const string LastUpdateTitle = "LAST UPDATE";
	public const string NoFileSelected = "No file selected";
	public const string Waiting = "Waiting";
	public const string InputPanel = "INPUT FILE";
	public const string InputPill = "INPUT";
	public const string ImmoPanel = "IMMO DATA";
	public const string ImmoPill = "VIN / CS / MAC";
	public const string SourcePanel = "SOURCE";
	public const string TargetPanel = "TARGET";
	public const string FillOutText = "Please fill out this field.";
	public const string SelectFileText = "Please select a file.";
	public const string PatternText = "Please match the requested format.";
	public const string EmptyFileText = "The uploaded file is empty.";
	public const string AnalyzeLabel = "Analyze IMMO Data";
	public const string RetryLabel = "Retry analysis";
	public const string ResumeLabel = "Resume analysis";
	public const string DownloadJsonLabel = "Download IMMO DATA JSON";
	public const string DownloadEepromLabel = "Download Modified EEPROM";
	public const string ContinueAnywayTitle = "Continue anyway";
	public const string ContinueAnywayText =
		"I understand the validation warning and want to continue with these files.";
	public const string ContinueLabel = "Continue";
	public const string UseDetectedLabel = "Use detected TCU";
	public const string ReadOnlyLabel = "Continue read-only";
	/// <summary>
	/// The trailing space separates the prefix from whatever text is appended after it.
	/// </summary>
	public const string ReplacePrefix = "Replace ";
	public const string SeparateLabel = "Separate file analysis";
	public const string SeparateTip = "This option is not available for this request.";
	public const string CancelLabel = "Cancel";
	public const string GetTokensLabel = "Get tokens";
	public const string RenewLabel = "Renew subscription";
	public const string NotCheckedBadge = "Not checked";
	public const string NotCheckedSummary = "Select a TCU type and operation to check service access.";
	public const string CheckingBadge = "Checking";
	public const string CheckingSummary = "Checking your account access...";
	public const string AllowedBadge = "ALLOWED";
	public const string DeniedBadge = "DENIED";
	public const string SessionSignedIn = "session: signed in";
	public const string ReadyToAnalyze = "Ready to analyze";
	public const string SelectProfileUnitOperation = "Select a TCU profile, unit and operation.";
	public const string SelectProfileUnit = "Select a TCU profile and unit.";
	public const string SelectToBegin = "Select the TCU type, operation and required files to begin.";
	public const string SelectTypeFirst = "Select a TCU type first";
	public const string SelectOperationFirst = "Select an operation first";
	public const string RetryUnavailableTitle = "Retry unavailable";
	public const string RetryUnavailableNote = "The retry authorization is no longer available.";
	public const string PreparingRetryTitle = "Preparing retry...";
	public const string PreparingRetryNote = "Creating a new analysis attempt and uploading the selected files again.";
	public const string ValidatingTitle = "Validating files...";
	public const string ValidatingNote = "Checking file integrity, compatibility and TCU identification.";
	public const string UploadingProgress = "Uploading files...";
	public const string AccessDeniedTitle = "Access denied";
	public const string AccessNotSatisfied = "Access requirements are not satisfied.";
	public const string RequestFailedTitle = "Request could not be completed";
	public const string RequestFailed = "Request failed.";
	public const string FilesValidated = "Files validated";
	public const string FilesValidatedOverride = "Files validated - Continue anyway accepted";
	public const string ValidationAttention = "File validation requires attention";
	public const string OverrideNote =
		"Validation warning was accepted manually. The same condition will be checked again before processing.";
	public const string ReadyNote = "Files are compatible and ready for analysis.";
	public const string ResumingTitle = "Resuming analysis...";
	public const string StartingTitle = "Starting analysis...";
	public const string ResumingNote = "Checking the existing analysis attempt. No new job will be created.";
	public const string StartingNote = "Your request is being prepared securely. Please wait.";
	public const string StartedTitle = "Analysis started";
	public const string StartedFallback = "Analysis started successfully.";
	public const string PendingTitle = "Processing status pending";
	public const string RecoveryTitle = "Analysis recovery available";
	public const string RecoveryPreparingNote =
		"The previous dispatch attempt was interrupted before confirmation. Resume analysis will continue the same attempt and will not create a new job identity.";
	public const string RecoveryUncertainNote =
		"The previous dispatch attempt has an uncertain delivery state. Resume analysis will continue the same attempt and will not create a new job identity.";
	public const string ProcessingUpdate = "Processing update";
	public const string CancellingTitle = "Cancelling...";
	public const string UpdatingTitle = "Updating request...";
	public const string CancelledTitle = "Request cancelled";
	public const string CancelledNote = "The current request was cancelled.";
	public const string ResultUnavailableTitle = "Result unavailable";
	public const string ResultUnavailableNote = "The completed operation could not be verified.";
	public const string EepromUnavailable = "Modified EEPROM is not available.";
	public const string EepromPreparing = "Preparing modified EEPROM download...";
	public const string EepromFailed = "Modified EEPROM download failed.";
	public const string EepromEmpty = "Downloaded EEPROM file is empty.";
	public const string EepromSizeFailed = "Downloaded EEPROM size verification failed.";
	public const string EepromShaFailed = "Downloaded EEPROM checksum verification failed.";
	public const string EepromDone = "Modified EEPROM downloaded successfully.";
	public const string SaveFailed = "The file could not be saved.";
	/// <summary>
	/// The trailing space matters because FailureNote appends the remaining-attempts sentence
	/// directly after this prefix.
	/// </summary>
	public const string RetryNotePrefix =
		"The operation could not be completed. You can retry the analysis. ";
	public const string RetryLimitNote =
		"The operation could not be completed. The maximum retry attempts have been reached. Please contact support.";
	public const string RetryNotAvailableNote =
		"The operation could not be completed. Retry is not available for this attempt. Please start a new analysis or contact support.";
	public const string NetworkText = "Network request failed.";
	public const string UploadNetworkText = "Upload connection failed.";
	public const string InvalidReplyText = "The service returned an invalid response.";
	public const string FileChangedText = "A selected file changed or is no longer available. Select it again.";
	public const string UnavailableText = "This service is temporarily unavailable. Please try again later.";

	public const string UnitInformation = "Unit information";
	public const string ImmoData = "IMMO data";
	public const string ModifiedImmoData = "Modified IMMO data";
	public const string CloneCompleted = "Clone Data Completed";
	public const string SupportMessage = "Keep this reference if you need technical support";
	public const string PoweredBy = "ELRERO TCU IMMO SERVICE";

	/// <summary>
	/// These are static readonly rather than const because TimeSpan cannot be a compile-time
	/// constant. This value is 2.2 seconds.
	/// </summary>
	public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(2200);
	public static readonly TimeSpan AccessCheckDelay = TimeSpan.FromMilliseconds(180);

	/// <summary>
	/// Keys are matched ordinally, so codes must arrive in exact upper case. This table is
	/// consulted before ServerMessages, so a code present in both resolves to the text here.
	/// Because the initializer uses indexer assignment, a repeated key silently overwrites the
	/// earlier entry instead of throwing.
	/// </summary>
	private static readonly Dictionary<string, string> PageMessages = new(StringComparer.Ordinal)
	{
		["ACCESS_ALLOWED"] = "Access requirements are satisfied.",
		["LOGIN_REQUIRED"] = "Login is required for this service.",
		["ACCOUNT_DISABLED"] = "The customer account is not active.",
		["ACCOUNT_NOT_APPROVED"] = "The customer account is not approved for this service.",
		["ACCOUNT_APPROVAL_SOURCE_UNAVAILABLE"] = "Account verification is temporarily unavailable.",
		["SUBSCRIPTION_REQUIRED"] = "An active subscription is required.",
		["SUBSCRIPTION_EXPIRED"] = "The subscription has expired.",
		["SUBSCRIPTION_SOURCE_UNAVAILABLE"] = "Subscription verification is temporarily unavailable.",
		["TOKEN_SOURCE_UNAVAILABLE"] = "Token verification is temporarily unavailable.",
		["ENTITLEMENT_SOURCES_UNAVAILABLE"] = "Account access verification is temporarily unavailable.",
		["INSUFFICIENT_TOKENS"] = "The account does not have enough tokens.",
		["ACCESS_REQUIREMENTS_NOT_MET"] = "Subscription or token requirements are not satisfied.",
		["DAILY_LIMIT_EXCEEDED"] = "The daily usage limit has been reached.",
		["TCU_SERVICE_RUNTIME_CONFIG_MISSING"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_DAILY_USAGE_STORAGE_MISSING"] = "Usage verification is temporarily unavailable.",
		["TCU_DAILY_USAGE_STORAGE_INVALID"] = "Usage verification is temporarily unavailable.",
		["SERVICE_DISABLED"] = "This service is disabled.",
		["SERVICE_COMING_SOON"] = "This service is not available yet.",
		["TCU_PREFLIGHT_READY"] = "Files validated successfully. Analysis can begin.",
		["TCU_PREFLIGHT_READY_WITH_OVERRIDE"] = "Validation warning accepted. Analysis can begin.",
		["TCU_PREFLIGHT_OVERRIDE_NOT_ALLOWED"] = "This validation condition cannot be overridden.",
		["TCU_PREFLIGHT_OVERRIDE_STALE"] = "The validation condition changed. Review the files again.",
		["TCU_CLONE_SOURCE_PAIR_UNVERIFIED"] = "The SOURCE Flash and EEPROM could not be fully verified as one pair.",
		["TCU_CLONE_TARGET_PAIR_UNVERIFIED"] = "The TARGET Flash and EEPROM could not be fully verified as one pair.",
		["TCU_CLONE_COMPATIBILITY_UNVERIFIED"] = "SOURCE and TARGET compatibility could not be fully confirmed.",
		["TCU_CLONE_INCOMPATIBLE"] = "SOURCE and TARGET are not compatible for this clone operation.",
		["TCU_FILE_UNIT_MISMATCH"] = "The uploaded file appears to belong to a different TCU family/unit than the selected unit.",
		["TCU_FILE_PAIR_MISMATCH"] = "The uploaded files are not a compatible pair.",
		["TCU_FILE_ROLE_MISMATCH"] = "One uploaded file does not match the selected EEPROM / Flash role.",
		["TCU_FILE_GENERATION_MISMATCH"] = "The binary layout conflicts with the detected TCU generation.",
		["TCU_FILE_UNSUPPORTED"] = "The uploaded binary layout or size is not supported for this TCU role.",
		["TCU_FILE_PAIR_UNVERIFIED"] = "The files could not be verified as a safe pair for this write operation.",
		["TCU_FILE_IDENTITY_UNVERIFIED"] = "The file identity could not be verified with enough confidence.",
		["TCU_AMBIGUOUS_IDENTITY"] = "More than one TCU identity is plausible. Manual correction is required.",
		["TCU_REQUIRED_FILE_MISSING"] = "A required file is missing.",
		["TCU_FILE_INVALID_OR_BLANK"] = "The uploaded dump looks empty, erased or invalid.",
		["TCU_FILE_TOO_LARGE"] = "The uploaded file exceeds the server limit.",
		["TCU_FILE_EMPTY"] = "The uploaded file is empty.",
		["TCU_UPLOAD_PARTIAL"] = "The upload was interrupted before the file was fully received.",
		["TCU_UPLOAD_FAILED"] = "The server did not receive the uploaded file correctly.",
		["ACCESS_NONCE_REQUIRED"] = "Access must be checked again before uploading files.",
		["TCU_ACCOUNT_SESSION_ERROR"] = "The account session could not be resolved.",
		["TCU_DISPATCH_DISABLED"] = "Processing is temporarily unavailable. Please try again later.",
		["TCU_PREFLIGHT_NOT_READY"] = "The files must pass validation before analysis can begin.",
		["TCU_PREFLIGHT_CONFIG_CHANGED"] = "TCU configuration changed after validation. Validate the files again.",
		["TCU_STAGED_FILE_CHANGED"] = "A staged file changed after validation. Validate the files again.",
		["TCU_DAILY_LIMIT_EXCEEDED_AT_DISPATCH"] = "The daily usage limit has been reached.",
		["TCU_TOKEN_RESERVATION_FAILED"] = "The token reservation could not be created.",
		["TCU_ML350_REJECTED"] = "The analysis could not be started. Please review the request and try again.",
		["TCU_ML350_TRANSPORT_UNCERTAIN"] = "Processing status could not be confirmed. Please wait a moment and try again.",
		["TCU_JOB_DISPATCHED"] = "Analysis started successfully.",
		["TCU_IMMEDIATE_SETTLEMENT_PENDING"] = "Analysis started successfully. Account update is being finalized."
	};

	/// <summary>
	/// Reply codes checked only after PageMessages misses. Many distinct codes share one generic
	/// "temporarily unavailable" text, so the specific code is not visible in the returned message.
	/// </summary>
	private static readonly Dictionary<string, string> ServerMessages = new(StringComparer.Ordinal)
	{
		["INVALID_REQUEST"] = "service, profile_key and unit_key are required.",
		["METHOD_NOT_ALLOWED"] = "POST required",
		["DETECTED_UNIT_NOT_CONFIGURED"] = "Detected unit has no enabled profile mapping.",
		["DETECTED_UNIT_REQUIRED"] = "Detected unit could not be resolved uniquely.",
		["PREFLIGHT_ACTION_NOT_ALLOWED"] = "Action is not permitted for the current decision.",
		["PREFLIGHT_ACTION_REQUIRES_UPLOAD"] = "Replace the indicated file before continuing.",
		["PREFLIGHT_NOT_FOUND_OR_EXPIRED"] = "Preflight session is unavailable.",
		["READONLY_OPERATION_NOT_CONFIGURED"] = "Detected unit has no read-only workflow.",
		["TCU_REQUIRED_FIELD_MISSING"] = "A required field is missing.",
		["TCU_INVALID_FILE_ROLE"] = "File role is not part of this workflow.",
		["TCU_DISPATCH_INTERNAL_ERROR"] = "Final dispatch could not be completed.",
		["TCU_MANIFEST_STORED_JSON_INVALID"] = "The frozen dispatch manifest is invalid.",
		["TCU_UPLOAD_SERVER_ERROR"] = "The server could not store the uploaded file.",
		["TCU_MANIFEST_SECRET_MISSING"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_CALLBACK_SECRET_MISSING"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_DAILY_USAGE_CLAIM_STORAGE_MISSING"] = "Usage verification is temporarily unavailable.",
		["TCU_REPLAY_WALLET_RESERVATION_INVALID"] = "The existing token reservation is no longer valid for this dispatch attempt.",
		["TCU_REPLAY_QUOTA_RESERVATION_INVALID"] = "The existing daily-usage reservation is no longer valid for this dispatch attempt.",
		["TCU_RETRY_TICKET_INVALID"] = "The retry authorization is invalid or expired.",
		["TCU_RETRY_LIMIT_REACHED"] = "The maximum retry limit has been reached.",
		["TCU_RETRY_PARENT_INVALID"] = "The previous failed analysis cannot be used for retry.",
		["TCU_RETRY_ALREADY_USED"] = "This failed analysis has already been retried.",
		["TCU_RETRY_SOURCE_EXPIRED"] = "The retry source is no longer available.",
		["TCU_RETRY_STATE_WRITE_FAILED"] = "The server could not safely create retry state.",
		["TCU_RESULT_NOT_AVAILABLE"] = "A successful result is not available.",
		["TCU_RESULT_ARTIFACT_NOT_AVAILABLE"] = "This result does not contain a downloadable artifact.",
		["TCU_RESULT_ARTIFACT_ROLE_INVALID"] = "The requested result artifact is invalid.",
		["TCU_RESULT_DOWNLOAD_ERROR"] = "The result file could not be downloaded.",
		["TCU_CATALOG_DIRECTORY_UNAVAILABLE"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_CATALOG_STATUS_UNAVAILABLE"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_FORM_CONFIG_MISSING"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_UNIT_CONFIG_MISSING"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_CONFIG_JSON_INVALID"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_RUNTIME_BOOTSTRAP_UNAVAILABLE"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_RUNTIME_CONFIG_UNAVAILABLE"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_RUNTIME_CONFIG_INVALID"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_ADMISSION_MODEL_LOAD_ERROR"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_ADMISSION_DATABASE_ERROR"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_ADMISSION_INTERNAL_ERROR"] = "Admission check could not be completed.",
		["TCU_PREFLIGHT_INTERNAL_ERROR"] = "Preflight could not be completed.",
		["TCU_PROFILE_NOT_FOUND"] = "TCU request rejected by trusted configuration.",
		["TCU_PROFILE_NOT_ENABLED"] = "TCU request rejected by trusted configuration.",
		["TCU_UNIT_NOT_FOUND"] = "TCU request rejected by trusted configuration.",
		["TCU_UNIT_NOT_ENABLED"] = "TCU request rejected by trusted configuration.",
		["TCU_UNIT_PROFILE_MISMATCH"] = "TCU request rejected by trusted configuration.",
		["TCU_OPERATION_NOT_SUPPORTED"] = "TCU request rejected by trusted configuration.",
		["TCU_CLIENT_UNAUTHORIZED"] = "Login is required for this service.",
		["TCU_CLIENT_NOT_OPEN"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_CLIENT_OFF"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_CLIENT_NOT_INSTALLED"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_CLIENT_CONFIG_INVALID"] = "This service is temporarily unavailable. Please try again later.",
		["TCU_CLIENT_INTERNAL_ERROR"] = "The request could not be completed.",
		["TCU_CLIENT_NOT_FOUND"] = "The request could not be completed."
	};

	/// <summary>
	/// Raw codes containing any of these names, ignoring case, are never echoed to the user by
	/// MessageFor.
	/// </summary>
	private static readonly string[] ServerSideNames = { "VPS", "ML350", "OPENCART" };

	/// <summary>
	/// Resolution order is page table, server table, non-empty fallback, then the raw code. A code
	/// that is empty or mentions a server-side name gives "Unknown response" instead. For example,
	/// "FOO" returns "FOO", "x_vps_down" returns "Unknown response" because it contains "VPS", and
	/// null with no fallback also returns "Unknown response".
	/// </summary>
	public static string MessageFor(string? code, string? fallback = null)
	{
		// Dictionary lookups throw on a null key, so null is turned into an empty string first.
		// The empty string matches neither table.
		code ??= string.Empty;
		if (PageMessages.TryGetValue(code, out var page)) return page;
		if (ServerMessages.TryGetValue(code, out var server)) return server;
		// An empty fallback counts as no fallback, so it falls through to the raw-code check.
		if (!string.IsNullOrEmpty(fallback)) return fallback;
		// Echoing the code itself is the last resort and applies only when the code is non-empty
		// and free of every listed server-side name.
		if (code.Length > 0 && !ServerSideNames.Any(n => code.Contains(n, StringComparison.OrdinalIgnoreCase)))
			return code;
		return "Unknown response";
	}

	/// <summary>
	/// The argument must not be null, because ContainsKey throws on a null key. A code reported as
	/// having text still resolves to that text in MessageFor, whatever fallback is given.
	/// </summary>
	public static bool HasText(string code) => PageMessages.ContainsKey(code) || ServerMessages.ContainsKey(code);

	/// <summary>
	/// Transport-level outcomes map to fixed texts and ignore reply.Code. Every other outcome goes
	/// through MessageFor. The upload flag only changes the Network and TimedOut wording.
	/// </summary>
	public static string ErrorText(TcuImmoReply reply, bool upload = false)
	{
		ArgumentNullException.ThrowIfNull(reply);
		// For an empty code the lookup uses "REQUEST_FAILED", which is in neither table.
		// MessageFor then returns the RequestFailed fallback, "Request failed.".
		return reply.Outcome switch
		{
			TcuImmoOutcome.SignInRequired => PageMessages["LOGIN_REQUIRED"],
			TcuImmoOutcome.NotOpen or TcuImmoOutcome.RouteOff => UnavailableText,
			TcuImmoOutcome.Network or TcuImmoOutcome.TimedOut => upload ? UploadNetworkText : NetworkText,
			TcuImmoOutcome.FileChanged => FileChangedText,
			TcuImmoOutcome.BadReply => InvalidReplyText,
			_ => MessageFor(reply.Code.Length > 0 ? reply.Code : "REQUEST_FAILED", RequestFailed)
		};
	}

	/// <summary>The operation picker's label for an operation key; an unknown key shows as it is.</summary>
	public static string OperationLabel(string operation) => operation switch
	{
		"get_immo_data" => "Get IMMO data",
		"edit_immo_data" => "Edit IMMO data",
		"clone_transfer" => "Clone / Transfer",
		_ => operation
	};

	/// <summary>
	/// A null or unrecognised operation falls to the generic default title.
	/// </summary>
	public static string SuccessTitle(string? operation) => operation switch
	{
		"clone_transfer" => CloneCompleted,
		"edit_immo_data" => "Edit Data Completed",
		"get_immo_data" => "Analysis Completed",
		_ => "Operation Completed"
	};

	/// <summary>
	/// Only the clone and edit notes point to an EEPROM download; extraction and the default do
	/// not.
	/// </summary>
	public static string SuccessNote(string? operation) => operation switch
	{
		"clone_transfer" => "Clone transfer completed successfully. Download the modified EEPROM below.",
		"edit_immo_data" => "IMMO data modification completed successfully. Download the modified EEPROM below.",
		"get_immo_data" => "IMMO data extraction completed successfully.",
		_ => "Operation completed successfully."
	};

	/// <summary>
	/// With retry allowed, the note counts the remaining attempts and uses the singular only for
	/// exactly one. For example, Remaining 1 ends in "1 retry attempt remaining." and Remaining 3
	/// ends in "3 retry attempts remaining.". Otherwise the retry code picks between the
	/// contact-support note and the start-new-analysis note.
	/// </summary>
	public static string FailureNote(TcuImmoRetry retry, bool retryAllowed)
	{
		ArgumentNullException.ThrowIfNull(retry);
		// Remaining is not range-checked here, so a value of 0 with retry allowed still produces
		// "0 retry attempts remaining.".
		if (retryAllowed)
			return RetryNotePrefix + TcuJs.Number(retry.Remaining) + " retry attempt" +
				(retry.Remaining == 1 ? string.Empty : "s") + " remaining.";
		// Only these two codes count as exhausted retries. Every other code, including an empty
		// one, gets the not-available note.
		return retry.Code is "TCU_RETRY_LIMIT_REACHED" or "TCU_RETRY_ALREADY_USED"
			? RetryLimitNote
			: RetryNotAvailableNote;
	}

	/// <summary>
	/// The token sentence is added only when access is allowed and BillingTokens has a value. For
	/// example, code ACCESS_ALLOWED with 2 tokens gives "Access requirements are satisfied. Token
	/// requirement: 2 (not reserved).". A denied result never shows tokens.
	/// </summary>
	public static string AccessSummary(TcuImmoAccess access)
	{
		ArgumentNullException.ThrowIfNull(access);
		return MessageFor(access.Code) + (access.Allowed && access.BillingTokens is { } tokens
			? " Token requirement: " + TcuJs.Number(tokens) + " (not reserved)."
			: string.Empty);
	}

	/// <summary>
	/// A denial always wins over any access path. An allowed result shows the server's AccessPath
	/// text when it is non-empty, and the generic ALLOWED badge otherwise.
	/// </summary>
	public static string AccessBadge(TcuImmoAccess access)
	{
		ArgumentNullException.ThrowIfNull(access);
		if (!access.Allowed) return DeniedBadge;
		return access.AccessPath.Length > 0 ? access.AccessPath : AllowedBadge;
	}

	/// <summary>
	/// Turns server action keys into button labels in first-seen order. Known keys get fixed labels
	/// and "login" is dropped. Any other key has underscores replaced by spaces, so
	/// "contact_support" becomes "contact support".
	/// </summary>
	public static IReadOnlyList<string> AccessActions(TcuImmoAccess access)
	{
		ArgumentNullException.ThrowIfNull(access);
		var values = new List<string>();
		foreach (var action in access.AllowedActions)
		{
			var item = action switch
			{
				"renew_subscription" => RenewLabel,
				"purchase_tokens" => GetTokensLabel,
				"login" => null,
				_ => action.Replace('_', ' ')
			};
			// Duplicates are skipped after mapping, so two keys that map to the same label yield
			// one entry.
			if (item is not null && !values.Contains(item)) values.Add(item);
		}
		return values;
	}

	/// <summary>
	/// Picks the largest unit whose power of 1024 fits the value, capped at GB. Bytes are shown
	/// without decimals and larger units with two. For example, 1536 gives log base 1024 of about
	/// 1.06, index 1, and "1.50 KB". A value of 2·1024⁴ would give index 4, clamped to 3, and
	/// "2048.00 GB".
	/// </summary>
	public static string FormatBytes(object? bytes)
	{
		// A value that TcuJs.Truthy rejects is replaced by 0 before conversion, and zero or NaN
		// then short-circuits to "0 B".
		var value = TcuJs.ToNumber(TcuJs.Truthy(bytes) ? bytes : 0d);
		if (value == 0 || double.IsNaN(value)) return "0 B";
		string[] units = { "B", "KB", "MB", "GB" };
		var index = (int)Math.Min(Math.Floor(Math.Log(value) / Math.Log(1024)), units.Length - 1);
		// Values between 0 and 1 give a negative logarithm, so the index is pulled back to 0 and
		// they stay in bytes.
		if (index < 0) index = 0;
		var number = value / Math.Pow(1024, index);
		return number.ToString(index == 0 ? "F0" : "F2", System.Globalization.CultureInfo.InvariantCulture) +
			" " + units[index];
	}

	/// <summary>
	/// Regroups a hex string into upper-case blocks of groupSize, separated by single spaces. Any
	/// other input is returned only trimmed. For example, "ab cd ef 01" gives "AB CD EF 01" with
	/// size 2 and "ABCD EF01" with size 4, but is returned as is with size 3, because 8 digits do
	/// not divide by 3. A groupSize of 0 would divide by zero, which Decoded avoids by passing only
	/// positive sizes.
	/// </summary>
	public static string FormatHexGroups(string? value, int groupSize)
	{
		var trimmed = TcuJs.TrimJs(value ?? string.Empty);
		if (trimmed.Length == 0) return trimmed;
		var hex = new string(trimmed.Where(Uri.IsHexDigit).ToArray());
		var meaningful = new string(trimmed.Where(c => !TcuJs.IsSpace(c)).ToArray());
		// The hex-digit count equals the non-space count only when every non-space character is a
		// hex digit. Any other character, such as a colon or a letter beyond F, keeps the original
		// text.
		if (hex.Length == 0 || hex.Length != meaningful.Length) return trimmed;
		if (hex.Length % groupSize != 0) return trimmed;
		var groups = new List<string>();
		for (var offset = 0; offset < hex.Length; offset += groupSize)
			groups.Add(hex.Substring(offset, groupSize).ToUpperInvariant());
		return string.Join(" ", groups);
	}

	/// <summary>
	/// Always returns exactly four rows. Spec turns empty values into "-", so a unit with no
	/// outputs shows "-" in the Outputs row.
	/// </summary>
	public static IReadOnlyList<TcuImmoRow> UnitRows(TcuImmoUnit unit)
	{
		ArgumentNullException.ThrowIfNull(unit);
		return new[]
		{
			Spec("Unit", unit.Title),
			Spec("Family", unit.Family),
			Spec("Memory", unit.Memory),
			Spec("Outputs", string.Join(" / ", unit.Outputs))
		};
	}

	/// <summary>
	/// Builds three lines separated by newlines: title, then family, memory and target, then the
	/// supported-unit list. Empty parts become "-".
	/// </summary>
	public static string UnitMeta(TcuImmoUnit unit)
	{
		ArgumentNullException.ThrowIfNull(unit);
		var supported = unit.SupportedUnits.Count > 0 ? string.Join(", ", unit.SupportedUnits) : "-";
		return unit.Title + "\nFamily: " + Dash(unit.Family) + " | Memory: " + Dash(unit.Memory) +
			" | Target: " + Dash(unit.Target) + "\nSupported: " + supported;
	}

	/// <summary>
	/// The TCU and Operation rows are always present. The operation text is used as passed, with no
	/// OperationLabel mapping. A Detected unit row is added only for a truthy value. A Pair row
	/// needs both the pair object and its status to be truthy.
	/// </summary>
	public static IReadOnlyList<TcuImmoRow> DecisionRows(TcuImmoDecision decision, string unitTitle, string operation)
	{
		ArgumentNullException.ThrowIfNull(decision);
		var rows = new List<TcuImmoRow> { Spec("TCU", unitTitle), Spec("Operation", operation) };
		var detected = TcuJs.Get(decision.Raw, "detected_unit_key");
		if (TcuJs.Truthy(detected)) rows.Add(Spec("Detected unit", Shown(detected)));
		var pair = TcuJs.Get(decision.Raw, "pair");
		var status = TcuJs.Get(pair, "status");
		if (TcuJs.Truthy(pair) && TcuJs.Truthy(status)) rows.Add(Spec("Pair", Shown(status)));
		return rows;
	}

	/// <summary>
	/// Returns an empty list when the decision has no usable "files" object. For clone_transfer,
	/// the cards follow a fixed order of source flash, source EEPROM, target flash and target
	/// EEPROM, and any other role key is ignored. For every other operation, the first 16 keys are
	/// shown in the object's key order, with no tab.
	/// </summary>
	public static IReadOnlyList<TcuImmoCard> FileCards(TcuImmoDecision decision, string? operation,
		Func<string, string> roleLabel)
	{
		ArgumentNullException.ThrowIfNull(decision);
		ArgumentNullException.ThrowIfNull(roleLabel);
		// A falsy "files" entry is replaced by null, so the type check below sends it to the empty
		// result.
		var files = TcuJs.Truthy(TcuJs.Get(decision.Raw, "files")) ? TcuJs.Get(decision.Raw, "files") : null;
		var cards = new List<TcuImmoCard>();
		if (files is not TcuJsObject values) return cards;
		if (operation == "clone_transfer")
		{
			foreach (var pair in new[] {
				("source_flash", TcuImmoCardTab.Source), ("source_eeprom", TcuImmoCardTab.Source),
				("target_flash", TcuImmoCardTab.Target), ("target_eeprom", TcuImmoCardTab.Target)})
			{
				// A role missing from the object is simply skipped, so a clone decision can yield
				// fewer than four cards.
				if (values.Has(pair.Item1)) cards.Add(FileCard(pair.Item1, values.Get(pair.Item1), roleLabel, pair.Item2));
			}
		}
		else
		{
			foreach (var role in values.Keys.Take(16))
				cards.Add(FileCard(role, values.Get(role), roleLabel, TcuImmoCardTab.None));
		}
		return cards;
	}

	/// <summary>
	/// Walks item → file, item → detection → top → identity, and item → role_validation.
	/// ObjectValue turns each falsy level into null, so a missing branch leaves its rows at "-"
	/// instead of failing.
	/// </summary>
	private static TcuImmoCard FileCard(string role, object? value, Func<string, string> roleLabel, TcuImmoCardTab tab)
	{
		var item = ObjectValue(value);
		var file = ObjectValue(TcuJs.Get(item, "file"));
		var detection = ObjectValue(TcuJs.Get(item, "detection"));
		var top = ObjectValue(TcuJs.Get(detection, "top"));
		var identity = ObjectValue(TcuJs.Get(top, "identity"));
		var roleValidation = ObjectValue(TcuJs.Get(item, "role_validation"));
		var confidence = TcuJs.Get(top, "confidence");
		// Only a boxed double is treated as a confidence. It is scaled to a percentage and rounded
		// half-up, so 0.873 gives 87.3, then floor(87.8), then "87%". An integer-boxed value shows
		// "-".
		var percent = confidence is double number
			? TcuJs.Number(JsRound(number * 100)) + "%"
			: "-";
		var sha = TcuJs.Get(file, "sha256");
		// Only the first 16 characters of the hash are shown, followed by "...".
		var shaText = TcuJs.Truthy(sha) ? Prefix(TcuJs.String(sha), 16) + "..." : "-";
		var state = TcuJs.Get(detection, "state");
		var rows = new List<TcuImmoRow>
		{
			new("Size", FormatBytes(TcuJs.Get(file, "size")), false),
			new("SHA-256", shaText, false),
			new("Family", Dash(TcuJs.Get(top, "family")), false),
			new("Generation", Dash(TcuJs.Get(top, "generation")), false),
			new("Confidence", percent, false),
			new("ASAM", Dash(TcuJs.Get(identity, "asam")), false),
			new("HW", Dash(TcuJs.Get(identity, "hw")), false),
			new("SW", Dash(TcuJs.Get(identity, "sw")), false),
			new("Part number", Dash(TcuJs.Get(identity, "part_number")), false),
			new("Variant", Dash(TcuJs.Get(identity, "variant")), false),
			new("Role check", Dash(TcuJs.Get(roleValidation, "state")), false),
			new("Layout", Dash(TcuJs.Get(roleValidation, "layout")), false),
			new("Role generation", Dash(TcuJs.Get(roleValidation, "generation")), false),
			new("Generation check", Dash(TcuJs.Get(roleValidation, "generation_state")), false)
		};
		// The card title comes from the caller's role-label function. A falsy detection state
		// shows as "UNKNOWN". All rows are non-primary.
		return new TcuImmoCard(roleLabel(role), TcuJs.Truthy(state) ? Shown(state) : "UNKNOWN", rows, tab);
	}

	/// <summary>
	/// Returns null for null, undefined or an empty string so callers can leave that row out.
	/// Unlike Dash, this does not go through TcuJs.Truthy, so values such as 0 or false still
	/// produce a row.
	/// </summary>
	public static TcuImmoRow? Decoded(string label, object? value, bool primary = false, int hexGroup = 0)
	{
		if (value is null || TcuJs.IsUndefined(value) || (value is string text && text == ""))
			return null;
		// Objects and lists are serialised with TcuJs.Stringify. Other values use TcuJs.String.
		var rendered = value is TcuJsObject or List<object?>
			? TcuJs.Stringify(value, false)
			: TcuJs.String(value);
		// Grouping runs before clipping, so a 400-character cut can fall inside a hex group.
		if (hexGroup > 0) rendered = FormatHexGroups(rendered, hexGroup);
		return new TcuImmoRow(label, Clip(rendered), primary);
	}

	/// <summary>
	/// Null or empty input shows as "-". Other text is clipped to 400 characters.
	/// </summary>
	public static TcuImmoRow Spec(string label, string value) => new(
		label, string.IsNullOrEmpty(value) ? "-" : Clip(value), false);

	/// <summary>
	/// The object overload shows "-" for anything TcuJs.Truthy rejects. The string overload below
	/// checks only length.
	/// </summary>
	private static string Dash(object? value) => TcuJs.Truthy(value) ? Shown(value) : "-";
	private static string Dash(string value) => value.Length > 0 ? value : "-";
	private static string Shown(object? value) => Clip(TcuJs.String(value));

	/// <summary>
	/// Rounds halves toward positive infinity, so 2.5 gives 3 and -2.5 gives -2. Math.Round's
	/// default would give 2 for 2.5.
	/// </summary>
	internal static double JsRound(double value) => Math.Floor(value + 0.5);
	private static string Prefix(string text, int length) => text.Length > length ? text[..length] : text;
	/// <summary>
	/// The 400-character cap bounds every value that passes through Spec, Shown and Decoded.
	/// </summary>
	private static string Clip(string text) => text.Length > 400 ? text[..400] : text;

	/// <summary>
	/// Falsy values become null so the next TcuJs.Get in a chain receives null.
	/// </summary>
	internal static object? ObjectValue(object? value) => TcuJs.Truthy(value) ? value : null;
}
