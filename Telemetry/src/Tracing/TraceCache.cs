/*
 * Writes trace batches into a rolling set of JSON files in a cache directory and keeps that set
 * within a size limit. Files are named traces-<host>-<timestamp>.json with a timestamp that sorts
 * in time order, so ordering by full name descending puts the newest file first. SaveTraceToFile
 * picks or rolls the current file through CalcTraceFilePathToWrite, unpacks a JSON array of
 * TraceItem from the batch and appends its objects. CleanTraceFiles deletes the oldest files past
 * the limit, then SetCurrentTraceSize recounts the total and resumes on the newest file;
 * currentWritingFile and currentTraceSize carry state between these calls.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace Telemetry.Tracing
{
    public class TraceCache
    {
        /// <summary>
        /// Read once per instance; it both names new files and selects which files in the directory
        /// count as this machine's.
        /// </summary>
        readonly string MachineName = Dns.GetHostName();
        const string filePrefix = "traces";

        const string fileExtension = ".json";
        const string timestampFormat = "yyyyMMddHHmmssfff";
        string currentWritingFile;
        /// <summary>
        /// Running byte total of this machine's trace files: SaveTraceToFile adds each batch and
        /// SetCurrentTraceSize resets it from disk.
        /// </summary>
        public long currentTraceSize { get; private set; }

        public bool CalcTraceFilePathToWrite(string cacheLocation, long maxSizePerFile)
        {
            bool newFileCreated = false;
            // A file that has reached maxSizePerFile is retired. Reading the length of a file not
            // yet written throws and also lands in the catch, so a name chosen but never written
            // is replaced on the next call.
            if (!string.IsNullOrEmpty(this.currentWritingFile))
            {
                try
                {
                    // Path.Combine returns the second part unchanged when it is already absolute,
                    // as the stored path is.
                    FileInfo fileCheck = new FileInfo(Path.GetFullPath(Path.Combine(cacheLocation, this.currentWritingFile)));
                    if (fileCheck.Length >= maxSizePerFile)
                    {
                        this.currentWritingFile = null;
                    }
                }
                catch (Exception)
                {
                    this.currentWritingFile = null;
                }
            }

            if (string.IsNullOrEmpty(this.currentWritingFile))
            {
                string newFileName = this.GetFileName();
                this.currentWritingFile = Path.GetFullPath(Path.Combine(cacheLocation, newFileName));
                // Returns true only when a new name was chosen; no file is created here, since the
                // append open in SaveTraceToFile does that.
                newFileCreated = true;
            }

            return newFileCreated;
        }

        public void SaveTraceToFile(string cacheLocation, CompressedBufferSegment bufferSegment, bool isCompressed, long maxSizePerFile)
        {
            //Calc trace file name to write
            CalcTraceFilePathToWrite(cacheLocation, maxSizePerFile);
            // The batch is rewritten into memory first and copied to the file only after the whole
            // array parses, so a malformed batch adds nothing to the file.
            MemoryStream tracesMemStream = new MemoryStream();
            // FileMode.Append creates the file if missing and writes at its end.
            using (FileStream fsTracesWriting = new FileStream(this.currentWritingFile, FileMode.Append))
            {
                using (StreamWriter tracesWriter = new StreamWriter(tracesMemStream))
                {
                    try
                    {
                        JsonTextWriter jsonWriter = new JsonTextWriter(tracesWriter);
                        JsonSerializer jsonSerializer = new JsonSerializer();

                        bufferSegment.Seek(0, SeekOrigin.Begin);
                        StreamReader tracesReader = null;
                        if (isCompressed)
                        {
                            tracesReader = new StreamReader(new GZipStream(bufferSegment, CompressionMode.Decompress));
                        }
                        else
                        {
                            tracesReader = new StreamReader(bufferSegment);
                        }

                        //Only for read
                        JsonTextReader jsonReader = new JsonTextReader(tracesReader);
                        // The first Read lands on the array start, the second on the first object
                        // or, for an empty array, on its end, which skips the loop.
                        jsonReader.Read();
                        jsonReader.Read();
                        // Files hold a comma-joined sequence of objects with no surrounding array
                        // brackets; a comma joins the batch to what the file already holds,
                        // written before the batch's first object.
                        bool withJsonComma = fsTracesWriting.Length > 0;
                        //Only write each trace for reabability in logs             
                        while (jsonReader.TokenType != JsonToken.EndArray)
                        {
                            TraceItem item = jsonSerializer.Deserialize<TraceItem>(jsonReader);
                            // Deserialize leaves the reader on the object's closing token; this
                            // Read moves on to the next object or the array end.
                            jsonReader.Read();

                            if (withJsonComma)
                            {
                                jsonWriter.WriteRaw(",");
                            }
                            withJsonComma = true;

                            jsonSerializer.Serialize(jsonWriter, item);
                        }

                        jsonWriter.Flush();

                        tracesMemStream.Position = 0;
                        tracesMemStream.CopyTo(fsTracesWriting);

                        // Counts the bytes appended, commas included.
                        currentTraceSize += tracesMemStream.Length;
                    }
                    catch (Exception e)
                    {
                        TraceLogging.Error("Could not save trace to file with exception: " + e.Message);
                    }
                }
            }
        }

        public void CleanTraceFiles(string cacheLocation, long dataSizeLimit)
        {
            //Sort by file name order reverse, that means new file first
            FileInfo[] tracesFilesSorted = new DirectoryInfo(cacheLocation).GetFiles("traces-" + this.MachineName + "*.json").OrderByDescending(f => f.FullName).ToArray();
            if (tracesFilesSorted == null || tracesFilesSorted.Length == 0)
            {
                return;
            }

            // Keeps the newest files while their running size total stays within dataSizeLimit.
            // Example with a 10 MB limit and files of 4, 4 and 4 MB newest first: the sums are 4,
            // 8 and 12, so only the oldest is deleted. Once the total passes the limit every older
            // file goes too, and a newest file larger than the limit is deleted as well.
            long filesSizeSum = 0;
            foreach (FileInfo fileItem in tracesFilesSorted)
            {
                try
                {
                    filesSizeSum += fileItem.Length;
                    if (filesSizeSum > dataSizeLimit)
                    {
                        //Delete
                        File.Delete(fileItem.FullName);
                        TraceLogging.Info("Deleted File: " + fileItem.FullName);
                    }
                }
                catch (Exception e)
                {
                    TraceLogging.Error("Failed to cleanup " + fileItem.FullName + " when do CleanTraceFiles with error: " + e.Message);
                }
            }

            // Recounts from disk, since deletions and failed deletes leave the running total
            // stale.
            this.SetCurrentTraceSize(cacheLocation);
        }

        public FileInfo[] GetTraceFiles(string cacheLocation)
        {
            //Sort by file name order reverse, that means new file first
            FileInfo[] tracesFilesSorted = new DirectoryInfo(cacheLocation).GetFiles("traces-" + this.MachineName + "*.json").OrderByDescending(f => f.FullName).ToArray();
            // Empty files are left out of the result but stay on disk.
            return tracesFilesSorted.Where(f => f.Length > 0).ToArray();
        }

        public void SetCurrentTraceSize(string cacheLocation)
        {
            FileInfo[] tracesFiles = new DirectoryInfo(cacheLocation).GetFiles("traces-" + this.MachineName + "*.json");
            this.currentTraceSize = tracesFiles.Sum(f => f.Length);

            if (tracesFiles.Length > 0)
            {
                // Resumes on the newest file; CalcTraceFilePathToWrite still retires it if it is
                // already full.
                this.currentWritingFile = tracesFiles.OrderByDescending(f => f.FullName).First().FullName;
            }
            else
            {
                this.currentWritingFile = null;
            }
        }

        private string GetFileName()
        {
            // Yields traces-<host>-<17-digit timestamp>.json; the prefix and extension pass
            // through the Path calls unchanged.
            return String.Join("-", new string[] { Path.GetFileNameWithoutExtension(TraceCache.filePrefix), this.MachineName, DateTime.Now.ToString(TraceCache.timestampFormat) }) + Path.GetExtension(TraceCache.fileExtension);
        }
    }
}
