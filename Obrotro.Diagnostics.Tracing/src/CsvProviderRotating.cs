using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// The rotating capture file (CreateRotating): records go to
    /// "&lt;base&gt;.yyyy-MM-dd.HH.mm.ss&lt;ext&gt;" beside BaseFilePathName, one header line first.
    /// A file that reaches MaximumFileSize is closed, ArchiveFile is raised (its handlers may move
    /// it), the oldest archived files beyond TrailCount are deleted and a new file is opened.
    /// Providers made by Create keep the plain log file behaviour.
    /// </summary>
    public partial class CsvProvider : ICdfCaptureTraceRecordHandler
    {
        public const string RecordHeader = "TraceNumber,Time,ProcessId,ThreadId,Processor,Module,Class,Level,Message,Metadata";

        private readonly bool m_rotating;
        private readonly object m_fileLock = new object();
        private StreamWriter m_writer;
        private string m_filePathName;

        protected CsvProvider(string baseFilePathName, int trailCount, long maximumFileSize)
            : base(Path.GetFileNameWithoutExtension(baseFilePathName), Path.GetDirectoryName(Path.GetFullPath(baseFilePathName)), false, Path.GetExtension(baseFilePathName))
        {
            m_rotating = true;
            BaseFilePathName = Path.GetFullPath(baseFilePathName);
            FileExtension = Path.GetExtension(baseFilePathName);
            ArchiveExtension = FileExtension;
            TrailCount = trailCount;
            MaximumFileSize = maximumFileSize;
            Open(false);
        }

        public static CsvProvider CreateRotating(string baseFilePathName, int trailCount, long maximumFileSize)
        {
            return new CsvProvider(baseFilePathName, trailCount, maximumFileSize);
        }

        /// <summary>
        /// Raised after the current file is closed for rotation; FilePathName still names it.
        /// </summary>
        public event EventHandler ArchiveFile;

        public string BaseFilePathName { get; }

        public string FolderPath => Path.GetDirectoryName(BaseFilePathName);

        public string BaseFileNameWithoutExtension => Path.GetFileNameWithoutExtension(BaseFilePathName);

        public string FileExtension { get; }

        /// <summary>
        /// The extension archived files end up with (".zip" when they are zipped).
        /// </summary>
        public string ArchiveExtension { get; set; }

        /// <summary>
        /// How many archived files are kept.
        /// </summary>
        public int TrailCount { get; set; }

        public long MaximumFileSize { get; }

        /// <summary>
        /// The file written now.
        /// </summary>
        public new string FilePathName => m_rotating ? m_filePathName : base.FilePathName;

        /// <summary>
        /// A line written here directly (not captured through ETW) has TraceNumber 0.
        /// </summary>
        public override void Write(string moduleName, CdfClass cdfClass, TC tc, string message)
        {
            if (!m_rotating)
            {
                base.Write(moduleName, cdfClass, tc, message);
                return;
            }
            OnHandleRecord(new CdfTraceRecord(0, DateTime.Now, CdfTimeSource.SystemTime, ProcessId, Thread.CurrentThread.ManagedThreadId, 0,
                moduleName, cdfClass, 0, message, tc?.File, tc?.Method, tc?.Line ?? 0, tc?.ToMetadata()));
        }

        public void OnHandleRecord(ICdfTraceRecord record)
        {
            var line = string.Join(",", new[]
            {
                record.TraceNumber.ToString(CultureInfo.InvariantCulture),
                record.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
                record.ProcessId.ToString(CultureInfo.InvariantCulture),
                record.ThreadId.ToString(CultureInfo.InvariantCulture),
                record.ProcessorNumber.ToString(CultureInfo.InvariantCulture),
                record.ModuleName,
                ClassName(record.Class),
                record.Level.ToString(CultureInfo.InvariantCulture),
                record.Message,
                CdfTraceRecord.FormatMetadata(record.Metadata)
            }.Select(Quote));
            lock (m_fileLock)
            {
                if (m_writer == null)
                {
                    return;
                }
                m_writer.WriteLine(line);
                if (m_writer.BaseStream.Length >= MaximumFileSize)
                {
                    Close();
                    ArchiveFile?.Invoke(this, EventArgs.Empty);
                    Open(false);
                }
            }
        }

        /// <summary>
        /// Closes the file, runs action (which may copy or move it), then reopens: the same file
        /// when action returns true and the file is still there, else (after raising ArchiveFile)
        /// a new file.
        /// </summary>
        public void CloseAndReopen(Func<bool> action)
        {
            lock (m_fileLock)
            {
                Close();
                bool same = true;
                try
                {
                    same = action();
                    if (!same)
                    {
                        ArchiveFile?.Invoke(this, EventArgs.Empty);
                    }
                }
                finally
                {
                    Open(same);
                }
            }
        }

        /// <summary>
        /// Lowers TrailCount so that the kept files fit on the drive (each archived file counted as
        /// averageFilesize, or MaximumFileSize when 0); with free space at or below
        /// freeSpaceThresholdForZeroTrailCount no archived file is kept. Returns true when it
        /// lowered TrailCount.
        /// </summary>
        public bool CheckAvailableFreeSpace(long averageFilesize, long freeSpaceThresholdForZeroTrailCount)
        {
            var free = new DriveInfo(Path.GetPathRoot(BaseFilePathName)).AvailableFreeSpace;
            var fileSize = averageFilesize > 0 ? averageFilesize : MaximumFileSize;
            var fits = free <= freeSpaceThresholdForZeroTrailCount ? 0 : (int)Math.Min(int.MaxValue, Math.Max(0, free - MaximumFileSize) / Math.Max(1, fileSize));
            if (fits >= TrailCount)
            {
                return false;
            }
            TrailCount = fits;
            return true;
        }

        public override void Dispose()
        {
            lock (m_fileLock)
            {
                Close();
            }
            base.Dispose();
        }

        private void Open(bool reopen)
        {
            Directory.CreateDirectory(FolderPath);
            if (!reopen || m_filePathName == null || !File.Exists(m_filePathName))
            {
                DeleteOldFiles();
                var name = Path.Combine(FolderPath, BaseFileNameWithoutExtension + DateTime.Now.ToString(".yyyy-MM-dd.HH.mm.ss", CultureInfo.InvariantCulture));
                // A name already used (rotated twice in one second) gets the milliseconds too.
                m_filePathName = File.Exists(name + FileExtension) || name + FileExtension == m_filePathName
                    ? name + DateTime.Now.ToString(".fff", CultureInfo.InvariantCulture) + FileExtension
                    : name + FileExtension;
            }
            var isNew = !File.Exists(m_filePathName);
            m_writer = new StreamWriter(new FileStream(m_filePathName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
            if (isNew)
            {
                m_writer.WriteLine(RecordHeader);
            }
        }

        private void Close()
        {
            m_writer?.Dispose();
            m_writer = null;
        }

        /// <summary>
        /// Keeps the newest TrailCount archived files (names with the time stamp, ending in
        /// FileExtension or ArchiveExtension, flush copies excepted).
        /// </summary>
        private void DeleteOldFiles()
        {
            if (!Directory.Exists(FolderPath))
            {
                return;
            }
            var old = Directory.EnumerateFiles(FolderPath, BaseFileNameWithoutExtension + ".????-??-??.??.??.*")
                .Where(file => (file.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase) || file.EndsWith(ArchiveExtension, StringComparison.OrdinalIgnoreCase))
                               && file.IndexOf("!---FLUSH---!", StringComparison.Ordinal) < 0 && file != m_filePathName)
                .OrderByDescending(File.GetLastWriteTimeUtc).ThenByDescending(file => file, StringComparer.Ordinal)
                .Skip(Math.Max(0, TrailCount));
            foreach (var file in old.ToList())
            {
                File.Delete(file);
            }
        }
    }
}
