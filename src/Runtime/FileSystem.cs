/*
 * Emulates the VBA file statements (Open, Close, Seek, Lock, Line Input, Print, Write, Input, Put,
 * Get, Name) on top of Microsoft.VisualBasic.FileSystem, turning .NET exceptions into VBA runtime
 * error numbers through VBARuntimeException.CreateException. Program file numbers map through
 * FileNumberList to library channels from FreeFile, and the other static dictionaries keep
 * per-channel state that all callers share. LineInput reads ahead in chunks, so it leaves unread
 * text in LineInputBuffer and the next line's start in SeekPosition; the other reads and writes
 * apply that pending position first and drop the buffer and cached length afterwards. Put and Get
 * walk UDTs, arrays and UDT arrays by reflection over public fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.IO;
using VBARuntime.Util;
using VBARuntime.Model;
using MSVB = Microsoft.VisualBasic;

namespace VBARuntime.Runtime
{
    /// <summary>
    /// All members are static. FileNumberList is keyed by program file number and the other
    /// dictionaries by channel. Each entry point that takes a file number checks it with
    /// fileNumberCheck and maps it with getFileNumber before it calls the library.
    /// </summary>
    public class FileSystem
    {
        /// <summary>
        /// Per channel, set by LineInput at the first CR it meets: true when an LF was seen that is
        /// not part of a CRLF, false otherwise. False sends every later LineInput on that channel
        /// to the library LineInput; true or absent keeps the chunked scan, which splits lines only
        /// at CR or CRLF.
        /// </summary>
        public static Dictionary<int, bool> ReturnCodeLF = new Dictionary<int, bool>();
        /// <summary>
        /// Per channel, text LineInput has already taken from the file but not yet returned; the
        /// next LineInput scans it before it reads more. Seek, Print, Write, Input, FilePut and
        /// FileGet remove it, because the file position no longer matches it.
        /// </summary>
        public static Dictionary<int, String> LineInputBuffer = new Dictionary<int, String>();
        /// <summary>
        /// Per channel, a 1-based byte position to move to before the next operation. LineInput
        /// stores the next line's start here, because its chunked reads leave the real position
        /// further on; Seek stores the requested position here when the library Seek throws
        /// NotSupportedException. Print, Write, Input, FilePut and FileGet seek to it and remove
        /// it; LineInput starts from it.
        /// </summary>
        public static Dictionary<int, long> SeekPosition = new Dictionary<int, long>();
        /// <summary>
        /// Per channel, the file length from LOF. LineInput and FileGet fill it on first use, and
        /// Print, Write and FilePut remove it so that the next read sees the new length.
        /// </summary>
        public static Dictionary<int, long> LOFPosition = new Dictionary<int, long>();
        /// <summary>
        /// Per channel, the record length passed to FileOpen. FileGet treats a missing entry or -1
        /// as 128; FilePut pads Random-mode UDT records with zero bytes up to it.
        /// </summary>
        public static Dictionary<int, int> RecordLengthList = new Dictionary<int, int>();
        /// <summary>
        /// Maps each open program file number to its library channel. It is the only dictionary
        /// keyed by program number, and FileOpen checks its Count against the 255-file limit.
        /// </summary>
        public static Dictionary<int, int> FileNumberList = new Dictionary<int, int>();
        /// <summary>
        /// Channels whose last Input in Binary mode hit end of file without a trailing CRLF, or
        /// whose last Get (Binary or Random) could not read a whole value; holds boxed ints, so
        /// Contains and Remove compare by value.
        /// </summary>
        public static ArrayList EOFInInputStatementBinaryMode = new ArrayList();
        /// <summary>
        /// Set once the reflection lookup of a channel's StreamReader in InputInner fails with
        /// anything other than an IOException. After that no lookup is tried, so Variant targets
        /// read by Input are read as text.
        /// </summary>
        private static bool StreamReaderError = false;

        /// <summary>
        /// Number of characters LineInput reads per chunk while more than 2048 bytes remain before
        /// the cached file length.
        /// </summary>
        private const long LineInputBufferingSize = 1024L;

        /// <summary>
        /// Opens fileName under a program file number between 1 and 511. The number must not
        /// already be open (55), and at most 255 files may be open (67); the file gets a library
        /// channel from FreeFile. Default sharing becomes Shared. The number and record length are
        /// registered only after the library open succeeds. Library exceptions become error
        /// numbers: access denied gives 75, bad arguments give 5, 52 or 54, a missing folder gives
        /// 76, a missing file 53, and other IO failures 55.
        /// </summary>
        public static void FileOpen(int fileNumberUI,
                                    string fileName,
                                    MSVB.OpenMode mode,
                                    MSVB.OpenAccess access,
                                    MSVB.OpenShare share,
                                    int recordLength)
        {
            FileSystem.fileNumberCheck(fileNumberUI);
            if (FileNumberList.ContainsKey(fileNumberUI))
            {
                throw VBARuntimeException.CreateException(55);
            }
            if (share == MSVB.OpenShare.Default)
            {
                share = MSVB.OpenShare.Shared;
            }
            // The limit counts the program numbers currently open and is checked before a channel
            // is taken.
            if (FileNumberList.Count == 255)
            {
                throw VBARuntimeException.CreateException(67);
            }
            // The channel does not depend on fileNumberUI: program number 7 may get channel 1.
            // That is why the cached state is keyed by channel.
            int channel = MSVB.FileSystem.FreeFile();
            // With default access and an existing read-only file, Output and Append fail with 75
            // before any open is tried, and the other modes are opened with Read access instead of
            // failing.
            if (access == MSVB.OpenAccess.Default && File.Exists(fileName))
            {
                FileAttributes fileAttributes = File.GetAttributes(fileName);
                if (mode == MSVB.OpenMode.Output || mode == MSVB.OpenMode.Append)
                {
                    if ((fileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        throw VBARuntimeException.CreateException(75);
                    }
                }
                else if ((fileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    access = MSVB.OpenAccess.Read;
                }
            }
            try
            {
                MSVB.FileSystem.FileOpen(channel, fileName, mode, access, share, recordLength);
                // Channel numbers are reused once freed, so any cached state on this channel is
                // dropped before the new file is registered.
                ReturnCodeLF.Remove(channel);
                LineInputBuffer.Remove(channel);
                SeekPosition.Remove(channel);
                LOFPosition.Remove(channel);
                // Registration comes after the library open, so a failed open leaves no entry and
                // the number can be opened again.
                FileNumberList.Add(fileNumberUI, channel);
                RecordLengthList.Add(channel, recordLength);
            }
            catch (UnauthorizedAccessException)
            {
                throw VBARuntimeException.CreateException(75);
            }
            catch (ArgumentException)
            {
                // An ArgumentException is told apart by the inputs: a record length below -1 gives
                // 5, a name containing a character from Path.GetInvalidFileNameChars gives 52,
                // Input mode gives 54, and anything else gives 5.
                if (recordLength < -1)
                {
                    throw VBARuntimeException.CreateException(5);
                }
                if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw VBARuntimeException.CreateException(52);
                }
                if (mode == MSVB.OpenMode.Input)
                {
                    throw VBARuntimeException.CreateException(54);
                }
                throw VBARuntimeException.CreateException(5);
            }
            catch (DirectoryNotFoundException)
            {
                throw VBARuntimeException.CreateException(76);
            }
            catch (FileNotFoundException)
            {
                throw VBARuntimeException.CreateException(53);
            }
            catch (IOException)
            {
                FileSystem.FileClose(new int[]
                {
                    fileNumberUI
                });
                throw VBARuntimeException.CreateException(55);
            }
        }

        /// <summary>
        /// Closes the given program file numbers, or every open file when the array is empty.
        /// Nonzero numbers outside 1..511 raise 52, numbers that are not open are ignored, and
        /// exceptions from the library close are swallowed, so the cached state is cleared even
        /// when the library close fails. For example, closing [3, 7] with only 3 open closes the
        /// channel of 3, clears that channel's entries and removes both 3 and 7 from
        /// FileNumberList.
        /// </summary>
        public static void FileClose(int[] fileNumberUI)
        {
            for (int i = 0; i < fileNumberUI.Length; i++)
            {
                // Zero entries skip the range check; they map to no channel and getFileNumber
                // drops them.
                if (fileNumberUI[i] != 0)
                {
                    FileSystem.fileNumberCheck(fileNumberUI[i]);
                }
            }
            int[] fileNumber = FileSystem.getFileNumber(fileNumberUI);
            // None of the given numbers is open. Returning here also keeps an empty channel array
            // away from the library FileClose, which closes all files when it gets no numbers.
            if (fileNumber.Length == 0 && fileNumberUI.Length != 0)
            {
                return;
            }
            try
            {
                MSVB.FileSystem.FileClose(fileNumber);
            }
            catch (Exception)
            {
            }
            // Specific numbers were given, so only their channels' state is cleared; an empty
            // channel array means the caller asked to close everything.
            if (fileNumber.Length != 0)
            {
                for (int j = 0; j < fileNumber.Length; j++)
                {
                    ReturnCodeLF.Remove(fileNumber[j]);
                    LineInputBuffer.Remove(fileNumber[j]);
                    SeekPosition.Remove(fileNumber[j]);
                    LOFPosition.Remove(fileNumber[j]);
                    RecordLengthList.Remove(fileNumber[j]);
                    EOFInInputStatementBinaryMode.Remove(fileNumber[j]);
                }
                // Every requested number is removed, including ones that were not open; Remove on
                // a missing key does nothing.
                for (int k = 0; k < fileNumberUI.Length; k++)
                {
                    FileNumberList.Remove(fileNumberUI[k]);
                }
                return;
            }
            // Reached only for an empty array, after the library has closed all files.
            ReturnCodeLF.Clear();
            LineInputBuffer.Clear();
            SeekPosition.Clear();
            LOFPosition.Clear();
            RecordLengthList.Clear();
            FileNumberList.Clear();
            EOFInInputStatementBinaryMode.Clear();
        }

        /// <summary>
        /// Moves a file's position. When the library Seek succeeds, the line text buffered by
        /// LineInput, any pending SeekPosition and the end-of-file flag no longer match the
        /// position and are dropped. When it throws NotSupportedException, the position is kept in
        /// SeekPosition for the next operation to apply. Reading past the end raises 62 and other
        /// IO failures raise 63.
        /// </summary>
        public static void Seek(int fileNumberUI, long position)
        {
            FileSystem.fileNumberCheck(fileNumberUI);
            int fileNumber = FileSystem.getFileNumber(fileNumberUI);
            try
            {
                MSVB.FileSystem.Seek(fileNumber, position);
                if (LineInputBuffer.ContainsKey(fileNumber))
                {
                    LineInputBuffer.Remove(fileNumber);
                }
                if (SeekPosition.ContainsKey(fileNumber))
                {
                    SeekPosition.Remove(fileNumber);
                }
                if (EOFInInputStatementBinaryMode.Contains(fileNumber))
                {
                    EOFInInputStatementBinaryMode.Remove(fileNumber);
                }
            }
            catch (NotSupportedException)
            {
                // Replaces any pending position, so only the latest Seek applies.
                if (SeekPosition.ContainsKey(fileNumber))
                {
                    SeekPosition.Remove(fileNumber);
                }
                SeekPosition.Add(fileNumber, position);
            }
            catch (EndOfStreamException)
            {
                throw VBARuntimeException.CreateException(62);
            }
            catch (IOException)
            {
                throw VBARuntimeException.CreateException(63);
            }
        }

        /// <summary>
        /// Locks the whole file. An IOException is told apart by probing the channel with FileAttr:
        /// if the probe succeeds, the file is open and the lock itself failed, which gives 70; if
        /// the probe also throws an IOException, 52 is raised.
        /// </summary>
        public static void Lock(int fileNumberUI)
        {
            FileSystem.fileNumberCheck(fileNumberUI);
            int fileNumber = FileSystem.getFileNumber(fileNumberUI);
            try
            {
                MSVB.FileSystem.Lock(fileNumber);
            }
            catch (IOException)
            {
                try
                {
                    MSVB.FileSystem.FileAttr(fileNumber);
                    throw VBARuntimeException.CreateException(70);
                }
                catch (IOException)
                {
                    throw VBARuntimeException.CreateException(52);
                }
            }
        }

        /// <summary>
        /// Locks one record, with the same error mapping as the whole-file Lock.
        /// </summary>
        public static void Lock(int fileNumberUI, long record)
        {
            FileSystem.fileNumberCheck(fileNumberUI);
            int fileNumber = FileSystem.getFileNumber(fileNumberUI);
            try
            {
                MSVB.FileSystem.Lock(fileNumber, record);
            }
            catch (IOException)
            {
                try
                {
                    MSVB.FileSystem.FileAttr(fileNumber);
                    throw VBARuntimeException.CreateException(70);
                }
                catch (IOException)
                {
                    throw VBARuntimeException.CreateException(52);
                }
            }
        }

        /// <summary>
        /// Locks records fromRecord through toRecord, with the same error mapping as the whole-file
        /// Lock.
        /// </summary>
        public static void Lock(int fileNumberUI, long fromRecord, long toRecord)
        {
            FileSystem.fileNumberCheck(fileNumberUI);
            int fileNumber = FileSystem.getFileNumber(fileNumberUI);
            try
            {
                MSVB.FileSystem.Lock(fileNumber, fromRecord, toRecord);
            }
            catch (IOException)
            {
                try
                {
                    MSVB.FileSystem.FileAttr(fileNumber);
                    throw VBARuntimeException.CreateException(70);
                }
                catch (IOException)
                {
                    throw VBARuntimeException.CreateException(52);
                }
            }
        }

        /// <summary>
        /// Unlocks the whole file. Errors are mapped as in Lock: 70 when FileAttr still answers and
        /// 52 when it throws an IOException.
        /// </summary>
        public static void Unlock(int fileNumberUI)
        {
            FileSystem.fileNumberCheck(fileNumberUI);
            int fileNumber = FileSystem.getFileNumber(fileNumberUI);
            try
            {
                MSVB.FileSystem.Unlock(fileNumber);
            }
            catch (IOException)
            {
                try
                {
                    MSVB.FileSystem.FileAttr(fileNumber);
                    throw VBARuntimeException.CreateException(70);
                }
                catch (IOException)
                {
                    throw VBARuntimeException.CreateException(52);
                }
            }
        }

        /// <summary>
        /// Unlocks one record, mapping errors as in Lock.
        /// </summary>
        public static void Unlock(int fileNumberUI, long record)
        {
            FileSystem.fileNumberCheck(fileNumberUI);
            int fileNumber = FileSystem.getFileNumber(fileNumberUI);
            try
            {
                MSVB.FileSystem.Unlock(fileNumber, record);
            }
            catch (IOException)
            {
                try
                {
                    MSVB.FileSystem.FileAttr(fileNumber);
                    throw VBARuntimeException.CreateException(70);
                }
                catch (IOException)
                {
                    throw VBARuntimeException.CreateException(52);
                }
            }
        }

        /// <summary>
        /// Unlocks records fromRecord through toRecord, mapping errors as in Lock.
        /// </summary>
        public static void Unlock(int fileNumberUI, long fromRecord, long toRecord)
        {
            FileSystem.fileNumberCheck(fileNumberUI);
            int fileNumber = FileSystem.getFileNumber(fileNumberUI);
            try
            {
                MSVB.FileSystem.Unlock(fileNumber, fromRecord, toRecord);
            }
            catch (IOException)
            {
                try
                {
                    MSVB.FileSystem.FileAttr(fileNumber);
                    throw VBARuntimeException.CreateException(70);
                }
                catch (IOException)
                {
                    throw VBARuntimeException.CreateException(52);
                }
            }
        }

        /// <summary>
        /// Reads one line from a file and returns it without its terminator. Once a channel is
        /// known to have no stray LF, the library LineInput does the work. Otherwise the line is
        /// scanned in chunks, taken first from LineInputBuffer and then from the file, up to the
        /// first CR. The text after the terminator is kept in LineInputBuffer and the next line's
        /// byte start in SeekPosition, so the next call resumes there. A call with nothing left
        /// raises 62, and other IO failures raise 54.
        /// </summary>
        public static string LineInput(int fileNumberUI)
        {
            FileSystem.fileNumberCheck(fileNumberUI);
            int fileNumber = FileSystem.getFileNumber(fileNumberUI);
            try
            {
                // Library path: NUL characters are removed from the line it returns. The same is
                // done at the first-CR hand-over below.
                if (ReturnCodeLF.ContainsKey(fileNumber) && !ReturnCodeLF[fileNumber])
                {
                    string text = MSVB.FileSystem.LineInput(fileNumber);
                    if (text.IndexOf('\0') != -1)
                    {
                        return text.Replace("\0", "");
                    }
                    return text;
                }
                else
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    // Positions are byte positions, so each stretch of text is measured with
                    // Encoding.Default.GetByteCount; a character that takes two bytes in that
                    // encoding moves the position by two.
                    Encoding defaultEncoding = Encoding.Default;
                    long lineStart;
                    // A pending SeekPosition, set by an earlier LineInput or a deferred Seek, is
                    // where this line starts; otherwise it starts at the library's current
                    // position.
                    if (SeekPosition.ContainsKey(fileNumber))
                    {
                        lineStart = SeekPosition[fileNumber];
                    }
                    else
                    {
                        lineStart = MSVB.FileSystem.Seek(fileNumber);
                    }
                    // The length is read once per channel and reused until a write removes it.
                    if (!LOFPosition.ContainsKey(fileNumber))
                    {
                        LOFPosition.Add(fileNumber, MSVB.FileSystem.LOF(fileNumber));
                    }
                    // fileLength is the cached length, readPosition the byte position reached so
                    // far, and lineStart the start position that becomes the next line's start.
                    long fileLength = LOFPosition[fileNumber];
                    long readPosition = lineStart;
                    // Nothing is left after the last line: Line Input past the end is error 62.
                    if (MSVB.FileSystem.EOF(fileNumber) && (!LineInputBuffer.ContainsKey(fileNumber) || LineInputBuffer[fileNumber].Length == 0))
                    {
                        throw VBARuntimeException.CreateException(62);
                    }
                    // Each pass scans one chunk; the loop ends only by returning or by an
                    // exception.
                    while (true)
                    {
                        try
                        {
                            string chunk;
                            int chunkLength;
                            // Leftover text in the buffer is scanned before anything new is read
                            // from the file.
                            if (LineInputBuffer.ContainsKey(fileNumber))
                            {
                                chunk = LineInputBuffer[fileNumber];
                                chunkLength = chunk.Length;
                            }
                            else
                            {
                                // With more than 2048 bytes left, 1024 characters are read;
                                // otherwise half of the remaining bytes, so chunks shrink near the
                                // end. For example, 10 bytes left gives 5 characters, and 1 byte
                                // left gives 0, which the next line raises to 1.
                                chunkLength = (int)(fileLength - readPosition > 2048L ? LineInputBufferingSize : (fileLength - readPosition) / 2L);
                                chunkLength = ((chunkLength == 0) ? 1 : chunkLength);
                                chunk = MSVB.FileSystem.InputString(fileNumber, chunkLength);
                            }
                            // Only CR ends a line in this scan; an LF that does not follow a CR
                            // stays inside the returned text.
                            int crIndex = chunk.IndexOf("\r");
                            if (crIndex == -1)
                            {
                                // No terminator in this chunk: the whole chunk is kept, its bytes
                                // are counted, and the loop reads more.
                                readPosition += (long)defaultEncoding.GetByteCount(chunk);
                                stringBuilder.Append(chunk);
                                // The buffer is used up, so the position after it becomes the
                                // pending start, and the next pass reads fresh text from the file.
                                if (LineInputBuffer.ContainsKey(fileNumber))
                                {
                                    SeekPosition[fileNumber] = readPosition;
                                    LineInputBuffer.Remove(fileNumber);
                                }
                            }
                            else
                            {
                                // The first CR seen on a channel fixes ReturnCodeLF: an LF already
                                // gathered, or an LF left in this chunk after its CRLF pairs are
                                // removed, makes it true.
                                if (!ReturnCodeLF.ContainsKey(fileNumber))
                                {
                                    if (stringBuilder.ToString().IndexOf('\n') != -1)
                                    {
                                        ReturnCodeLF[fileNumber] = true;
                                    }
                                    else if (chunk.Replace("\r\n", "").IndexOf('\n') != -1)
                                    {
                                        ReturnCodeLF[fileNumber] = true;
                                    }
                                    else
                                    {
                                        ReturnCodeLF[fileNumber] = false;
                                    }
                                    // No stray LF: the position goes back to where this line began
                                    // and the library reads the line, so this call and every later
                                    // one on the channel use the library path.
                                    if (!ReturnCodeLF[fileNumber])
                                    {
                                        MSVB.FileSystem.Seek(fileNumber, lineStart);
                                        string line = MSVB.FileSystem.LineInput(fileNumber);
                                        if (line.IndexOf('\0') != -1)
                                        {
                                            return line.Replace("\0", "");
                                        }
                                        return line;
                                    }
                                }
                                // The line is the gathered text plus the chunk up to the CR.
                                stringBuilder.Append(chunk.Substring(0, crIndex));
                                // The CR is not the last character of the chunk, so the character
                                // after it can be checked here.
                                if (crIndex + 1 < chunkLength)
                                {
                                    // The next line starts after the line's bytes and its CR. For
                                    // example, lineStart 1 and the line "ab" give 1 + 2 + 1 = 4,
                                    // and a following LF makes it 5, the byte right after the
                                    // CRLF.
                                    lineStart += (long)defaultEncoding.GetByteCount(stringBuilder.ToString()) + 1L;
                                    if (chunk[crIndex + 1] == '\n')
                                    {
                                        lineStart += 1L;
                                        LineInputBuffer[fileNumber] = chunk.Substring(crIndex + 2);
                                    }
                                    else
                                    {
                                        LineInputBuffer[fileNumber] = chunk.Substring(crIndex + 1);
                                    }
                                }
                                else
                                {
                                    // The CR ended the chunk, so one more character is read to see
                                    // whether it is the LF of a CRLF; if it is not, it becomes the
                                    // buffered start of the next line.
                                    chunk = MSVB.FileSystem.InputString(fileNumber, 1);
                                    lineStart += (long)defaultEncoding.GetByteCount(stringBuilder.ToString()) + 1L;
                                    if (chunk == "\n")
                                    {
                                        lineStart += 1L;
                                        LineInputBuffer.Remove(fileNumber);
                                    }
                                    else
                                    {
                                        LineInputBuffer[fileNumber] = chunk;
                                    }
                                }
                                // Recording the start lets the next LineInput, Print, Write,
                                // Input, Get or Put begin at the true end of this line instead of
                                // where the chunked reads stopped.
                                SeekPosition[fileNumber] = lineStart;
                                return stringBuilder.ToString();
                            }
                        }
                        catch (EndOfStreamException)
                        {
                            // End of file while scanning returns the partial line collected so
                            // far; a call made with nothing left raised 62 before the scan.
                            LineInputBuffer.Remove(fileNumber);
                            return stringBuilder.ToString();
                        }
                    }
                }
            }
            catch (EndOfStreamException)
            {
                // An end of stream outside the scan, such as one from the library LineInput path,
                // raises 62.
                throw VBARuntimeException.CreateException(62);
            }
            catch (IOException)
            {
                throw VBARuntimeException.CreateException(54);
            }
        }

        /// <summary>
        /// Sets the output line width of an open file. Widths outside 0..255 raise 5, and a library
        /// IOException raises 52.
        /// </summary>
        public static void FileWidth(int fileNumberUI, int recordWidth)
        {
            FileSystem.fileNumberCheck(fileNumberUI);
            int fileNumber = FileSystem.getFileNumber(fileNumberUI);
            if (recordWidth < 0 || 255 < recordWidth)
            {
                throw VBARuntimeException.CreateException(5);
            }
            try
            {
                MSVB.FileSystem.FileWidth(fileNumber, recordWidth);
            }
            catch (IOException)
            {
                throw VBARuntimeException.CreateException(52);
            }
        }

        /// <summary>
        /// Writes a Print # statement. outputType marks Spc (1) and Tab (2) items; other items are
        /// formatted by getPrintString. A true charPos[i] joins item i with the following items
        /// into one string, and a false entry closes the group. The last entry decides whether the
        /// line stays open (true) or is ended (false). A pending SeekPosition is applied just
        /// before writing, and the line buffer and cached length are dropped afterwards.
        /// </summary>
        public static void Print(int fileNumberUI, Variant[] output, bool[] charPos, int[] outputType)
        {
            FileSystem.fileNumberCheck(fileNumberUI);
            int fileNumber = FileSystem.getFileNumber(fileNumberUI);
            ArrayList arrayList = new ArrayList();
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < output.Length; i++)
            {
                // Spc and Tab items first flush the text gathered so far, then go to the library
                // as SpcInfo and TabInfo values.
                if (outputType != null && outputType[i] != 0)
                {
                    if (stringBuilder.Length != 0)
                    {
                        arrayList.Add(stringBuilder.ToString());
                        stringBuilder.Remove(0, stringBuilder.Length);
                    }
                    switch (outputType[i])
                    {
                        case 1:
                            arrayList.Add(MSVB.FileSystem.SPC(output[i].ToInteger()));
                            break;
                        case 2:
                            // A Null argument selects the bare Tab form, with no column.
                            if (output[i].IsNullType())
                            {
                                arrayList.Add(MSVB.FileSystem.TAB());
                            }
                            else
                            {
                                arrayList.Add(MSVB.FileSystem.TAB(output[i].ToInteger()));
                            }
                            break;
                    }
                }
                else if (charPos[i])
                {
                    // Joined item: it is appended to the group, and the group is added as one
                    // entry here only if this is the last item; otherwise a later item closes the
                    // group.
                    stringBuilder.Append(FileSystem.getPrintString(output[i]));
                    if (i == output.Length - 1)
                    {
                        arrayList.Add(stringBuilder.ToString());
                    }
                }
                else if (stringBuilder.Length == 0)
                {
                    // A standalone item is added as its own entry.
                    arrayList.Add(FileSystem.getPrintString(output[i]));
                }
                else
                {
                    // This item closes a group: it is appended, and the whole group becomes one
                    // entry. For example, items A, B and C with charPos true, false, false give
                    // the entries "AB" and "C".
                    stringBuilder.Append(FileSystem.getPrintString(output[i]));
                    arrayList.Add(stringBuilder.ToString());
                    stringBuilder.Remove(0, stringBuilder.Length);
                }
            }
            // The pending position, such as the end of the last line read by LineInput, is applied
            // right before the write.
            if (SeekPosition.ContainsKey(fileNumber))
            {
                MSVB.FileSystem.Seek(fileNumber, SeekPosition[fileNumber]);
                SeekPosition.Remove(fileNumber);
            }
            // No items and no separators make a bare Print #, which writes an empty line.
            if (charPos.Length == 0)
            {
                MSVB.FileSystem.PrintLine(fileNumber, new object[]
                {
                    ""
                });
            }
            else if (charPos[charPos.Length - 1])
            {
                // A trailing joined item leaves the line open for the next Print; otherwise the
                // line is ended.
                MSVB.FileSystem.Print(fileNumber, arrayList.ToArray());
            }
            else
            {
                MSVB.FileSystem.PrintLine(fileNumber, arrayList.ToArray());
            }
            // The write moved the position and may have changed the length, so the read-ahead text
            // and the cached length no longer hold.
            LineInputBuffer.Remove(fileNumber);
            LOFPosition.Remove(fileNumber);
        }

        public static void DebugPrint(Variant[] output, bool[] charPos, int[] outputType)
        {
        }

        /// <summary>
        /// Writes a Write # statement. ByRef items are replaced by their values first. Items are
        /// gathered for the library Write, which adds the delimiters and quotes. Empty, Double,
        /// Object and Error items are instead formatted by getPreformattedWriteString and sent
        /// through Print, after whatever was gathered has been flushed. A false last charPos ends
        /// the line. As in Print, a pending SeekPosition is applied first, and the line buffer and
        /// cached length are dropped at the end.
        /// </summary>
        public static void Write(int fileNumberUI, Variant[] output, bool[] charPos, int[] outputType)
        {
            FileSystem.fileNumberCheck(fileNumberUI);
            for (int i = 0; i < output.Length; i++)
            {
                if (output[i].IsByRefType())
                {
                    output[i] = output[i].ByRefValue();
                }
            }
            int fileNumber = FileSystem.getFileNumber(fileNumberUI);
            ArrayList arrayList = new ArrayList();
            bool writePreformatted = false;
            string text = "";
            // Unlike Print, the pending position is applied before the items are formatted.
            if (SeekPosition.ContainsKey(fileNumber))
            {
                MSVB.FileSystem.Seek(fileNumber, SeekPosition[fileNumber]);
                SeekPosition.Remove(fileNumber);
            }
            for (int i = 0; i < output.Length; i++)
            {
                // Spc and Tab items join the gathered entries without flushing them.
                if (outputType != null && outputType[i] != 0)
                {
                    switch (outputType[i])
                    {
                        case 1:
                            arrayList.Add(MSVB.FileSystem.SPC(output[i].ToInteger()));
                            break;
                        case 2:
                            if (output[i].IsNullType())
                            {
                                arrayList.Add(MSVB.FileSystem.TAB());
                            }
                            else
                            {
                                arrayList.Add(MSVB.FileSystem.TAB(output[i].ToInteger()));
                            }
                            break;
                    }
                }
                else
                {
                    VariantTypeCode typeCode = output[i].GetTypeCode();
                    switch (typeCode)
                    {
                        case VariantTypeCode.Empty:
                        case VariantTypeCode.Double:
                        case VariantTypeCode.Object:
                        case VariantTypeCode.Error:
                            writePreformatted = true;
                            break;
                        // A String goes to the library Write unless getWriteString yields null, in
                        // which case it is handled like the preformatted types.
                        case VariantTypeCode.String:
                            {
                                object writeValue = FileSystem.getWriteString(output[i]);
                                if (writeValue == null)
                                {
                                    writePreformatted = true;
                                }
                                else
                                {
                                    arrayList.Add(writeValue);
                                }
                                break;
                            }
                        // Every other type code goes to the library Write as the object
                        // getWriteString returns.
                        default:
                            arrayList.Add(FileSystem.getWriteString(output[i]));
                            break;
                    }
                    if (writePreformatted)
                    {
                        // Entries gathered before this item are written with the library Write
                        // first, which keeps the output order.
                        if (arrayList.Count > 0)
                        {
                            MSVB.FileSystem.Write(fileNumber, arrayList.ToArray());
                            arrayList.Clear();
                        }
                        // A comma is added unless this is the last item and no trailing separator
                        // follows. For example, a Double in the middle of the list is printed as
                        // its text followed by a comma.
                        text = FileSystem.getPreformattedWriteString(output[i]) + ((i >= output.Length - 1 && !charPos[i]) ? "" : ",");
                        arrayList.Add(text);
                        // The line ends here only if this is the last item and the statement has
                        // no trailing separator; otherwise Print leaves the line open.
                        if (!charPos[charPos.Length - 1] && i >= output.Length - 1)
                        {
                            MSVB.FileSystem.PrintLine(fileNumber, arrayList.ToArray());
                        }
                        else
                        {
                            MSVB.FileSystem.Print(fileNumber, arrayList.ToArray());
                        }
                        arrayList.Clear();
                        writePreformatted = false;
                    }
                }
            }
            // The remaining gathered entries are written by Write when the statement ends in a
            // separator, and by WriteLine otherwise.
            if (arrayList.Count > 0)
            {
                if (charPos[charPos.Length - 1])
                {
                    MSVB.FileSystem.Write(fileNumber, arrayList.ToArray());
                }
                else
                {
                    MSVB.FileSystem.WriteLine(fileNumber, arrayList.ToArray());
                }
            }
            // A bare Write # writes an empty line.
            if (output.Length == 0 && charPos.Length == 0)
            {
                MSVB.FileSystem.PrintLine(fileNumber, new object[]
                {
                    ""
                });
            }
            LineInputBuffer.Remove(fileNumber);
            LOFPosition.Remove(fileNumber);
        }

        /// <summary>
        /// Reads an Input # statement into variables, in order. A pending SeekPosition is applied
        /// first; if that seek throws NotSupportedException, the first variable is set to Null and
        /// nothing is read. Only files opened for Input or Binary are read; other modes raise 54.
        /// Running out of data while a variable is read raises 62, after InputInnerWrapper has set
        /// that variable to Empty.
        /// </summary>
        public static void Input(int fileNumberUI, Variant[] variables, bool[] isVariants)
        {
            FileSystem.fileNumberCheck(fileNumberUI);
            int fileNumber = FileSystem.getFileNumber(fileNumberUI);
            if (SeekPosition.ContainsKey(fileNumber))
            {
                try
                {
                    MSVB.FileSystem.Seek(fileNumber, SeekPosition[fileNumber]);
                    SeekPosition.Remove(fileNumber);
                }
                catch (NotSupportedException)
                {
                    if (variables.Length != 0)
                    {
                        variables[0].SetValue(Variant.CreateNull());
                    }
                    return;
                }
            }
            // FileAttr gives the channel's open mode, which decides between reading and error 54.
            MSVB.OpenMode openMode = MSVB.FileSystem.FileAttr(fileNumber);
            switch (openMode)
            {
                case MSVB.OpenMode.Input:
                case MSVB.OpenMode.Binary:
                    try
                    {
                        FileSystem.InputInnerWrapper(fileNumber, variables, isVariants, openMode);
                        // Input moved the position, so the read-ahead text from LineInput no
                        // longer applies.
                        LineInputBuffer.Remove(fileNumber);
                        return;
                    }
                    catch (EndOfStreamException)
                    {
                        throw VBARuntimeException.CreateException(62);
                    }
            }
            throw VBARuntimeException.CreateException(54);
        }

        /// <summary>
        /// Reads each variable in turn through InputInner, sharing one StreamReader slot, so the
        /// reflection lookup runs at most once per statement. In Binary mode, when the reads end at
        /// end of file, it checks the last two bytes, and if they are not CRLF it flags the channel
        /// in EOFInInputStatementBinaryMode.
        /// </summary>
        private static void InputInnerWrapper(int fileNumber, Variant[] variables, bool[] isVariants, MSVB.OpenMode mode)
        {
            StreamReader reader = null;
            for (int i = 0; i < variables.Length; i++)
            {
                try
                {
                    FileSystem.InputInner(fileNumber, variables[i], isVariants[i], ref reader, mode);
                }
                catch (EndOfStreamException)
                {
                    // The variable that hit the end becomes Empty, earlier variables keep what
                    // they read, and the exception goes on to Input, which raises 62.
                    variables[i].SetValue(Variant.CreateEmpty());
                    throw;
                }
            }
            if (mode == MSVB.OpenMode.Binary && MSVB.FileSystem.EOF(fileNumber))
            {
                // Seek gives the 1-based position of the next byte, so position - 2 is where the
                // last two bytes begin; reading them brings the position back to the end.
                long position = MSVB.FileSystem.Seek(fileNumber);
                if (position > 1L)
                {
                    MSVB.FileSystem.Seek(fileNumber, position - 2L);
                    if (MSVB.FileSystem.InputString(fileNumber, 2) != "\r\n")
                    {
                        EOFInInputStatementBinaryMode.Add(fileNumber);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one field into variable. A typed target is read by the library Input into a local
        /// of matching type, and an InvalidCastException gives zero. A Variant target in Input mode
        /// peeks at the next character through the channel's StreamReader: a field starting with a
        /// digit, CR, LF, '#', '+', ',', '-' or '.' is read as an object and typed by what the
        /// library returns. Any other field, and any field read without a reader, is read as a
        /// string.
        /// </summary>
        private static void InputInner(int fileNumber, Variant variable, bool isVariant, ref StreamReader reader, MSVB.OpenMode mode)
        {
            if (!isVariant)
            {
                VariantTypeCode typeCode = variable.GetTypeCode();
                switch (typeCode)
                {
                    case VariantTypeCode.Integer:
                        {
                            int intValue = 0;
                            try
                            {
                                MSVB.FileSystem.Input(fileNumber, ref intValue);
                            }
                            catch (InvalidCastException)
                            {
                                intValue = 0;
                            }
                            variable.SetValue(Variant.CreateLong(intValue));
                            break;
                        }
                    case VariantTypeCode.Long:
                        {
                            long longValue = 0L;
                            try
                            {
                                MSVB.FileSystem.Input(fileNumber, ref longValue);
                            }
                            catch (InvalidCastException)
                            {
                                longValue = 0L;
                            }
                            variable.SetValue(Variant.CreateLongLong(longValue));
                            break;
                        }
                    case VariantTypeCode.Double:
                        {
                            double doubleValue = 0.0;
                            try
                            {
                                MSVB.FileSystem.Input(fileNumber, ref doubleValue);
                            }
                            catch (InvalidCastException)
                            {
                                doubleValue = 0.0;
                            }
                            variable.SetValue(Variant.CreateDouble(doubleValue));
                            break;
                        }
                    case VariantTypeCode.Single:
                        {
                            float singleValue = 0f;
                            try
                            {
                                MSVB.FileSystem.Input(fileNumber, ref singleValue);
                            }
                            catch (InvalidCastException)
                            {
                                singleValue = 0f;
                            }
                            variable.SetValue(Variant.CreateSingle(singleValue));
                            break;
                        }
                    case VariantTypeCode.Byte:
                        {
                            byte b = 0;
                            try
                            {
                                MSVB.FileSystem.Input(fileNumber, ref b);
                            }
                            catch (InvalidCastException)
                            {
                                b = 0;
                            }
                            variable.SetValue(Variant.CreateByte(b));
                            break;
                        }
                    case VariantTypeCode.Date:
                        {
                            string value = "";
                            try
                            {
                                MSVB.FileSystem.Input(fileNumber, ref value);
                            }
                            catch (InvalidCastException)
                            {
                            }
                            // The text is read whole and parsed by parseDate; a false result
                            // raises 6.
                            if (!FileSystem.parseDate(ref variable, value))
                            {
                                throw VBARuntimeException.CreateException(6);
                            }
                            break;
                        }
                    case VariantTypeCode.ByteString:
                        {
                            string s = "";
                            MSVB.FileSystem.Input(fileNumber, ref s);
                            // The text is stored as its UTF-16 bytes, and the variable is then
                            // changed to the String type.
                            byte[] bytes = Encoding.Unicode.GetBytes(s.ToString());
                            variable.SetValue(Variant.CreateByteString(bytes));
                            variable.ChangeType(VariantTypeCode.String, 0);
                            break;
                        }
                    default:
                        {
                            string text = "";
                            MSVB.FileSystem.Input(fileNumber, ref text);
                            variable.SetValue(Variant.CreateString(text));
                            break;
                        }
                }
                return;
            }
            // The StreamReader is looked up at most once per statement, only in Input mode, and
            // never after an earlier lookup failed. It is reached by reflection through the
            // non-public library members GetChannelObj and GetStreamReader, so a library without
            // them ends up in the catch blocks.
            if (reader == null && !StreamReaderError && mode == MSVB.OpenMode.Input)
            {
                try
                {
                    object[] args = new object[]
                    {
                        Assembly.GetCallingAssembly(),
                        fileNumber
                    };
                    object channel = typeof(MSVB.FileSystem).InvokeMember("GetChannelObj", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, null, args);
                    if (channel != null)
                    {
                        object streamReader = channel.GetType().InvokeMember("GetStreamReader", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, channel, null);
                        if (streamReader != null)
                        {
                            reader = streamReader as StreamReader;
                        }
                    }
                }
                catch (TargetInvocationException ex)
                {
                    VBARuntime.Util.MacroErrInfoUtil.MacroExecuteErrLog(ex, "Input Reflection Error");
                    // An IOException inside the invoked member is a file failure, not a missing
                    // member, so the lookup stays allowed for later calls; any other failure
                    // disables it.
                    if (ex.InnerException == null || !(ex.InnerException is IOException))
                    {
                        StreamReaderError = true;
                    }
                }
                catch (Exception ex)
                {
                    VBARuntime.Util.MacroErrInfoUtil.MacroExecuteErrLog(ex, "Input Reflection Error");
                    StreamReaderError = true;
                }
            }
            // Without a reader, readAsString stays true and the field is read as text. nextChar
            // keeps the first non-blank character for the Error check further down.
            bool readAsString = true;
            int nextChar = -1;
            if (reader != null)
            {
                while (true)
                {
                    // Peek shows the next character without consuming it. Tab, space and U+3000
                    // are consumed one at a time and skipped.
                    nextChar = reader.Peek();
                    // The digits 0 to 9 mark a numeric field.
                    if (48 <= nextChar && nextChar < 58)
                    {
                        readAsString = false;
                    }
                    if (nextChar == 9 || nextChar == 32 || nextChar == 12288)
                    {
                        MSVB.FileSystem.InputString(fileNumber, 1);
                        continue;
                    }
                    // LF, CR, '#', '+', ',', '-' and '.' also leave the typing to the library's
                    // object Input.
                    if (nextChar == 10 || nextChar == 13 || nextChar == 35 || nextChar == 43 || nextChar == 44 || nextChar == 45 || nextChar == 46)
                    {
                        readAsString = false;
                    }
                    break;
                }
            }
            if (readAsString)
            {
                string text = "";
                MSVB.FileSystem.Input(fileNumber, ref text);
                variable.SetValue(Variant.CreateString(text));
                return;
            }
            object obj3 = null;
            // The library chooses the type of obj3 from the field's text, and each branch below
            // turns that type into the matching Variant.
            MSVB.FileSystem.Input(fileNumber, ref obj3);
            // A null result becomes Empty.
            if (obj3 == null)
            {
                variable.SetValue(Variant.CreateEmpty());
                return;
            }
            if (obj3 is string)
            {
                variable.SetValue(Variant.CreateString(obj3.ToString()));
                return;
            }
            if (obj3 is DateTime)
            {
                variable.SetValue(Variant.CreateDate((DateTime)obj3));
                return;
            }
            if (obj3 is bool)
            {
                variable.SetValue(Variant.CreateBoolean((bool)obj3));
                return;
            }
            if (obj3 is double)
            {
                variable.SetValue(Variant.CreateDouble((double)obj3));
                return;
            }
            if (obj3 is byte)
            {
                variable.SetValue(Variant.CreateByte((byte)obj3));
                return;
            }
            if (obj3 is short)
            {
                variable.SetValue(Variant.CreateInteger((short)obj3));
                return;
            }
            // A decimal inside the Currency range with at most four decimal places becomes
            // Currency, otherwise Decimal. For example, 1.2345 times 10000 is the whole number
            // 12345, so it becomes Currency, while 1.23456 gives 12345.6 and stays Decimal.
            if (obj3 is decimal)
            {
                if (decimal.FromOACurrency(-9223372036854775808L) <= (decimal)obj3 && (decimal)obj3 <= decimal.FromOACurrency(9223372036854775807L))
                {
                    decimal scaled = (decimal)obj3 * 10000m;
                    if (scaled == decimal.Floor(scaled))
                    {
                        variable.SetValue(Variant.CreateCurrency(decimal.ToOACurrency((decimal)obj3)));
                        return;
                    }
                    variable.SetValue(Variant.CreateDecimal((decimal)obj3));
                    return;
                }
                else
                {
                    variable.SetValue(Variant.CreateDecimal((decimal)obj3));
                    return;
                }
            }
            else if (obj3 is System.DBNull)
            {
                variable.SetValue(Variant.CreateNull());
                return;
            }
            else
            {
                if (obj3 is float)
                {
                    variable.SetValue(Variant.CreateSingle((float)obj3));
                    return;
                }
                // An int becomes an Error value when the field began with '#' (code 35), and a
                // Long otherwise.
                if (obj3 is int)
                {
                    if (nextChar == 35)
                    {
                        variable.SetValue(Variant.CreateError((int)obj3));
                        return;
                    }
                    variable.SetValue(Variant.CreateLong((int)obj3));
                    return;
                }
                else
                {
                    if (obj3 is long)
                    {
                        variable.SetValue(Variant.CreateLongLong((long)obj3));
                        return;
                    }
                    // Any other type is kept as its text.
                    variable.SetValue(Variant.CreateString(obj3.ToString()));
                    return;
                }
            }
        }

        /// <summary>
        /// Parses a date written between '#' signs. A 12-character value is read as year, month and
        /// day at fixed positions, and a 21-character value adds hour, minute and second. Only the
        /// digit positions are read; the characters between them are not checked. Returns true
        /// after storing the date, and false for any other shape or an overflowing number. Values
        /// that the DateTime constructor rejects are not caught here.
        /// </summary>
        private static bool parseDate(ref Variant variable, string value)
        {
            if (value.Length > 0 && value[0] == '#' && value[value.Length - 1] == '#')
            {
                try
                {
                    if (value.Length == 12)
                    {
                        int year = int.Parse(value.Substring(1, 4));
                        int month = int.Parse(value.Substring(6, 2));
                        int day = int.Parse(value.Substring(9, 2));
                        DateTime date = new DateTime(year, month, day);
                        variable.SetValue(Variant.CreateDate(date));
                        return true;
                    }
                    else if (value.Length == 21)
                    {
                        int year = int.Parse(value.Substring(1, 4));
                        int month = int.Parse(value.Substring(6, 2));
                        int day = int.Parse(value.Substring(9, 2));
                        int hour = int.Parse(value.Substring(12, 2));
                        int minute = int.Parse(value.Substring(15, 2));
                        int second = int.Parse(value.Substring(18, 2));
                        DateTime date = new DateTime(year, month, day, hour, minute, second);
                        variable.SetValue(Variant.CreateDate(date));
                        return true;
                    }
                }
                catch (FormatException)
                {
                    // A non-numeric part returns true without setting the variable, so InputInner
                    // raises no error for it.
                    return true;
                }
                catch (OverflowException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Writes a Put # statement to a file opened for Random or Binary; other modes raise 54.
        /// recordNumber is the record (Random) or byte position (Binary), and -1 means the current
        /// position. From index start on, StringIsFixedLength has one entry per String met in
        /// order: 0 for a variable-length string, otherwise its fixed byte length. Variant targets
        /// go to FilePutObject, Random-mode UDTs are packed into one record, and other typed values
        /// go through filePut.
        /// </summary>
        public static void FilePut(int fileNumberUI, Variant value, RuntimeModuleBase module, long recordNumber, bool isVariant, int[] StringIsFixedLength, int start)
        {
            FileSystem.fileNumberCheck(fileNumberUI);
            int fileNumber = FileSystem.getFileNumber(fileNumberUI);
            // stringIndex moves through StringIsFixedLength as the Binary walk meets strings.
            int stringIndex = start;
            MSVB.OpenMode openMode = MSVB.FileSystem.FileAttr(fileNumber);
            switch (openMode)
            {
                case MSVB.OpenMode.Random:
                case MSVB.OpenMode.Binary:
                    try
                    {
                        if (SeekPosition.ContainsKey(fileNumber))
                        {
                            MSVB.FileSystem.Seek(fileNumber, SeekPosition[fileNumber]);
                            SeekPosition.Remove(fileNumber);
                        }
                        if (isVariant)
                        {
                            MSVB.FileSystem.FilePutObject(fileNumber, value.ToObject(), recordNumber);
                        }
                        else
                        {
                            VariantTypeCode typeCode = value.GetTypeCode();
                            switch (typeCode)
                            {
                                case VariantTypeCode.UDT:
                                    // Binary UDT: each non-null public field is written in turn by
                                    // filePut at its own byte position.
                                    if (openMode == MSVB.OpenMode.Binary)
                                    {
                                        object udt = value.GetUDT();
                                        // In a Binary file the record number is a byte position,
                                        // so each field goes right after the previous one. For
                                        // example, starting at 1, an Integer field of length 2
                                        // puts the next field at 3.
                                        long fieldRecordNumber = recordNumber;
                                        FieldInfo[] fields = udt.GetType().GetFields();
                                        for (int i = 0; i < fields.Length; i++)
                                        {
                                            object fieldValue = fields[i].GetValue(udt);
                                            if (fieldValue != null)
                                            {
                                                Variant variant = Variant.FromObject(fieldValue);
                                                int fieldLength = 0;
                                                typeCode = variant.GetTypeCode();
                                                // Field types outside this list write nothing and
                                                // report length 0, so the next field goes where this
                                                // one would have been.
                                                switch (typeCode)
                                                {
                                                    case VariantTypeCode.Empty:
                                                    case VariantTypeCode.Boolean:
                                                    case VariantTypeCode.Byte:
                                                    case VariantTypeCode.Integer:
                                                    case VariantTypeCode.Long:
                                                    case VariantTypeCode.LongLong:
                                                    case VariantTypeCode.Single:
                                                    case VariantTypeCode.Double:
                                                    case VariantTypeCode.Currency:
                                                    case VariantTypeCode.Decimal:
                                                    case VariantTypeCode.String:
                                                    case VariantTypeCode.Date:
                                                    case VariantTypeCode.Object:
                                                    case VariantTypeCode.Array:
                                                        FileSystem.filePut(fileNumber, openMode, fieldValue, variant, module, fieldRecordNumber, isVariant, StringIsFixedLength, ref stringIndex, ref fieldLength);
                                                        break;
                                                }
                                                // -1 means the current position, which the library
                                                // advances by itself, so it is left as it is.
                                                if (fieldRecordNumber != -1L)
                                                {
                                                    fieldRecordNumber += (long)fieldLength;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Random UDT: the field bytes are built by addByte into
                                        // one buffer and written as a single record.
                                        byte[] recordBytes = new byte[0];
                                        object udt = value.GetUDT();
                                        FieldInfo[] fields = udt.GetType().GetFields();
                                        for (int j = 0; j < fields.Length; j++)
                                        {
                                            object fieldValue = fields[j].GetValue(udt);
                                            if (fieldValue != null)
                                            {
                                                Variant v = Variant.FromObject(fieldValue);
                                                // addByte moves start through StringIsFixedLength;
                                                // the Binary path uses stringIndex instead.
                                                FileSystem.addByte(fieldValue, v, ref recordBytes, StringIsFixedLength, ref start);
                                            }
                                        }
                                        // A record shorter than the file's record length is padded
                                        // with zero bytes. For example, 10 bytes of fields in a
                                        // 16-byte record get 6 zero bytes.
                                        if (RecordLengthList.ContainsKey(fileNumber) && recordBytes.Length < RecordLengthList[fileNumber])
                                        {
                                            byte[] padding = new byte[RecordLengthList[fileNumber] - recordBytes.Length];
                                            recordBytes = recordBytes.Concat(padding).ToArray<byte>();
                                        }
                                        // The two false flags make the library write the bytes
                                        // alone, without an array descriptor or a string length.
                                        MSVB.FileSystem.FilePut(fileNumber, recordBytes, recordNumber, false, false);
                                    }
                                    break;
                                default:
                                    {
                                        int length = 0;
                                        // Every other type, String and Array included, is written
                                        // by filePut at recordNumber.
                                        FileSystem.filePut(fileNumber, openMode, null, value, module, recordNumber, isVariant, StringIsFixedLength, ref stringIndex, ref length);
                                        break;
                                    }
                            }
                        }
                        LineInputBuffer.Remove(fileNumber);
                        LOFPosition.Remove(fileNumber);
                    }
                    catch (ArgumentException)
                    {
                        throw VBARuntimeException.CreateException(63);
                    }
                    catch (IOException)
                    {
                        // While the file is still open, the error is 59 in Random mode (a record
                        // longer than the record length), otherwise 70; if not, it is 54.
                        if (FileNumberList.ContainsKey(fileNumberUI))
                        {
                            if (openMode == MSVB.OpenMode.Random)
                            {
                                throw VBARuntimeException.CreateException(59);
                            }
                            throw VBARuntimeException.CreateException(70);
                        }
                        else
                        {
                            throw VBARuntimeException.CreateException(54);
                        }
                    }
                    break;
                default:
                    throw VBARuntimeException.CreateException(54);
            }
        }

        /// <summary>
        /// Writes one typed value at recordNumber and sets length to the byte count the caller uses
        /// to place the next field. Structured values recurse: UDT arrays element by element, UDTs
        /// field by field, and arrays by element, with Random-mode arrays packed into one record
        /// through addByte. In Binary mode, once the first piece of a structure is placed,
        /// recordNumber becomes -1 and the rest follows at the current position. start moves
        /// through StringIsFixedLength as strings are met.
        /// </summary>
        private static void filePut(int fileNumber, MSVB.OpenMode mode, object obj, Variant variable, RuntimeModuleBase module, long recordNumber, bool isVariant, int[] StringIsFixedLength, ref int start, ref int length)
        {
            if (isVariant)
            {
                MSVB.FileSystem.FilePutObject(fileNumber, variable.ToObject(), recordNumber);
                return;
            }
            VariantTypeCode typeCode = variable.GetTypeCode();
            switch (typeCode)
            {
                case VariantTypeCode.Object:
                    {
                        DllWrapper.UDTArrayHelper udtArrayHelper = null;
                        // A UDT array writes each element in turn, the first one at recordNumber.
                        if (obj is VBARuntime.Model.UDTArray)
                        {
                            VBARuntime.Model.UDTArray udtArray = (VBARuntime.Model.UDTArray)obj;
                            udtArrayHelper = new DllWrapper.UDTArrayHelper(udtArray);
                            for (int i = 0; i < udtArrayHelper.Count; i++)
                            {
                                int[] indices = udtArrayHelper.GetIndices(i);
                                object element = udtArray.GetElement(indices);
                                Variant variant = Variant.FromObject(element);
                                FileSystem.filePut(fileNumber, mode, element, variant, module, recordNumber, false, StringIsFixedLength, ref start, ref length);
                                if (mode == MSVB.OpenMode.Binary)
                                {
                                    recordNumber = -1L;
                                }
                            }
                            return;
                        }
                        // Any other non-array object has its non-null public fields written; a
                        // plain Array writes nothing here.
                        if (!(obj is Array))
                        {
                            long fieldRecordNumber = recordNumber;
                            FieldInfo[] fields = obj.GetType().GetFields();
                            for (int i = 0; i < fields.Length; i++)
                            {
                                object value = fields[i].GetValue(obj);
                                if (value != null)
                                {
                                    Variant fieldVariant = Variant.FromObject(value);
                                    fieldVariant.ChangeValue();
                                    int fieldLength = 0;
                                    typeCode = fieldVariant.GetTypeCode();
                                    switch (typeCode)
                                    {
                                        case VariantTypeCode.Boolean:
                                        case VariantTypeCode.Byte:
                                        case VariantTypeCode.Integer:
                                        case VariantTypeCode.Long:
                                        case VariantTypeCode.LongLong:
                                        case VariantTypeCode.Single:
                                        case VariantTypeCode.Double:
                                        case VariantTypeCode.Currency:
                                        case VariantTypeCode.Decimal:
                                        case VariantTypeCode.String:
                                        case VariantTypeCode.Date:
                                        case VariantTypeCode.Object:
                                        case VariantTypeCode.Array:
                                        case VariantTypeCode.UDT:
                                            // Nested fields all get recordNumber; in Binary mode
                                            // it is -1 after the first field, so the rest follow
                                            // it.
                                            FileSystem.filePut(fileNumber, mode, value, fieldVariant, module, recordNumber, isVariant, StringIsFixedLength, ref start, ref fieldLength);
                                            break;
                                    }
                                    if (fieldRecordNumber != -1L)
                                    {
                                        fieldRecordNumber += (long)fieldLength;
                                    }
                                }
                                if (mode == MSVB.OpenMode.Binary)
                                {
                                    recordNumber = -1L;
                                }
                            }
                        }
                        return;
                    }
                case VariantTypeCode.Array:
                    {
                        if (mode == MSVB.OpenMode.Binary)
                        {
                            VBARuntime.Model.VariantArray variantArray = variable.GetArray();
                            if (variantArray.Length > 0)
                            {
                                // An array of Strings uses one StringIsFixedLength entry for all
                                // its elements. Each element gets a one-entry copy of that entry
                                // and its own index 0, and start moves on once for the whole
                                // array.
                                if (variantArray.GetElement(variantArray.GetLowerBound()).GetTypeCode() == VariantTypeCode.String)
                                {
                                    int[] fixedLength = new int[1];
                                    for (int k = variantArray.GetLowerBound(); k <= variantArray.GetUpperBound(); k++)
                                    {
                                        fixedLength[0] = StringIsFixedLength[start];
                                        int elementStart = 0;
                                        FileSystem.filePut(fileNumber, mode, null, variantArray.GetElement(k), module, recordNumber, false, fixedLength, ref elementStart, ref length);
                                        recordNumber = -1L;
                                    }
                                    start++;
                                    return;
                                }
                                // Other element types share start and are written one after
                                // another.
                                for (int m = variantArray.GetLowerBound(); m <= variantArray.GetUpperBound(); m++)
                                {
                                    FileSystem.filePut(fileNumber, mode, null, variantArray.GetElement(m), module, recordNumber, false, StringIsFixedLength, ref start, ref length);
                                    recordNumber = -1L;
                                }
                                return;
                            }
                        }
                        else
                        {
                            // Random array: the elements are packed by addByte and written as one
                            // record, as bytes only.
                            VBARuntime.Model.VariantArray recordArray = variable.GetArray();
                            byte[] buffer = new byte[0];
                            for (int n = recordArray.GetLowerBound(); n <= recordArray.GetUpperBound(); n++)
                            {
                                Variant arrayElement = recordArray.GetElement(n);
                                FileSystem.addByte(null, arrayElement, ref buffer, StringIsFixedLength, ref start);
                            }
                            MSVB.FileSystem.FilePut(fileNumber, buffer, recordNumber, false, false);
                            return;
                        }
                        // A Binary array with no elements writes nothing.
                        break;
                    }
                // Scalars are written by the library at recordNumber, and length is the byte count
                // this code uses to place the next field.
                case VariantTypeCode.Byte:
                    MSVB.FileSystem.FilePut(fileNumber, variable.ToByte(), recordNumber);
                    length = 1;
                    break;
                case VariantTypeCode.Boolean:
                    MSVB.FileSystem.FilePut(fileNumber, variable.ToBoolean(), recordNumber);
                    length = 1;
                    break;
                case VariantTypeCode.Integer:
                    MSVB.FileSystem.FilePut(fileNumber, variable.ToInteger(), recordNumber);
                    length = 2;
                    break;
                case VariantTypeCode.Long:
                    MSVB.FileSystem.FilePut(fileNumber, variable.ToLong(), recordNumber);
                    length = 4;
                    break;
                case VariantTypeCode.LongLong:
                    MSVB.FileSystem.FilePut(fileNumber, variable.ToLongLong(), recordNumber);
                    length = 8;
                    break;
                case VariantTypeCode.Date:
                    MSVB.FileSystem.FilePut(fileNumber, variable.ToDate(), recordNumber);
                    length = 8;
                    break;
                case VariantTypeCode.Double:
                    MSVB.FileSystem.FilePut(fileNumber, variable.ToDouble(), recordNumber);
                    length = 8;
                    break;
                case VariantTypeCode.Single:
                    MSVB.FileSystem.FilePut(fileNumber, variable.ToSingle(), recordNumber);
                    length = 4;
                    break;
                case VariantTypeCode.Currency:
                    MSVB.FileSystem.FilePut(fileNumber, variable.ToCurrencyValue(), recordNumber);
                    length = 8;
                    break;
                case VariantTypeCode.Decimal:
                    // A Decimal is written here only when the target is a Variant: two 16-bit
                    // values of 14, the count of decimal places, a 32-bit zero and then the
                    // decimal itself, which makes 2 + 2 + 2 + 4 + 16 = 26 bytes.
                    if (variable.IsVariantType())
                    {
                        MSVB.FileSystem.FilePut(fileNumber, (short)14, recordNumber);
                        MSVB.FileSystem.FilePut(fileNumber, (short)14, recordNumber);
                        // Decimal places are counted after trailing zeros are trimmed. For
                        // example, 12.500 becomes "12.5", one place, while 100 becomes "1" with no
                        // point, zero places.
                        string text = variable.ToDecimal().ToString().TrimEnd(new char[]
                        {
                            '0'
                        });
                        int pointIndex = text.IndexOf('.');
                        short decimalPlaces = 0;
                        if (pointIndex != -1)
                        {
                            decimalPlaces = (short)text.Substring(pointIndex + 1).Length;
                        }
                        MSVB.FileSystem.FilePut(fileNumber, decimalPlaces, recordNumber);
                        MSVB.FileSystem.FilePut(fileNumber, 0, recordNumber);
                        MSVB.FileSystem.FilePut(fileNumber, variable.ToDecimal(), recordNumber);
                        length = 26;
                        return;
                    }
                    break;
                case VariantTypeCode.String:
                    {
                        byte[] bytes;
                        byte[] fixedBytes;
                        if (mode == MSVB.OpenMode.Binary)
                        {
                            // Binary string: its bytes in Encoding.Default, with length starting
                            // at their count.
                            bytes = Encoding.Default.GetBytes(variable.ToString());
                            fixedBytes = null;
                            length = bytes.Length;
                            // What follows a descriptor is written right after it, not again at
                            // recordNumber.
                            if (variable.IsVariantType())
                            {
                                MSVB.FileSystem.FilePut(fileNumber, (short)8, recordNumber);
                                recordNumber = -1L;
                                length += 2;
                            }
                            // An entry in StringIsFixedLength decides the layout; without one, the
                            // library writes the text as a fixed-length string, with no length
                            // before it.
                            if (start < StringIsFixedLength.Length)
                            {
                                if (StringIsFixedLength[start] == 0)
                                {
                                    // Variable-length: a 16-bit byte count goes first and the text
                                    // right after it. For example, "abc" writes 3 and then 3
                                    // bytes, so length is 5.
                                    MSVB.FileSystem.FilePut(fileNumber, (short)bytes.Length, recordNumber);
                                    recordNumber = -1L;
                                    length += 2;
                                }
                                else if (length != StringIsFixedLength[start])
                                {
                                    // A fixed length N that differs from the byte count: N bytes
                                    // of the text are copied into an N-byte buffer, and length
                                    // counts N.
                                    fixedBytes = new byte[StringIsFixedLength[start]];
                                    Array.Copy(bytes, fixedBytes, StringIsFixedLength[start]);
                                    length += StringIsFixedLength[start] - bytes.Length;
                                    bytes = fixedBytes;
                                }
                                // The entry is used up whichever branch was taken.
                                start++;
                                MSVB.FileSystem.FilePut(fileNumber, bytes, recordNumber, false, false);
                                return;
                            }
                            MSVB.FileSystem.FilePut(fileNumber, variable.ToString(), recordNumber, true);
                            return;
                        }
                        else
                        {
                            // Random string: a Variant target is first marked with the 16-bit
                            // value 8.
                            if (variable.IsVariantType())
                            {
                                MSVB.FileSystem.FilePut(fileNumber, (short)8, recordNumber);
                            }
                            // The library writes the text fixed-length when the next entry is
                            // positive, and with its own length descriptor otherwise. start moves
                            // on only when an entry exists, because && skips start++ when the
                            // index is out of range.
                            bool useFixedLength = start < StringIsFixedLength.Length && 0 < StringIsFixedLength[start++];
                            MSVB.FileSystem.FilePut(fileNumber, variable.ToString(), recordNumber, useFixedLength);
                            return;
                        }
                    }
                // Other types go to FilePutObject and are counted as 2 bytes.
                default:
                    MSVB.FileSystem.FilePutObject(fileNumber, variable.ToObject(), recordNumber);
                    length = 2;
                    break;
            }
        }

        /// <summary>
        /// Reads a Get # statement into variable from a file opened for Random or Binary; other
        /// modes raise 54. It applies a pending SeekPosition, notes the position, and reads
        /// according to the target's type: UDTs field by field in Binary or as one decoded record
        /// in Random, scalars and strings through fileGet, and arrays element by element or as one
        /// Random record. Afterwards it updates the end-of-file flag and drops the text LineInput
        /// had buffered.
        /// </summary>
        public static void FileGet(int fileNumberUI, Variant variable, RuntimeModuleBase module, long recordNumber, bool isVariant, int[] StringIsFixedLength, int start)
        {
            FileSystem.fileNumberCheck(fileNumberUI);
            int fileNumber = FileSystem.getFileNumber(fileNumberUI);
            // Random records are 128 bytes unless FileOpen was given a record length other than
            // -1.
            int recordLength = 128;
            if (RecordLengthList.ContainsKey(fileNumber) && RecordLengthList[fileNumber] != -1)
            {
                recordLength = RecordLengthList[fileNumber];
            }
            // The cached length bounds the last Random UDT record, which may be shorter than a
            // full record.
            if (!LOFPosition.ContainsKey(fileNumber))
            {
                LOFPosition.Add(fileNumber, MSVB.FileSystem.LOF(fileNumber));
            }
            long fileLength = LOFPosition[fileNumber];
            int stringIndex = start;
            MSVB.OpenMode openMode = MSVB.FileSystem.FileAttr(fileNumber);
            switch (openMode)
            {
                case MSVB.OpenMode.Random:
                case MSVB.OpenMode.Binary:
                    try
                    {
                        if (SeekPosition.ContainsKey(fileNumber))
                        {
                            MSVB.FileSystem.Seek(fileNumber, SeekPosition[fileNumber]);
                            SeekPosition.Remove(fileNumber);
                        }
                        // The position before the Get tells whether it could read a whole value.
                        long position = MSVB.FileSystem.Seek(fileNumber);
                        VariantTypeCode typeCode = variable.GetTypeCode();
                        switch (typeCode)
                        {
                            case VariantTypeCode.UDT:
                                if (openMode == MSVB.OpenMode.Binary)
                                {
                                    object udt = variable.GetUDT();
                                    long fieldRecordNumber = recordNumber;
                                    FieldInfo[] fields = udt.GetType().GetFields();
                                    // A UDT array is read element by element at recordNumber and
                                    // then stored back into variable.
                                    if (udt is VBARuntime.Model.UDTArray)
                                    {
                                        VBARuntime.Model.UDTArray udtArray = (VBARuntime.Model.UDTArray)udt;
                                        DllWrapper.UDTArrayHelper udtArrayHelper = new DllWrapper.UDTArrayHelper(udtArray);
                                        for (int i = 0; i < udtArrayHelper.Count; i++)
                                        {
                                            int[] indices = udtArrayHelper.GetIndices(i);
                                            object element = udtArray.GetElement(indices);
                                            Variant variant = Variant.FromObject(element);
                                            int elementLength = 0;
                                            FileSystem.fileGet(fileNumber, element, variant, module, recordNumber, false, StringIsFixedLength, ref stringIndex, ref elementLength);
                                        }
                                        DllWrapper.ToVariant(module, udt, ref variable);
                                    }
                                    else
                                    {
                                        // A plain UDT is read field by field from
                                        // fieldRecordNumber on, and each read's length moves it to
                                        // the next field.
                                        int fieldIndex = 0;
                                        while (fieldIndex < fields.Length)
                                        {
                                            try
                                            {
                                                object value = fields[fieldIndex].GetValue(udt);
                                                int fieldLength = 0;
                                                // A null field is read with FileGetObject and stored
                                                // as an Object Variant.
                                                if (value == null)
                                                {
                                                    object obj = value;
                                                    MSVB.FileSystem.FileGetObject(fileNumber, ref obj, fieldRecordNumber);
                                                    fields[fieldIndex].SetValue(udt, Variant.CreateObject(obj));
                                                }
                                                else
                                                {
                                                    Variant variant2 = Variant.FromObject(value);
                                                    typeCode = variant2.GetTypeCode();
                                                    switch (typeCode)
                                                    {
                                                        case VariantTypeCode.Boolean:
                                                        case VariantTypeCode.Byte:
                                                        case VariantTypeCode.Integer:
                                                        case VariantTypeCode.Long:
                                                        case VariantTypeCode.LongLong:
                                                        case VariantTypeCode.Single:
                                                        case VariantTypeCode.Double:
                                                        case VariantTypeCode.Currency:
                                                        case VariantTypeCode.Decimal:
                                                        case VariantTypeCode.String:
                                                        case VariantTypeCode.Date:
                                                        case VariantTypeCode.Object:
                                                        case VariantTypeCode.Array:
                                                        case VariantTypeCode.FixedLengthString:
                                                        case VariantTypeCode.UDT:
                                                            {
                                                                // The value read replaces the field in udt, which
                                                                // DllWrapper.ToVariant later stores into variable.
                                                                Variant value2 = FileSystem.fileGet(fileNumber, value, variant2, module, fieldRecordNumber, isVariant, StringIsFixedLength, ref stringIndex, ref fieldLength);
                                                                fields[fieldIndex].SetValue(udt, value2);
                                                                break;
                                                            }
                                                    }
                                                }
                                                if (fieldRecordNumber != -1L)
                                                {
                                                    fieldRecordNumber += (long)fieldLength;
                                                }
                                            }
                                            catch (EndOfStreamException)
                                            {
                                                // Running out of data stops the walk; fields not yet
                                                // reached keep their values, and the UDT is still
                                                // stored.
                                                break;
                                            }
                                            fieldIndex++;
                                        }
                                        DllWrapper.ToVariant(module, udt, ref variable);
                                    }
                                }
                                else
                                {
                                    object udt = variable.GetUDT();
                                    FieldInfo[] fields = udt.GetType().GetFields();
                                    // Byte offset of the record to read (Seek gives record numbers
                                    // in Random mode).
                                    long recordOffset = (((recordNumber == -1L) ? MSVB.FileSystem.Seek(fileNumber) : recordNumber) - 1L) * (long)recordLength;
                                    // If less than one record remains, the buffer shrinks to what
                                    // is left. For example, record length 128, a 300-byte file and
                                    // record 3 give an offset of 256 and a 44-byte read.
                                    if (0L < fileLength - recordOffset && fileLength - recordOffset < (long)recordLength)
                                    {
                                        recordLength = (int)(fileLength - recordOffset);
                                    }
                                    Array buffer = new byte[recordLength];
                                    // The whole record is read as bytes, with no descriptor, and
                                    // then decoded field by field.
                                    MSVB.FileSystem.FileGet(fileNumber, ref buffer, recordNumber, false, false);
                                    byte[] bytes = (byte[])buffer;
                                    // bufferIndex is the decoding position within the record; all
                                    // fields share it, so each starts where the previous one
                                    // ended.
                                    int bufferIndex = 0;
                                    for (int j = 0; j < fields.Length; j++)
                                    {
                                        object value = fields[j].GetValue(udt);
                                        if (value != null)
                                        {
                                            Variant variant = Variant.FromObject(value);
                                            Variant decoded = FileSystem.getVariant(module, value, variant, bytes, ref bufferIndex, StringIsFixedLength, ref stringIndex);
                                            // The value getVariant returns for a UDT array field
                                            // is not assigned back to the field.
                                            if (!(value is VBARuntime.Model.UDTArray))
                                            {
                                                fields[j].SetValue(udt, decoded);
                                            }
                                        }
                                    }
                                    DllWrapper.ToVariant(module, udt, ref variable);
                                }
                                break;
                            // Scalars and strings are read by fileGet and stored into variable.
                            case VariantTypeCode.Boolean:
                            case VariantTypeCode.Byte:
                            case VariantTypeCode.Integer:
                            case VariantTypeCode.Long:
                            case VariantTypeCode.LongLong:
                            case VariantTypeCode.Single:
                            case VariantTypeCode.Double:
                            case VariantTypeCode.Currency:
                            case VariantTypeCode.Decimal:
                            case VariantTypeCode.String:
                            case VariantTypeCode.Date:
                            case VariantTypeCode.FixedLengthString:
                                {
                                    int length = 0;
                                    variable.SetValue(FileSystem.fileGet(fileNumber, null, variable, module, recordNumber, isVariant, StringIsFixedLength, ref stringIndex, ref length));
                                    break;
                                }
                            case VariantTypeCode.Array:
                                if (openMode == MSVB.OpenMode.Binary)
                                {
                                    VBARuntime.Model.VariantArray array = variable.GetArray();
                                    for (int k = array.GetLowerBound(); k <= array.GetUpperBound(); k++)
                                    {
                                        try
                                        {
                                            int elementLength = 0;
                                            Variant element = array.GetElement(k);
                                            // In Binary mode with an explicit position, element k
                                            // is read at recordNumber + k; with -1, each element
                                            // follows the previous one.
                                            Variant read = FileSystem.fileGet(fileNumber, null, element, module, (recordNumber == -1L) ? recordNumber : (recordNumber + (long)k), false, StringIsFixedLength, ref stringIndex, ref elementLength);
                                            array.SetElement(k, read);
                                        }
                                        catch (EndOfStreamException)
                                        {
                                            // Elements past the end of the data keep their values.
                                            break;
                                        }
                                    }
                                    variable.SetValue(Variant.CreateArray(array));
                                }
                                else
                                {
                                    VBARuntime.Model.VariantArray array = variable.GetArray();
                                    // Random array: one record of recordLength bytes is read, and
                                    // its elements are decoded in order from offset 0.
                                    Array buffer = new byte[recordLength];
                                    MSVB.FileSystem.FileGet(fileNumber, ref buffer, recordNumber, false, false);
                                    byte[] bytes = (byte[])buffer;
                                    int bufferIndex = 0;
                                    for (int l = array.GetLowerBound(); l <= array.GetUpperBound(); l++)
                                    {
                                        Variant element = array.GetElement(l);
                                        Variant decoded = FileSystem.getVariant(module, null, element, bytes, ref bufferIndex, StringIsFixedLength, ref stringIndex);
                                        array.SetElement(l, decoded);
                                    }
                                    variable.SetValue(Variant.CreateArray(array));
                                }
                                break;
                        }
                        // A Get at the current position that could not move it hit the end of the
                        // file: EOF must then report True, which position and length cannot tell.
                        EOFInInputStatementBinaryMode.Remove(fileNumber);
                        if (recordNumber == -1L && MSVB.FileSystem.Seek(fileNumber) == position)
                        {
                            EOFInInputStatementBinaryMode.Add(fileNumber);
                        }
                        LineInputBuffer.Remove(fileNumber);
                        return;
                    }
                    catch (EndOfStreamException)
                    {
                        // An end of stream outside the handled spots raises 62, an
                        // ArgumentException 63, and other IO failures 54.
                        throw VBARuntimeException.CreateException(62);
                    }
                    catch (ArgumentException)
                    {
                        throw VBARuntimeException.CreateException(63);
                    }
                    catch (IOException)
                    {
                        throw VBARuntimeException.CreateException(54);
                    }
                default:
                    throw VBARuntimeException.CreateException(54);
            }
        }

        /// <summary>
        /// Reads one value at recordNumber into a new Variant of the type variable already has, and
        /// sets length to the bytes it took so the caller can place the next field. Variant targets
        /// go through FileGetObject, and any failure there empties variable and raises 458. A
        /// scalar read that reaches the end is swallowed and returns zero, false or the prior Date.
        /// </summary>
        private static Variant fileGet(int fileNumber, object obj, Variant variable, RuntimeModuleBase module, long recordNumber, bool isVariant, int[] StringIsFixedLength, ref int start, ref int length)
        {
            if (isVariant)
            {
                object value = variable.ToObject();
                Variant result;
                try
                {
                    // The library fills value; null becomes Empty and DBNull becomes Null.
                    MSVB.FileSystem.FileGetObject(fileNumber, ref value, recordNumber);
                    if (value == null)
                    {
                        result = Variant.CreateEmpty();
                    }
                    else if (value is DBNull)
                    {
                        result = Variant.CreateNull();
                    }
                    else
                    {
                        result = Variant.FromObject(value);
                    }
                }
                catch (Exception)
                {
                    variable.SetValue(Variant.CreateEmpty());
                    throw VBARuntimeException.CreateException(458);
                }
                return result;
            }
            VariantTypeCode typeCode = variable.GetTypeCode();
            switch (typeCode)
            {
                case VariantTypeCode.Object:
                    {
                        DllWrapper.UDTArrayHelper udtArrayHelper = null;
                        // A UDT array is read element by element, and each element object is
                        // filled by the recursive call.
                        if (obj is VBARuntime.Model.UDTArray)
                        {
                            VBARuntime.Model.UDTArray udtArray = (VBARuntime.Model.UDTArray)obj;
                            udtArrayHelper = new DllWrapper.UDTArrayHelper(udtArray);
                            for (int i = 0; i < udtArrayHelper.Count; i++)
                            {
                                int[] indices = udtArrayHelper.GetIndices(i);
                                object element = udtArray.GetElement(indices);
                                Variant variant = Variant.FromObject(element);
                                FileSystem.fileGet(fileNumber, element, variant, module, recordNumber, false, StringIsFixedLength, ref start, ref length);
                            }
                        }
                        else if (!(obj is Array))
                        {
                            long fieldRecordNumber = recordNumber;
                            FieldInfo[] fields = obj.GetType().GetFields();
                            for (int j = 0; j < fields.Length; j++)
                            {
                                object value = fields[j].GetValue(obj);
                                if (value != null)
                                {
                                    Variant variant2 = Variant.FromObject(value);
                                    variant2.ChangeValue();
                                    int fieldLength = 0;
                                    typeCode = variant2.GetTypeCode();
                                    switch (typeCode)
                                    {
                                        case VariantTypeCode.Boolean:
                                        case VariantTypeCode.Byte:
                                        case VariantTypeCode.Integer:
                                        case VariantTypeCode.Long:
                                        case VariantTypeCode.LongLong:
                                        case VariantTypeCode.Single:
                                        case VariantTypeCode.Double:
                                        case VariantTypeCode.Currency:
                                        case VariantTypeCode.Decimal:
                                        case VariantTypeCode.String:
                                        case VariantTypeCode.Date:
                                        case VariantTypeCode.Object:
                                        case VariantTypeCode.Array:
                                        case VariantTypeCode.UDT:
                                            {
                                                // Each field is replaced by the value read for it.
                                                Variant value2 = FileSystem.fileGet(fileNumber, value, variant2, module, recordNumber, isVariant, StringIsFixedLength, ref start, ref fieldLength);
                                                fields[j].SetValue(obj, value2);
                                                break;
                                            }
                                    }
                                    if (fieldRecordNumber != -1L)
                                    {
                                        fieldRecordNumber += (long)fieldLength;
                                    }
                                }
                            }
                        }
                        // The filled object is stored back into variable through
                        // DllWrapper.ToVariant and returned.
                        DllWrapper.ToVariant(module, obj, ref variable);
                        return variable;
                    }
                case VariantTypeCode.Byte:
                    {
                        // Each scalar starts from its zero value, so a read that hits the end
                        // returns zero; length is the byte size counted for the type.
                        byte value = 0;
                        try
                        {
                            MSVB.FileSystem.FileGet(fileNumber, ref value, recordNumber);
                        }
                        catch (EndOfStreamException)
                        {
                        }
                        length = 1;
                        return Variant.CreateByte(value);
                    }
                case VariantTypeCode.Boolean:
                    {
                        bool value = false;
                        try
                        {
                            MSVB.FileSystem.FileGet(fileNumber, ref value, recordNumber);
                        }
                        catch (EndOfStreamException)
                        {
                        }
                        length = 1;
                        return Variant.CreateBoolean(value);
                    }
                case VariantTypeCode.Integer:
                    {
                        short value = 0;
                        try
                        {
                            MSVB.FileSystem.FileGet(fileNumber, ref value, recordNumber);
                        }
                        catch (EndOfStreamException)
                        {
                        }
                        length = 2;
                        return Variant.CreateInteger(value);
                    }
                case VariantTypeCode.Long:
                    {
                        int value = 0;
                        try
                        {
                            MSVB.FileSystem.FileGet(fileNumber, ref value, recordNumber);
                        }
                        catch (EndOfStreamException)
                        {
                        }
                        length = 4;
                        return Variant.CreateLong(value);
                    }
                case VariantTypeCode.LongLong:
                    {
                        long value = 0L;
                        try
                        {
                            MSVB.FileSystem.FileGet(fileNumber, ref value, recordNumber);
                        }
                        catch (EndOfStreamException)
                        {
                        }
                        length = 8;
                        return Variant.CreateLongLong(value);
                    }
                case VariantTypeCode.Single:
                    {
                        float value = 0f;
                        try
                        {
                            MSVB.FileSystem.FileGet(fileNumber, ref value, recordNumber);
                        }
                        catch (EndOfStreamException)
                        {
                        }
                        length = 4;
                        return Variant.CreateSingle(value);
                    }
                case VariantTypeCode.Double:
                    {
                        double value = 0.0;
                        try
                        {
                            MSVB.FileSystem.FileGet(fileNumber, ref value, recordNumber);
                        }
                        catch (EndOfStreamException)
                        {
                        }
                        length = 8;
                        return Variant.CreateDouble(value);
                    }
                case VariantTypeCode.Currency:
                    {
                        // A Currency is read as its raw 64-bit integer and handed to
                        // Variant.CreateCurrency.
                        long value = 0L;
                        try
                        {
                            MSVB.FileSystem.FileGet(fileNumber, ref value, recordNumber);
                        }
                        catch (EndOfStreamException)
                        {
                        }
                        length = 8;
                        return Variant.CreateCurrency(value);
                    }
                case VariantTypeCode.Decimal:
                    {
                        decimal value = default(decimal);
                        try
                        {
                            MSVB.FileSystem.FileGet(fileNumber, ref value, recordNumber);
                        }
                        catch (EndOfStreamException)
                        {
                        }
                        length = 16;
                        return Variant.CreateDecimal(value);
                    }
                case VariantTypeCode.String:
                case VariantTypeCode.FixedLengthString:
                    {
                        // With an entry in StringIsFixedLength, the entry picks the layout: a
                        // positive N prepares a NUL string of length N and expects N bytes, and
                        // zero reads a 16-bit byte count first and then that many bytes.
                        if (start < StringIsFixedLength.Length)
                        {
                            string text = variable.ToString();
                            int fixedLength = StringIsFixedLength[start++];
                            short byteLength = 0;
                            if (text != null)
                            {
                                byteLength = (short)Encoding.Default.GetBytes(text).Length;
                                if (fixedLength > 0)
                                {
                                    text = new string('\0', fixedLength);
                                    byteLength = (short)fixedLength;
                                }
                            }
                            if (fixedLength == 0)
                            {
                                // The text follows its length, so it is read from there.
                                MSVB.FileSystem.FileGet(fileNumber, ref byteLength, recordNumber);
                                recordNumber = -1L;
                                text = new string('\0', (int)byteLength);
                            }
                            // The text is read in fixed-length form, sized by the NUL string
                            // prepared above.
                            MSVB.FileSystem.FileGet(fileNumber, ref text, recordNumber, true);
                            byte[] bytes = Encoding.Default.GetBytes(text);
                            // If fewer bytes came back than expected, NULs fill the rest so the
                            // string keeps the expected length. For example, a count of 5 with 3
                            // bytes read adds 2 NULs.
                            if (bytes.Length < (int)byteLength)
                            {
                                text += new string('\0', (int)byteLength - bytes.Length);
                            }
                            // A length prefix adds 2 bytes. For example, a count of 5 gives length
                            // 7, and a fixed length of 10 gives 10.
                            length = (int)byteLength + ((fixedLength > 0) ? 0 : 2);
                            return Variant.CreateString(text);
                        }
                        // Without an entry, the library reads the string in its variable-length
                        // form, and length counts only the text bytes.
                        string text2 = variable.ToString();
                        MSVB.FileSystem.FileGet(fileNumber, ref text2, recordNumber, false);
                        if (text2 != null)
                        {
                            byte[] bytes = Encoding.Default.GetBytes(text2);
                            length = bytes.Length;
                        }
                        else
                        {
                            length = 0;
                        }
                        return Variant.CreateString(text2);
                    }
                case VariantTypeCode.Array:
                    {
                        VBARuntime.Model.VariantArray array = variable.GetArray();
                        for (int k = array.GetLowerBound(); k <= array.GetUpperBound(); k++)
                        {
                            Variant element = array.GetElement(k);
                            // Elements are read in turn at the same recordNumber, each as its own
                            // type.
                            Variant read = FileSystem.fileGet(fileNumber, null, element, module, recordNumber, isVariant, StringIsFixedLength, ref start, ref length);
                            array.SetElement(k, read);
                        }
                        return Variant.CreateArray(array);
                    }
                // A Date keeps its prior value if the data ends, and an ArgumentException from the
                // library raises 5.
                case VariantTypeCode.Date:
                    {
                        DateTime value = variable.ToDate();
                        try
                        {
                            MSVB.FileSystem.FileGet(fileNumber, ref value, recordNumber);
                        }
                        catch (ArgumentException)
                        {
                            throw VBARuntimeException.CreateException(5);
                        }
                        catch (EndOfStreamException)
                        {
                        }
                        length = 8;
                        return Variant.CreateDate(value);
                    }
                // Other types read nothing and return Null.
                default:
                    return Variant.CreateNull();
            }
        }

        /// <summary>
        /// Renames a file or directory. Errors: 53 when the source is missing, 75 for bad
        /// arguments, 76 when the target's folder is missing, 58 when the target exists, 55 for
        /// other IO failures.
        /// </summary>
        public static void Rename(string oldPath, string newPath)
        {
            try
            {
                MSVB.FileSystem.Rename(oldPath, newPath);
            }
            catch (FileNotFoundException)
            {
                throw VBARuntimeException.CreateException(53);
            }
            catch (ArgumentException)
            {
                throw VBARuntimeException.CreateException(75);
            }
            catch (DirectoryNotFoundException)
            {
                throw VBARuntimeException.CreateException(76);
            }
            catch (IOException)
            {
                if (File.Exists(newPath) || Directory.Exists(newPath))
                {
                    throw VBARuntimeException.CreateException(58);
                }
                throw VBARuntimeException.CreateException(55);
            }
        }

        /// <summary>
        /// Formats one Print item. A value with a default member is first replaced by that member's
        /// value. Numbers get a trailing space and, unless negative, a leading space, such as " 5 "
        /// and "-5 "; the sign is tested for Integer, Long, LongLong, Single and Double. Dates get
        /// a trailing space, Empty prints nothing, Null prints "Null", and Error values use
        /// Variant.FormatErrorString.
        /// </summary>
        private static string getPrintString(Variant value)
        {
            Variant defaultValue;
            if (value.GetDefaultMemberValueNoThrow(out defaultValue))
            {
                value = defaultValue;
            }
            VariantTypeCode typeCode = value.GetTypeCode();
            switch (typeCode)
            {
                case VariantTypeCode.Empty:
                    return "";
                case VariantTypeCode.Boolean:
                    return value.ToString();
                case VariantTypeCode.Byte:
                case VariantTypeCode.Integer:
                case VariantTypeCode.Long:
                case VariantTypeCode.LongLong:
                case VariantTypeCode.Single:
                case VariantTypeCode.Double:
                case VariantTypeCode.Currency:
                case VariantTypeCode.Decimal:
                    {
                        bool isNegative = false;
                        typeCode = value.GetTypeCode();
                        switch (typeCode)
                        {
                            case VariantTypeCode.Integer:
                                if (value.ToInteger() < 0)
                                {
                                    isNegative = true;
                                }
                                break;
                            case VariantTypeCode.Long:
                                if (value.ToLong() < 0)
                                {
                                    isNegative = true;
                                }
                                break;
                            case VariantTypeCode.LongLong:
                                if (value.ToLongLong() < 0L)
                                {
                                    isNegative = true;
                                }
                                break;
                            case VariantTypeCode.Single:
                                if (value.ToSingle() < 0f)
                                {
                                    isNegative = true;
                                }
                                break;
                            case VariantTypeCode.Double:
                                if (value.ToDouble() < 0.0)
                                {
                                    isNegative = true;
                                }
                                break;
                        }
                        if (isNegative)
                        {
                            return value.ToString() + " ";
                        }
                        return " " + value.ToString() + " ";
                    }
                case VariantTypeCode.Date:
                    return value.ToString() + " ";
                case VariantTypeCode.Null:
                    return "Null";
                case VariantTypeCode.Error:
                    return Variant.FormatErrorString(value.GetError());
            }
            return value.ToString();
        }

        /// <summary>
        /// Returns what Write passes to the library Write, which does the quoting and delimiting:
        /// numbers, Boolean, Null and Error as their raw objects, Empty as an empty string, an
        /// Object as the text of its default property, and a Date as a DateTime.
        /// </summary>
        private static object getWriteString(Variant value)
        {
            VariantTypeCode typeCode = value.GetTypeCode();
            switch (typeCode)
            {
                case VariantTypeCode.Empty:
                    return "";
                case VariantTypeCode.Boolean:
                case VariantTypeCode.Byte:
                case VariantTypeCode.Integer:
                case VariantTypeCode.Long:
                case VariantTypeCode.LongLong:
                case VariantTypeCode.Single:
                case VariantTypeCode.Double:
                case VariantTypeCode.Currency:
                case VariantTypeCode.Decimal:
                case VariantTypeCode.Null:
                case VariantTypeCode.Error:
                    return value.ToObject();
                case VariantTypeCode.Object:
                    value.ChangeComDefaultPropertyValue();
                    return value.ToString();
                case VariantTypeCode.Date:
                    // A date in year 1 holds only a time, so it is moved onto the OLE Automation
                    // base date, keeping hour, minute and second.
                    if (value.ToDate().Year == 1)
                    {
                        DateTime dateTime = value.ToDate();
                        return new DateTime(1899, 12, 30, dateTime.Hour, dateTime.Minute, dateTime.Second);
                    }
                    return value.ToDate();
            }
            return value.ToString();
        }

        /// <summary>
        /// Returns the text that Write prints itself for the items the library Write does not get.
        /// Numbers, Boolean and Null become unquoted text and Empty becomes nothing. An Object
        /// becomes its default property in double quotes, or nothing if that is Empty. A Date
        /// becomes its text, with time-only dates moved to the OLE Automation base date. An Error
        /// becomes "#ERROR n#", such as "#ERROR 7#", and anything else, String included, is quoted.
        /// </summary>
        private static object getPreformattedWriteString(Variant value)
        {
            VariantTypeCode typeCode = value.GetTypeCode();
            switch (typeCode)
            {
                case VariantTypeCode.Boolean:
                case VariantTypeCode.Byte:
                case VariantTypeCode.Integer:
                case VariantTypeCode.Long:
                case VariantTypeCode.LongLong:
                case VariantTypeCode.Single:
                case VariantTypeCode.Double:
                case VariantTypeCode.Currency:
                case VariantTypeCode.Decimal:
                case VariantTypeCode.Null:
                    return value.ToString();
                case VariantTypeCode.Empty:
                    return "";
                case VariantTypeCode.Object:
                    value.ChangeComDefaultPropertyValue();
                    if (value.GetTypeCode() == VariantTypeCode.Empty)
                    {
                        return "";
                    }
                    return "\"" + value.ToString() + "\"";
                case VariantTypeCode.Date:
                    if (value.ToDate().Year == 1)
                    {
                        DateTime dateTime = value.ToDate();
                        return new DateTime(1899, 12, 30, dateTime.Hour, dateTime.Minute, dateTime.Second).ToString();
                    }
                    return value.ToString();
                case VariantTypeCode.Error:
                    return "#ERROR " + value.GetError() + "#";
            }
            return "\"" + value.ToString() + "\"";
        }

        /// <summary>
        /// Maps a program file number to its channel; a number that is not open raises 52.
        /// </summary>
        private static int getFileNumber(int fileNumberUI)
        {
            if (!FileNumberList.ContainsKey(fileNumberUI))
            {
                throw VBARuntimeException.CreateException(52);
            }
            return FileNumberList[fileNumberUI];
        }

        /// <summary>
        /// Maps each open program number to its channel and skips numbers that are not open, so the
        /// result can be shorter than the input, or empty.
        /// </summary>
        private static int[] getFileNumber(int[] fileNumberUI)
        {
            List<int> list = new List<int>();
            for (int i = 0; i < fileNumberUI.Length; i++)
            {
                if (FileNumberList.ContainsKey(fileNumberUI[i]))
                {
                    list.Add(FileNumberList[fileNumberUI[i]]);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Program file numbers must lie in 1..511; anything else raises 52.
        /// </summary>
        private static void fileNumberCheck(int fileNumber)
        {
            if (fileNumber < 1 || 511 < fileNumber)
            {
                throw VBARuntimeException.CreateException(52);
            }
        }

        /// <summary>
        /// Appends the byte form of v to result when a Random record is built, in the order
        /// getVariant reads it back. Scalars use BitConverter's bytes, Dates their OLE Automation
        /// double, and Decimals 16 bytes. Strings are Encoding.Default bytes, preceded by a 16-bit
        /// count when their StringIsFixedLength entry is 0. UDTs and arrays recurse into their
        /// fields or elements. Types not handled here add nothing, and each append builds a new
        /// array.
        /// </summary>
        private static void addByte(object obj, Variant v, ref byte[] result, int[] StringIsFixedLength, ref int start)
        {
            VariantTypeCode typeCode = v.GetTypeCode();
            switch (typeCode)
            {
                case VariantTypeCode.Boolean:
                    {
                        // A Boolean takes one byte from BitConverter.
                        byte[] bytes = BitConverter.GetBytes(v.ToBoolean());
                        result = result.Concat(bytes).ToArray<byte>();
                        return;
                    }
                case VariantTypeCode.Byte:
                    {
                        byte[] bytes = new byte[]
                        {
                            v.ToByte()
                        };
                        result = result.Concat(bytes).ToArray<byte>();
                        return;
                    }
                case VariantTypeCode.Integer:
                    {
                        byte[] bytes = BitConverter.GetBytes(v.ToInteger());
                        result = result.Concat(bytes).ToArray<byte>();
                        return;
                    }
                case VariantTypeCode.Long:
                    {
                        byte[] bytes = BitConverter.GetBytes(v.ToLong());
                        result = result.Concat(bytes).ToArray<byte>();
                        return;
                    }
                case VariantTypeCode.LongLong:
                    {
                        byte[] bytes = BitConverter.GetBytes(v.ToLongLong());
                        result = result.Concat(bytes).ToArray<byte>();
                        return;
                    }
                case VariantTypeCode.Single:
                    {
                        byte[] bytes = BitConverter.GetBytes(v.ToSingle());
                        result = result.Concat(bytes).ToArray<byte>();
                        return;
                    }
                case VariantTypeCode.Double:
                    {
                        byte[] bytes = BitConverter.GetBytes(v.ToDouble());
                        result = result.Concat(bytes).ToArray<byte>();
                        return;
                    }
                case VariantTypeCode.Currency:
                    {
                        byte[] bytes = BitConverter.GetBytes(v.ToCurrencyValue());
                        result = result.Concat(bytes).ToArray<byte>();
                        return;
                    }
                case VariantTypeCode.Decimal:
                    {
                        // The 16 bytes of a DECIMAL: reserved, scale and sign, then Hi32 and Lo64.
                        int[] bits = decimal.GetBits(v.ToDecimal());
                        // decimal.GetBits returns low, middle, high and flags in that order, so
                        // indices 3, 2, 0, 1 produce the layout above.
                        byte[] bytes = new[] { bits[3], bits[2], bits[0], bits[1] }.SelectMany(BitConverter.GetBytes).ToArray();
                        result = result.Concat(bytes).ToArray<byte>();
                        return;
                    }
                case VariantTypeCode.Date:
                    {
                        // A Date is stored as the 8-byte double from ToOADate.
                        byte[] bytes = BitConverter.GetBytes(v.ToDate().ToOADate());
                        result = result.Concat(bytes).ToArray<byte>();
                        return;
                    }
                case VariantTypeCode.String:
                    // Strings are handled after the switch.
                    break;
                case VariantTypeCode.Object:
                    {
                        // Public fields are visited in the order GetFields returns, the same call
                        // the reader uses, and only the listed types add bytes.
                        FieldInfo[] fields = obj.GetType().GetFields();
                        for (int i = 0; i < fields.Length; i++)
                        {
                            object value = fields[i].GetValue(obj);
                            Variant variant = Variant.FromObject(value);
                            typeCode = variant.GetTypeCode();
                            switch (typeCode)
                            {
                                case VariantTypeCode.Boolean:
                                case VariantTypeCode.Byte:
                                case VariantTypeCode.Integer:
                                case VariantTypeCode.Long:
                                case VariantTypeCode.LongLong:
                                case VariantTypeCode.Single:
                                case VariantTypeCode.Double:
                                case VariantTypeCode.Decimal:
                                case VariantTypeCode.String:
                                case VariantTypeCode.Date:
                                case VariantTypeCode.Array:
                                    FileSystem.addByte(value, variant, ref result, StringIsFixedLength, ref start);
                                    break;
                            }
                        }
                        return;
                    }
                case VariantTypeCode.Array:
                    {
                        VBARuntime.Model.VariantArray array = v.GetArray();
                        for (int j = array.GetLowerBound(); j <= array.GetUpperBound(); j++)
                        {
                            Variant element = array.GetElement(j);
                            FileSystem.addByte(null, element, ref result, StringIsFixedLength, ref start);
                        }
                        return;
                    }
                // Other types, such as Empty or Null, add no bytes.
                default:
                    return;
            }
            if (start < StringIsFixedLength.Length)
            {
                // The entry is used up whether the string is fixed or not; a positive entry means
                // no count is written.
                bool isFixedLength = 0 < StringIsFixedLength[start++];
                byte[] bytes = Encoding.Default.GetBytes(v.ToString());
                short lengthPrefix = (short)bytes.Length;
                // A variable-length string is preceded by its 16-bit byte count. For example,
                // "abc" adds 3 as two bytes, then the 3 bytes of text.
                if (!isFixedLength)
                {
                    byte[] second11 = BitConverter.GetBytes(lengthPrefix);
                    result = result.Concat(second11).ToArray<byte>();
                }
                result = result.Concat(bytes).ToArray<byte>();
                return;
            }
            // With no entry left, the bytes are added without a count.
            byte[] bytes2 = Encoding.Default.GetBytes(v.ToString());
            result = result.Concat(bytes2).ToArray<byte>();
        }

        /// <summary>
        /// Decodes one value of v's type from buffer at startIndex, reversing addByte, and moves
        /// startIndex past it. UDT arrays and UDTs are filled field by field and wrapped through
        /// DllWrapper.ToVariant, arrays decode each element, and Strings read a 16-bit count unless
        /// their StringIsFixedLength entry is positive. Other types return Null without moving
        /// startIndex.
        /// </summary>
        private static Variant getVariant(RuntimeModuleBase module, object obj, Variant v, byte[] buffer, ref int startIndex, int[] StringIsFixedLength, ref int start)
        {
            VariantTypeCode typeCode;
            Variant result;
            typeCode = v.GetTypeCode();
            switch (typeCode)
            {
                case VariantTypeCode.Object:
                    {
                        // Stays at its default when obj is a plain Array, which decodes nothing.
                        result = default(Variant);
                        if (obj is VBARuntime.Model.UDTArray)
                        {
                            VBARuntime.Model.UDTArray uDTArray = (VBARuntime.Model.UDTArray)obj;
                            DllWrapper.UDTArrayHelper uDTArrayHelper = new DllWrapper.UDTArrayHelper(uDTArray);
                            for (int j = 0; j < uDTArrayHelper.Count; j++)
                            {
                                int[] indices = uDTArrayHelper.GetIndices(j);
                                object element = uDTArray.GetElement(indices);
                                Variant variant = Variant.FromObject(element);
                                FileSystem.getVariant(module, element, variant, buffer, ref startIndex, StringIsFixedLength, ref start);
                            }
                            DllWrapper.ToVariant(module, obj, ref result);
                        }
                        else if (!(obj is Array))
                        {
                            FieldInfo[] fields = obj.GetType().GetFields();
                            for (int k = 0; k < fields.Length; k++)
                            {
                                object value = fields[k].GetValue(obj);
                                if (value != null)
                                {
                                    Variant variant2 = Variant.FromObject(value);
                                    variant2.ChangeValue();
                                    typeCode = variant2.GetTypeCode();
                                    switch (typeCode)
                                    {
                                        case VariantTypeCode.Boolean:
                                        case VariantTypeCode.Byte:
                                        case VariantTypeCode.Integer:
                                        case VariantTypeCode.Long:
                                        case VariantTypeCode.LongLong:
                                        case VariantTypeCode.Single:
                                        case VariantTypeCode.Double:
                                        case VariantTypeCode.Currency:
                                        case VariantTypeCode.Decimal:
                                        case VariantTypeCode.String:
                                        case VariantTypeCode.Date:
                                        case VariantTypeCode.Object:
                                        case VariantTypeCode.Array:
                                        case VariantTypeCode.UDT:
                                            {
                                                Variant value2 = FileSystem.getVariant(module, value, variant2, buffer, ref startIndex, StringIsFixedLength, ref start);
                                                fields[k].SetValue(obj, value2);
                                                break;
                                            }
                                    }
                                }
                            }
                            DllWrapper.ToVariant(module, obj, ref result);
                        }
                        return result;
                    }
                case VariantTypeCode.Boolean:
                    // Each scalar moves startIndex by its size: 1, 2, 4 or 8 bytes.
                    result = Variant.CreateBoolean(BitConverter.ToBoolean(buffer, startIndex));
                    startIndex++;
                    return result;
                case VariantTypeCode.Byte:
                    result = Variant.CreateByte(buffer[startIndex]);
                    startIndex++;
                    return result;
                case VariantTypeCode.Integer:
                    result = Variant.CreateInteger(BitConverter.ToInt16(buffer, startIndex));
                    startIndex += 2;
                    return result;
                case VariantTypeCode.Long:
                    result = Variant.CreateLong(BitConverter.ToInt32(buffer, startIndex));
                    startIndex += 4;
                    return result;
                case VariantTypeCode.LongLong:
                    result = Variant.CreateLongLong(BitConverter.ToInt64(buffer, startIndex));
                    startIndex += 8;
                    return result;
                case VariantTypeCode.Single:
                    result = Variant.CreateSingle(BitConverter.ToSingle(buffer, startIndex));
                    startIndex += 4;
                    return result;
                case VariantTypeCode.Double:
                    result = Variant.CreateDouble(BitConverter.ToDouble(buffer, startIndex));
                    startIndex += 8;
                    return result;
                case VariantTypeCode.Currency:
                    result = Variant.CreateCurrency(BitConverter.ToInt64(buffer, startIndex));
                    startIndex += 8;
                    return result;
                case VariantTypeCode.Decimal:
                    // A Decimal is read back from the 16 bytes that addByte writes.
                    result = Variant.CreateDecimal(new decimal(new[] { BitConverter.ToInt32(buffer, startIndex + 8), BitConverter.ToInt32(buffer, startIndex + 12), BitConverter.ToInt32(buffer, startIndex + 4), BitConverter.ToInt32(buffer, startIndex) }));
                    startIndex += 16;
                    return result;
                case VariantTypeCode.String:
                    {
                        bool isFixedLength = false;
                        // Without an entry, the string is taken as variable-length.
                        if (start < StringIsFixedLength.Length)
                        {
                            isFixedLength = (0 < StringIsFixedLength[start++]);
                        }
                        int byteCount = 0;
                        // A fixed-length field spans as many bytes as the target string currently
                        // has in Encoding.Default; a variable-length one reads its 16-bit count
                        // first. For example, a count of 3 reads 3 bytes and moves startIndex by
                        // 5.
                        if (isFixedLength)
                        {
                            byteCount = Encoding.Default.GetBytes(v.ToString()).Length;
                        }
                        else
                        {
                            byteCount = BitConverter.ToInt16(buffer, startIndex);
                            startIndex += 2;
                        }
                        result = Variant.CreateString(Encoding.Default.GetString(buffer, startIndex, byteCount));
                        startIndex += byteCount;
                        return result;
                    }
                case VariantTypeCode.Array:
                    {
                        VBARuntime.Model.VariantArray array = v.GetArray();
                        int[] elementFixedLength = new int[1];
                        // An array of Strings takes one entry for all its elements, and each
                        // element then reads it from a one-entry copy with its own index 0.
                        if (start < StringIsFixedLength.Length && 0 < array.Length && array.GetElement(array.GetLowerBound()).GetTypeCode() == VariantTypeCode.String)
                        {
                            elementFixedLength[0] = StringIsFixedLength[start++];
                        }
                        for (int i = array.GetLowerBound(); i <= array.GetUpperBound(); i++)
                        {
                            Variant element = array.GetElement(i);
                            int elementStart = 0;
                            Variant decoded = FileSystem.getVariant(module, obj, element, buffer, ref startIndex, elementFixedLength, ref elementStart);
                            array.SetElement(i, decoded);
                        }
                        result = Variant.CreateArray(array);
                        return result;
                    }
                default:
                    return Variant.CreateNull();
            }
        }
    }
}
