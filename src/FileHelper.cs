/*
 * Scans one log file chosen from a wildcard spec and builds a DTOResponse of named metrics: size,
 * line count, timestamps, up to six regex results, and in append mode the first and last five
 * lines plus a signature of the last line. processFile runs the steps in a fixed order. loadFile
 * picks the newest matching file, parseFile reads it once, regexProcessForAppend may read it
 * again, and makeResponse builds the result. In append mode the stored line number and MD5
 * signature mark where the previous scan stopped, so only later lines are matched. The updated
 * pair is written back into the caller's parameter table.
 */
namespace dradaria.agent.module.glfm
{
    using System;
    using System.IO;
    using System.Collections;
    using dradaria.agent.framework.util;
    using dradaria.agent.framework.exception;
    using dradaria.agent.framework.serverproxy;
    using System.Text;
    using dradaria.agent.framework;
    using log4net;


    public class FileHelper
    {
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(FileHelper)));

        private long mNumOfLinesInFile = 0;
        private String mLastDateInFile;
        private FileInfo mFileInfo = null;
        /// <summary>
        /// Set by loadFile just before it throws; makeResponse turns a non-null value into an error
        /// response.
        /// </summary>
        private String mErrorMessage = null;
           
        private  String mFileSpec = null;
        private  String mTaskId;
        private  String mGenericLogPrefix;
        private  String mMD5Signature;
        private bool isBatch;
        private bool mCheckSignatureOnly;

        /// <summary>
        /// RegexInfo entries in REG1..REG6 order with blanks skipped; this order sets the order of
        /// regex metrics in the response. Entries are only ever added, so one instance serves one
        /// processFile call.
        /// </summary>
        private ArrayList mRegexList = new ArrayList();        

        /// <summary>
        /// Counts lines captured into mFirstFiveLines and stops at five; mLastFiveLines is a
        /// rolling window of the latest five.
        /// </summary>
        private int mFirstFiveIdx = 0;
        private StringBuilder mFirstFiveLines = new StringBuilder();
        private ArrayList mLastFiveLines = new ArrayList();

        /// <summary>
        /// Text of the most recently read line; once parseFile finishes, this is the file's final
        /// line.
        /// </summary>
        private String mLastLineProcessed = null;
        /// <summary>
        /// Line number where the previous scan ended, taken from LAST_LINE_PROCESSED, with 0
        /// meaning no previous scan; parseFile replaces it with the current line count.
        /// </summary>
        private long mLastLineNumber = 0;
        /// <summary>
        /// First line the append pass matches regexes from; -1 means skip that pass, 0 means match
        /// every line.
        /// </summary>
        private long mStartLineNumber = 0;

        public FileHelper(bool pIsBatch)
        {
            this.isBatch = pIsBatch;
        }

        /// <summary>
        /// Copies parameters into fields, then runs loadFile, parseFile, the optional append regex
        /// pass and makeResponse in that order. parseFile needs mFileInfo from loadFile, and the
        /// second pass needs mStartLineNumber from parseFile. Exceptions from loadFile and
        /// parseFile reach the caller.
        /// </summary>
        public DTOResponse processFile(String pTaskId, Hashtable parameters)
        {
            mFileSpec = (String)parameters[Keys.FILE_SPEC];
            mGenericLogPrefix = (String)parameters[Keys.GENERIC_LOG_PREFIX];
            mTaskId = pTaskId;            

            if (parameters.Contains(Keys.GENERIC_LOG_CHECK_SIGNATURE_ONLY))
            {
                String checkSigOnly = (String)parameters[Keys.GENERIC_LOG_CHECK_SIGNATURE_ONLY];
                // Case-insensitive comparison, so "TRUE" also turns on signature-only matching;
                // any other value, or no value, leaves it false.
                if (String.Compare(checkSigOnly, "true", true) == 0)
                {
                    mCheckSignatureOnly = true;
                }
            }


            // Blank or whitespace-only patterns are skipped; each kept pattern is trimmed and gets
            // metric names such as prefix + "REGEX1", "REG1LINE" and "REG1COUNT".
            String reg_1 = (String)parameters[Keys.REG1];
            if (reg_1 != null && reg_1.Trim().Length > 0)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Reg1 is: " + reg_1);
                }

                mRegexList.Add(new RegexInfo(reg_1.Trim(), "REGEX1", "REG1LINE", "REG1COUNT", mGenericLogPrefix));
            }

            String reg_2 = (String)parameters[Keys.REG2];
            if (reg_2 != null && reg_2.Trim().Length > 0)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Reg2 is: " + reg_2);
                }

                mRegexList.Add(new RegexInfo(reg_2.Trim(), "REGEX2", "REG2LINE", "REG2COUNT", mGenericLogPrefix));
            }

            String reg_3 = (String)parameters[Keys.REG3];
            if (reg_3 != null && reg_3.Trim().Length > 0)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Reg3 is: " + reg_3);
                }

                mRegexList.Add(new RegexInfo(reg_3.Trim(), "REGEX3", "REG3LINE", "REG3COUNT", mGenericLogPrefix));
            }

            String reg_4 = (String)parameters[Keys.REG4];
            if (reg_4 != null && reg_4.Trim().Length > 0)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Reg4 is: " + reg_4);
                }

                mRegexList.Add(new RegexInfo(reg_4.Trim(), "REGEX4", "REG4LINE", "REG4COUNT", mGenericLogPrefix));
            }

            String reg_5 = (String)parameters[Keys.REG5];
            if (reg_5 != null && reg_5.Trim().Length > 0)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Reg5 is: " + reg_5);
                }

                mRegexList.Add(new RegexInfo(reg_5.Trim(), "REGEX5", "REG5LINE", "REG5COUNT", mGenericLogPrefix));
            }

            String reg_6 = (String)parameters[Keys.REG6];
            if (reg_6 != null && reg_6.Trim().Length > 0)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Reg6 is: " + reg_6);
                }

                mRegexList.Add(new RegexInfo(reg_6.Trim(), "REGEX6", "REG6LINE", "REG6COUNT", mGenericLogPrefix));
            }

            mMD5Signature = (String)parameters[Keys.LOG_SIGNATURE];
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("The LogSignature is: " + mMD5Signature);
            }

            // An empty or missing value means no previous scan; a non-numeric one makes int.Parse
            // throw.
            String lastLine = (String)parameters[Keys.LAST_LINE_PROCESSED];
            if (String.IsNullOrEmpty(lastLine))
            {
                mLastLineNumber = 0;
            }
            else
            {                
                mLastLineNumber = int.Parse(lastLine);
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("The LastLineProcessed is: " + mLastLineNumber);
            }

            loadFile();

            parseFile(parameters);

            // Only append mode gets a second pass, and only when parseFile set a start line and at
            // least one regex is configured. Batch scans and first append scans already matched
            // during parseFile.
            if (!isBatch && (mStartLineNumber != -1) && mRegexList.Count >0)
            {
                regexProcessForAppend();
            }

            return makeResponse();
        }       


        /// <summary>
        /// Reads the file once, line by line, counting lines and filling the first/last five
        /// holders. In append mode it also looks for the line whose MD5 equals the stored
        /// signature. It then sets mStartLineNumber, and if the file has lines it overwrites the
        /// caller's LOG_SIGNATURE and LAST_LINE_PROCESSED with the hash of the current last line
        /// and the line count.
        /// </summary>
        protected void parseFile(Hashtable parameters)
        {
            StreamReader sr = null;

            try
            {
                String line = null;

                mNumOfLinesInFile = 0;
                bool foundTheLine = false;
                long locationOfTarget = 0;

                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                FileStream fs = new FileStream(mFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                sr = new StreamReader(fs);
                while ((line = sr.ReadLine()) != null)
                {                    
                   mLastLineProcessed = line;                                     
                   mNumOfLinesInFile++;

                   updateLineHolder(line);

                   if (!isBatch)
                   {
                        // Normal mode hashes only the line at the recorded number. Signature-only
                        // mode hashes every line until the first match, so the stored line is
                        // found even if its position changed; with duplicate lines, the first
                        // match is kept.
                        if (((mNumOfLinesInFile == mLastLineNumber) && (!mCheckSignatureOnly)) || ((mCheckSignatureOnly) && !(foundTheLine)))
                        {
                            String checkSum = MD5Helper.encodeString(line);

                            if (!mCheckSignatureOnly)
                            {
                                if (Logger.IsDebugEnabled) { Logger.Debug("The target line in file is: " + line); }
                                if (Logger.IsDebugEnabled) { Logger.Debug("The MD5 checksum for the target line is: " + checkSum); }
                            }

                            if (checkSum.Equals(mMD5Signature))
                            {
                                foundTheLine = true;
                                locationOfTarget = mNumOfLinesInFile;
                                
                                if (Logger.IsDebugEnabled) { Logger.Debug("Signature matched"); }

                                if (mCheckSignatureOnly)
                                {
                                     if (Logger.IsDebugEnabled) { Logger.DebugFormat("Matched at line {0}: {1}", mNumOfLinesInFile, line); }
                                }
                            }
                        }
                    }


                   // Batch scans and first append scans (mLastLineNumber 0) match regexes here;
                   // other append scans leave matching to regexProcessForAppend so that only new
                   // lines count.
                   if (isBatch || mLastLineNumber == 0)
                   {
                       foreach (RegexInfo r in mRegexList)
                       {
                           r.collectLineStats(line);
                       }
                   }                   
                }

                
                if (!isBatch)
                {
                    if ((foundTheLine && mNumOfLinesInFile == locationOfTarget) || mLastLineNumber == 0)
                    {
                        mStartLineNumber = -1;
                    }
                    else if (foundTheLine && mNumOfLinesInFile > locationOfTarget)
                    {
                        mStartLineNumber = locationOfTarget + 1;                        
                    }
                    else
                    {
                        mStartLineNumber = 0;
                    }
                  
                    if (Logger.IsDebugEnabled) { Logger.Debug("Start reading from line: " + mStartLineNumber); }
                }


                if (Logger.IsDebugEnabled) { Logger.Debug("The line number in the file is: " + mNumOfLinesInFile); }

                // An empty file leaves the previous line number and signature unchanged.
                if (mNumOfLinesInFile > 0)
                {
                    mLastLineNumber = mNumOfLinesInFile;
                    if (!isBatch)
                    {
                        mMD5Signature = MD5Helper.encodeString(mLastLineProcessed);

                        if (Logger.IsDebugEnabled) { Logger.Debug("The last line is: " + mLastLineProcessed); }
                        if (Logger.IsDebugEnabled) { Logger.Debug("The new signature is: " + mMD5Signature); }

                        // Writes into the caller's Hashtable so the new position is there for the
                        // next scan.
                        parameters[Keys.LOG_SIGNATURE] = mMD5Signature;
                        parameters[Keys.LAST_LINE_PROCESSED] = mLastLineNumber.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sr != null) { sr.Close(); }
            }
        }  

        /// <summary>
        /// Reads the file again from the start and passes each line numbered at or after
        /// mStartLineNumber to every regex. With start 0 every line qualifies, because numbering
        /// begins at 1.
        /// </summary>
        protected void regexProcessForAppend()
        {
            StreamReader sr = null;
            try
            {
                String line = null;
                FileStream fs = new FileStream(mFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                sr = new StreamReader(fs);
                long lineCounter = 0;
                while ((line = sr.ReadLine()) != null)
                {
                    lineCounter++;
                    if (lineCounter >= mStartLineNumber)
                    {
                        foreach (RegexInfo r in mRegexList)
                        {
                            r.collectLineStats(line);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sr != null) { sr.Close(); }
            }
        }

        protected void updateLineHolder(String line)
        {
            String trimedLine = line.Trim();
            int len = trimedLine.Length;

            if (mFirstFiveIdx < 5)
            {
                if (len > 40)
                {
                    mFirstFiveLines.Append(trimedLine.Remove(40));
                }
                else
                {
                    mFirstFiveLines.Append(trimedLine);
                }
                mFirstFiveIdx++;
            }

            // Drops the oldest entry before adding, so the list stays at five.
            if (mLastFiveLines.Count == 5)
            {
                mLastFiveLines.RemoveAt(0);
            }

            if (len > 40)
            {                
                mLastFiveLines.Add(trimedLine.Remove(40));
            }
            else
            {
                mLastFiveLines.Add(trimedLine);
            }
        }

        /// <summary>
        /// Builds a single T_Data whose cooked metrics are named prefix + suffix. SIZE, LINECNT,
        /// CTIME and MTIME are always present. Batch mode adds LOFFSET, LTZ and LTIME, and append
        /// mode adds MOFFSET, FIRST5, LAST5 and SIGNATURE. Three entries per regex follow.
        /// Int32.Parse throws on a non-numeric task id.
        /// </summary>
        protected DTOResponse makeResponse()
        {
            DTOResponse res = null;
            String timestamp = Utility.GetCurrentTimeString();
            if (mErrorMessage == null)
            {            
                T_Data data = new T_Data();
                data.TaskID = Int32.Parse(mTaskId);
                data.LocalScanTime = Utility.GetCurrentTimeString();

                
                ArrayList cookedList = new ArrayList();

                T_Cooked size = new T_Cooked();
                size.ScanDetail = new StringBuilder(mGenericLogPrefix).Append("SIZE").ToString();
                size.CookedData = mFileInfo.Length.ToString();
                cookedList.Add(size);

                T_Cooked lineCount = new T_Cooked();
                lineCount.ScanDetail = new StringBuilder(mGenericLogPrefix).Append("LINECNT").ToString();
                lineCount.CookedData = mNumOfLinesInFile.ToString();
                cookedList.Add(lineCount);

                T_Cooked ctime = new T_Cooked();
                ctime.ScanDetail = new StringBuilder(mGenericLogPrefix).Append("CTIME").ToString();
                ctime.CookedData = Utility.FormatTimeString(mFileInfo.CreationTime);
                cookedList.Add(ctime);

                T_Cooked mtime = new T_Cooked();
                mtime.ScanDetail = new StringBuilder(mGenericLogPrefix).Append("MTIME").ToString();
                mtime.CookedData = Utility.FormatTimeString(mFileInfo.LastWriteTime);
                cookedList.Add(mtime);

                // Minutes since the last write, truncated by the int cast: 90.7 minutes reports
                // 90.
                TimeSpan fileAge = DateTime.Now - mFileInfo.LastWriteTime;


                if (isBatch)
                {                    
                    T_Cooked loffset = new T_Cooked();
                    loffset.ScanDetail = new StringBuilder(mGenericLogPrefix).Append("LOFFSET").ToString();
                    loffset.CookedData = ((int)fileAge.TotalMinutes).ToString();
                    cookedList.Add(loffset);

                    T_Cooked ltz = new T_Cooked();
                    ltz.ScanDetail = new StringBuilder(mGenericLogPrefix).Append("LTZ").ToString();
                    // Whole hours of the local UTC offset, truncated toward zero: +5:30 reports 5
                    // and -3:30 reports -3.
                    TimeSpan tsFromUtc = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
                    ltz.CookedData = ((int)tsFromUtc.TotalHours).ToString();
                    cookedList.Add(ltz);

                    // Unlike CTIME, LTIME reports the creation time converted to UTC.
                    DateTime creationTime = mFileInfo.CreationTime.ToUniversalTime();
                    T_Cooked ltime = new T_Cooked();
                    ltime.ScanDetail = new StringBuilder(mGenericLogPrefix).Append("LTIME").ToString();
                    ltime.CookedData = Utility.FormatTimeString(creationTime);
                    cookedList.Add(ltime);
                }

                if(!isBatch)
                {                    
                    T_Cooked moffset = new T_Cooked();
                    moffset.ScanDetail = new StringBuilder(mGenericLogPrefix).Append("MOFFSET").ToString();
                    moffset.CookedData = ((int)fileAge.TotalMinutes).ToString();
                    cookedList.Add(moffset);

                    T_Cooked first = new T_Cooked();
                    first.ScanDetail = new StringBuilder(mGenericLogPrefix).Append("FIRST5").ToString();

                    // Both line summaries are cut to at most 250 characters and then trimmed.
                    String s = mFirstFiveLines.ToString();
                    if (s.Length > 250)
                    {
                        s = s.Substring(0, 250);
                    }
                    first.CookedData = s.Trim();
                    cookedList.Add(first);

                    T_Cooked last = new T_Cooked();                    
                    last.ScanDetail = new StringBuilder(mGenericLogPrefix).Append("LAST5").ToString();                    
                    StringBuilder buffer = new StringBuilder();
                    for (int i = 0; i < mLastFiveLines.Count; i++)
                    {
                        String line = (String)mLastFiveLines[i];
                        if (line != null)
                        {
                            buffer.Append(line);
                        }
                    }
                    String last5 = buffer.ToString();
                    if (last5.Length > 250)
                    {
                        last5 = last5.Substring(0, 250);
                    }

                    last.CookedData = last5.Trim();
                    cookedList.Add(last);


                    T_Cooked sig = new T_Cooked();                    
                    sig.ScanDetail = new StringBuilder(mGenericLogPrefix).Append("SIGNATURE").ToString();                    
                    // After parseFile this is the hash of the current last line, or the incoming
                    // signature if the file was empty.
                    sig.CookedData = this.mMD5Signature;
                    cookedList.Add(sig);
                }

                foreach (RegexInfo regexInfo in this.mRegexList)
                {
                    cookedList.Add(regexInfo.getRegexStatusInfo());
                    cookedList.Add(regexInfo.getRegexCountInfo());
                    cookedList.Add(regexInfo.getFirstLineInfo());
                }

                cookedList.TrimToSize();

                if (cookedList.Count > 0)
                {
                    T_Cooked[] cookedArray = new T_Cooked[cookedList.Count];
                    cookedList.CopyTo(cookedArray);
                    data.Cooked = cookedArray;
                }

                
                T_Data[] tdata = { data };
                res = new DTOResponse(tdata);
            }
            else
            {
                res = new DTOResponse(mTaskId, timestamp, mErrorMessage);
            }

            return res;
        }

        /// <summary>
        /// Splits FILE_SPEC at its last backslash into a directory and a wildcard pattern:
        /// "C:\logs\app*.log" gives "C:\logs\" and "app*.log". It then picks the matching file with
        /// the latest LastWriteTime. A spec with no backslash, or a missing directory, is rejected
        /// as invalid; no matching file throws a plain Exception.
        /// </summary>
        protected void loadFile()
        {

            int location = mFileSpec.LastIndexOf('\\');
            if (location == -1)
            {
                mErrorMessage = "FileSpec parameter is invalid because it doesn't contain a \\";
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_GLFM_001"));
            }

            String directory = mFileSpec.Substring(0, location + 1);
            if (!Directory.Exists(directory))
            {
                mErrorMessage = "Path not found. FileSpec: " + mFileSpec;
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_GLFM_002", 2) + mFileSpec);
            }

            String filePattern = mFileSpec.Substring(location + 1);

            DirectoryInfo dirInfo = null;
            try
            {
                dirInfo = new DirectoryInfo(directory);
            }
            catch (ArgumentException ae)
            {                
                mErrorMessage = ae.Message + "FileSpec: " + mFileSpec;
                throw new InvalidParameterException(mErrorMessage);
            }
            catch (PathTooLongException pe)
            {
                mErrorMessage = pe.Message + "FileSpec: " + mFileSpec;
                throw new InvalidParameterException(mErrorMessage);
            }

            if (Logger.IsDebugEnabled) { Logger.Debug("The directory is: " + directory); }

            FileInfo[] files = dirInfo.GetFiles(filePattern);

            DateTime time = new DateTime(1900, 1, 1);
            foreach (FileInfo fileInfo in files)
            {
                // Strictly greater, so when times are equal the file GetFiles listed first is
                // kept; files not written after the starting value are never chosen.
                if (fileInfo.LastWriteTime > time)
                {
                    time = fileInfo.LastWriteTime;
                    mFileInfo = fileInfo;
                }
            }

            if (mFileInfo == null)
            {
                throw new Exception(NLocalMsg.Get_Exception_String("AG_ERR_GLFM_003", 2) + mFileSpec);
            }

            if (Logger.IsDebugEnabled) { Logger.Debug("The file will be read is: " + mFileInfo.FullName); }
        }        
    }
}
