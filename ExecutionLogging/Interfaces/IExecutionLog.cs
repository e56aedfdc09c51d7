/*
 * Declares the log an execution records into, with calls for starting, per-file outcomes (success,
 * skipped existing, skipped with a reason, filtered, failure, warning), folder filtering, overall
 * failure or cancellation, and missing or modified items. Finish takes the destination root, a set
 * of scope strings and a limited-transfer flag and returns a string.
 */
using IBusinessLogic.Entities.Hash;
using Resources.Types;
using System;
using System.Collections.Generic;


namespace ExecutionLogging.Interfaces
{
	public interface IExecutionLog
	{
		void Commence();
		string Finish(string destinationRootFolder, HashSet<string> ascmhlScopes, bool transferLimited);
		/// <summary>
		/// Returns a string and, through out parameters, separate counts of missing folders,
		/// missing files and modified files.
		/// </summary>
		string GetWarningLog(out int missingFolderCount, out int missingFileCount, out int modifiedFileCount);
		/// <summary>
		/// The success, failure and warning calls share the same parameters; failure and warning
		/// add a reason and message, and all three take an optional Retry flag that defaults to
		/// false.
		/// </summary>
		void LogFileExecutionSuccess(string sourceFileName, bool hidden, DateTime creationTimeUtc, DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues, bool Retry = false);
		void LogSkippedExisting(string sourceFileName, bool hidden, string destinationFileName, long sourceFileSize);
		void LogSkipped(string sourcePath, bool hidden, CopyFileFailureReason reason, string errorMessage);
		void LogFilteredFile(string sourceFileName, long sourceFileSize);
		void LogFilteredFolder(string sourcePath);
		void LogFileExecutionFailure(string sourceFileName, bool hidden, DateTime creationTimeUtc, DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues, CopyFileFailureReason executionFailure, string errorMessage, bool Retry = false);
		void LogFileExecutionWarning(string sourceFileName, bool hidden, DateTime creationTimeUtc, DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues, CopyFileFailureReason executionFailure, string errorMessage, bool Retry = false);
		void LogFailure();
		void LogCanceled();
		void LogMissingFolder(string missingFolder);
		void LogMissingFile(string missingFile);
		void LogModifiedFile(string modifiedFile);
	}
}
