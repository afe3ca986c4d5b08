/*
 * Contract for the scale's file and group store, addressed by integer index. Files carry a name,
 * note, creation time and raw size, their own copy of the weighing parameters, category and
 * fleshing-score settings, and a list of samples. Each sample has a timestamp, weight and
 * designation. Groups have a name, note and creation time and hold a list of file indexes, so
 * group membership refers to files by their position.
 */
using System;
using Bat1.Config;

namespace Bat1.Definition
{
    public interface IBat1Filesystem
    {
        int GetFilesCount();

        /// <summary>
        /// Removes all files at once; there is no single-file delete here.
        /// </summary>
        void FilesDeleteAll();

        /// <summary>
        /// Returns an int, which callers use as the new file's index.
        /// </summary>
        int FileCreate();

        string GetFileName(int index);
        void SetFileName(int index, string name);
        string GetFileNote(int index);
        void SetFileNote(int index, string note);
        DateTime GetFileCreation(int index);
        int GetFileRawSize(int index);

        /// <summary>
        /// Exactly which file is current is chosen by index through SetCurrentFile.
        /// </summary>
        bool IsCurrentFile(int index);
        void SetCurrentFile(int index);

        /// <summary>
        /// These per-file settings mirror the device-wide ones in IBat1Configuration, but each
        /// takes a file index.
        /// </summary>
        bool GetFileEnableMoreBirds(int index);
        void SetFileEnableMoreBirds(int index, bool enable);
        ushort GetFileNumberOfBirds(int index);
        void SetFileNumberOfBirds(int index, ushort numberOfBirds);
        SortingMode GetFileWeightSortingMode(int index);
        void SetFileWeightSortingMode(int index, SortingMode mode);

        int GetFileLowLimit(int index);
        void SetFileLowLimit(int index, int lowLimit);
        int GetFileHighLimit(int index);
        void SetFileHighLimit(int index, int highLimit);

        SavingMode GetFileSavingMode(int index);
        void SetFileSavingMode(int index, SavingMode mode);
        byte GetFileFilter(int index);
        void SetFileFilter(int index, byte filter);
        byte GetFileStabilisationTime(int index);
        void SetFileStabilisationTime(int index, byte stabilisationTime);
        int GetFileMinimumWeight(int index);
        void SetFileMinimumWeight(int index, int weight);
        ushort GetFileStabilisationRange(int index);
        void SetFileStabilisationRange(int index, ushort range);

        int GetFileSamplesCount(int index);

        /// <summary>
        /// FileClearSamples empties a file, and FileAllocSamples takes a sample count. Sample
        /// accessors take a sampleIndex within the given file.
        /// </summary>
        void FileClearSamples(int index);
        void FileAllocSamples(int index, int samplesCount);
        DateTime GetSampleTimestamp(int index, int sampleIndex);
        void SetSampleTimestamp(int index, int sampleIndex, DateTime timeStamp);
        /// <summary>
        /// Weights are passed as double here, while configuration limits use int.
        /// </summary>
        double GetSampleWeight(int index, int sampleIndex);
        void SetSampleWeight(int index, int sampleIndex, double weight);
        SampleDesignation GetSampleFlag(int index, int sampleIndex);
        void SetSampleFlag(int index, int sampleIndex, SampleDesignation flag);

        int GetGroupsCount();

        void GroupsDeleteAll();

        /// <summary>
        /// Returns an int, which callers use as the new group's index.
        /// </summary>
        int GroupCreate();

        string GetGroupName(int index);
        void SetGroupName(int index, string name);
        string GetGroupNote(int index);
        void SetGroupNote(int index, string note);
        DateTime GetGroupCreation(int index);

        int GetGroupFilesCount(int index);
        /// <summary>
        /// GroupClearFiles empties a group's list, AddGroupFile appends a file index, and
        /// GetGroupFile reads one back by position.
        /// </summary>
        void GroupClearFiles(int index);
        int GetGroupFile(int index, int fileIndex);
        void AddGroupFile(int index, int fileIndex);

        int GetFileCategoryLowLimit(int fileIndex, int categoryIndex);
        int GetFileCategoryHighLimit(int fileIndex, int categoryIndex);
        void SetFileCategoryLowLimit(int fileIndex, int categoryIndex, int lowLimit);
        void SetFileCategoryHighLimit(int fileIndex, int categoryIndex, int highLimit);
        string GetFileCategoryName(int fileIndex, int categoryIndex);
        void SetFileCategoryName(int fileIndex, int categoryIndex, string name);
        /// <summary>
        /// Acts on every file at once and takes no index.
        /// </summary>
        void DeleteAllFilesCategories();

        string GetFileFleshingScoreName(int fileIndex, int fleshingScoreIndex);
        void SetFileFleshingScoreName(int fileIndex, int fleshingScoreIndex, string name);
        void DeleteAllFilesFleshingScores(); 
    }
}
