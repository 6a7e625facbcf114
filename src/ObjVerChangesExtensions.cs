/*
 * Extension methods on ObjVerChanges that compare the file lists of an object's old and new
 * versions. Files are paired across versions by FileGUID, compared ignoring case. HaveFilesChanged
 * combines the added, removed and changed-content checks; the rename check stands apart and is not
 * part of it. With no OldVersion, only HaveFilesChanged and HaveFilesBeenAdded can return true,
 * and they do so whenever the new version holds any file.
 */
using MFiles.VAF.Common;
using MFilesAPI;
using System;
using System.Linq;

namespace ConsultingPropertyCalculator
{
    public static class ObjVerChangesExtensions
    {
        public static bool HaveFilesChanged(this ObjVerChanges changes)
        {
            if (changes.OldVersion == null)
            {
                // With no predecessor, zero files means no change and one or more files counts as
                // a change.
                if (changes.NewVersion.Info.FilesCount < 1)
                {
                    // There are no files in the new version
                    return false;
                }

                return true;
            }

            return changes.HaveFilesBeenAdded() || changes.HaveFilesBeenRemoved() || changes.HaveExistingFilesChanged();
        }

        public static bool HaveFilesBeenAdded(this ObjVerChanges changes)
        {
            if (changes.OldVersion == null)
            {
                if (changes.NewVersion.Info.FilesCount < 1)
                {
                    // There are no files in the new version
                    return false;
                }

                return true;
            }

            var oldVersionFiles = changes.OldVersion.Info.Files.Cast<ObjectFile>().ToList();
            // True when any new file's GUID is missing from the old list: old {A,B} and new {A,C}
            // gives true because of C. An empty new list gives false, since All over nothing is
            // true.
            return !changes.NewVersion.Info.Files.Cast<ObjectFile>().ToList().All(newFile => oldVersionFiles.Any(oldFile => string.Equals(oldFile.FileGUID, newFile.FileGUID, StringComparison.OrdinalIgnoreCase)));
        }

        public static bool HaveFilesBeenRemoved(this ObjVerChanges changes)
        {
            if (changes.OldVersion == null)
            {
                // No old version
                return false;
            }

            var oldVersionFiles = changes.OldVersion.Info.Files.Cast<ObjectFile>().ToList();
            var newVersionFiles = changes.NewVersion.Info.Files.Cast<ObjectFile>().ToList();
            // The mirror of the added check: old {A,B} and new {A,C} gives true because B is gone,
            // while an empty old list gives false.
            return !oldVersionFiles.All(oldFile => newVersionFiles.Any(newFile => string.Equals(newFile.FileGUID, oldFile.FileGUID, StringComparison.OrdinalIgnoreCase)));
        }

        public static bool HaveExistingFilesChanged(this ObjVerChanges changes)
        {
            if (changes.OldVersion == null)
            {
                return false;
            }

            // Did any existing files change their time stamp
            var oldVersionFiles = changes.OldVersion.Info.Files.Cast<ObjectFile>().ToList();
            return changes.NewVersion.Info.Files.Cast<ObjectFile>().ToList().Any(newFile => {
                ObjectFile oldFile = oldVersionFiles.Find(old => string.Equals(old.FileGUID, newFile.FileGUID, StringComparison.OrdinalIgnoreCase));
                // A file added in this version has no old match and is skipped, so only files
                // present on both sides are compared by ChangeTimeUtc.
                if (oldFile == null)
                {
                    // No old file was found
                    return false;
                }

                return oldFile.ChangeTimeUtc != newFile.ChangeTimeUtc;
            });
        }

        public static bool HaveFilesBeenRenamed(this ObjVerChanges changes)
        {
            if (changes.OldVersion == null)
            {
                return false;
            }

            var oldVersionFiles = changes.OldVersion.Info.Files.Cast<ObjectFile>().ToList();
            return changes.NewVersion.Info.Files.Cast<ObjectFile>().ToList().Any(newFile => {
                ObjectFile oldFile = oldVersionFiles.Find(old => string.Equals(old.FileGUID, newFile.FileGUID, StringComparison.OrdinalIgnoreCase));
                if (oldFile == null)
                {
                    // No old file was found
                    return false;
                }

                // Titles are compared ordinally and with case, extensions without case:
                // "Report.PDF" to "Report.pdf" is no rename, but "report" to "Report" is one.
                return !string.Equals(oldFile.Title, newFile.Title) || !string.Equals(oldFile.Extension, newFile.Extension, StringComparison.OrdinalIgnoreCase);
            });
        }
    }
}
