/*
 * Appends diagnostic lines to a log file under the application's Logs folder. The static Log
 * methods check DebugMode and create the inner FileLoger on the first call, whose Init makes the
 * folder, archives an oversized log and prunes old archives. Each message then opens the file in
 * append mode and writes one header-and-message line, plus the whole inner-exception chain when an
 * exception is given. Failures while writing or rolling are reported only to the debug output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;

namespace Com.Zalribex.Ixverix.Utils
{
    static class LogUtil
    {
        class FileLoger {
            /*
             * [1]字段记录
             */

            public FileLoger() {
                InitField();
            }
            /// <summary>
            /// Called once, by the static Log on first use, so rolling and pruning happen only then
            /// and not as the file grows later.
            /// </summary>
            public void Init() {
                InitLogProp();

                EnsureLogDir();
                RollLogFile();
            }

            /// <summary>
            /// Full path of the active log, set by Init and used by every write.
            /// </summary>
            string m_filelog;

            //进程标识生成字段
            public string PID_HEADER;

            /*
             * [2]属性设置
             */

            public string LogDir = AppDomain.CurrentDomain.BaseDirectory + @"\Logs";
            public string LogFileName = "MqProxy.log";
            /// <summary>
            /// 10 * 1024 * 1024 = 10,485,760 bytes; a log at or above this size is archived by
            /// RollLogFile.
            /// </summary>
            public int MaxLogFileSize = 10 * 1024 * 1024;
            /// <summary>
            /// Archives kept after pruning; the active log is not counted.
            /// </summary>
            public int MaxRollFileCount = 10;

            /*
             * [3]操作逻辑
             */

            private void InitLogProp() {
                m_filelog = Path.Combine(LogDir, LogFileName);
            }
            private void InitField() {
                try {
                    using (Process ps = Process.GetCurrentProcess()) {
                        // Yields a header like "[name:1234]"; if the process query fails the
                        // header stays null and lines are written without it.
                        PID_HEADER = "[" + ps.ProcessName + ":" + ps.Id + "]";
                    }
                }
                catch (Exception ex) {
                    System.Diagnostics.Debug.WriteLine("[log]make pid-header msg err:" + ex.Message);
                }
            }
            private void RollLogFile() {
                //1.处理日志文件不存在的情况
                if (!File.Exists(m_filelog)) {
                    try {
                        File.WriteAllText(m_filelog, string.Empty, Encoding.UTF8);
                    }
                    catch (Exception ex) {
                        System.Diagnostics.Debug.WriteLine("[log]roll log-file create '" + m_filelog + "' err:" + ex.Message);
                    }
                }

                //2.处理日志文件回滚
                try {
                    FileInfo fileInfo = new FileInfo(m_filelog);
                    long fileSize = fileInfo.Length;
                    // A file of exactly MaxLogFileSize is archived too: it becomes "MqProxy-<32
                    // hex digits>.log" in the same folder and an empty log takes its place.
                    if (fileSize >= MaxLogFileSize) {
                        string fileUniqueName = Guid.NewGuid().ToString("N");
                        string fileNameWithoutExt = Path.GetFileNameWithoutExtension(m_filelog);
                        string fileExt = Path.GetExtension(m_filelog);
                        string toMoveFileName = fileNameWithoutExt + "-" + fileUniqueName + fileExt;
                        string toMoveFile = Path.Combine(LogDir, toMoveFileName);
                        File.Move(m_filelog, toMoveFile);
                        File.WriteAllText(m_filelog, string.Empty, Encoding.UTF8);
                    }
                }
                catch (Exception ex) {
                    System.Diagnostics.Debug.WriteLine("[log]roll log-file roll '" + m_filelog + "' err:" + ex.Message);
                }

                //3.处理日志文件备份数量
                string[] files = null;
                try {
                    string fileNameWithoutExt = Path.GetFileNameWithoutExtension(m_filelog);
                    string fileExt = Path.GetExtension(m_filelog);
                    // Matches only archives, "MqProxy-*.log", not the active "MqProxy.log".
                    files = Directory.GetFiles(LogDir, fileNameWithoutExt + "-*" + fileExt, SearchOption.TopDirectoryOnly);
                }
                catch (Exception ex) {
                    files = null;
                    System.Diagnostics.Debug.WriteLine("[log]search roll files err:" + ex.Message);
                }
                if (files != null && files.Length > 0) {
                    // Pruning starts only above the limit: with 13 archives sorted newest first,
                    // indexes 10 to 12, the three oldest, are deleted.
                    if (files.Length > MaxRollFileCount) {
                        string[] toRemovedFiles = null;
                        try {
                            List<FileInfo> fileInfoList = new List<FileInfo>();
                            for (int fileInfoIndex = 0; fileInfoIndex < files.Length; fileInfoIndex++) {
                                fileInfoList.Add(new FileInfo(files[fileInfoIndex]));
                            }
                            fileInfoList.Sort(ComparisonFileInfoByLastWriteTime);

                            List<string> toBeRemovedFileNames = new List<string>();
                            for (int fileInfoListIndex = 0; fileInfoListIndex < fileInfoList.Count; fileInfoListIndex++) {
                                if (fileInfoListIndex >= MaxRollFileCount) {
                                    toBeRemovedFileNames.Add(fileInfoList[fileInfoListIndex].FullName);
                                }
                            }
                            toRemovedFiles = toBeRemovedFileNames.ToArray();
                        }
                        catch (Exception ex) {
                            toRemovedFiles = null;
                            System.Diagnostics.Debug.WriteLine("[log]calc remove files err ignored:" + ex.Message);
                        }
                        if (toRemovedFiles != null && toRemovedFiles.Length > 0) {
                            foreach (string aRollFile in toRemovedFiles) {
                                try {
                                    // Clears read-only and other attributes so Delete is not
                                    // refused for them; a file that still cannot be deleted is
                                    // skipped.
                                    File.SetAttributes(aRollFile, FileAttributes.Normal);
                                    File.Delete(aRollFile);
                                }
                                catch (Exception ex) {
                                    System.Diagnostics.Debug.WriteLine("[log]delete roll file '" + aRollFile + "' err ignored:" + ex.Message);
                                }
                            }
                        }
                    }
                }
            }

            private void EnsureLogDir() {
                try {
                    if (!Directory.Exists(LogDir)) {
                        Directory.CreateDirectory(LogDir);
                    }
                }
                catch (Exception ex) {
                    System.Diagnostics.Debug.WriteLine("[log]make log dir '" + this.LogDir + "' err:" + ex.Message);
                }
            }

            public void Log(string msg) {
                Log(msg, null);
            }

            public void Log(string msg, Exception ex) {
                try {
                    // Opening per message in append mode keeps no handle between calls and creates
                    // the file if Init could not.
                    using (StreamWriter streamWriter = new StreamWriter(m_filelog, true, Encoding.UTF8)) {
                        //1.标识每行日志的开头生成时间 pid和tid
                        //磁盘文件日志写入
                        streamWriter.Write(System.DateTime.Now.ToString(@"yyyy-MM-dd HH:mm:ss.fff"));
                        streamWriter.Write("=>");
                        streamWriter.Write(PID_HEADER);
                        streamWriter.Write(GetThreadIdHeader());

                        //2.写入日志内容
                        //磁盘文件日志写入
                        streamWriter.WriteLine(msg);

                        //3.如果传入的携带了异常分析  如果传入异常为null那么不写异常日志 
                        if (ex != null) {
                            // Walks the InnerException chain outermost first, writing type,
                            // message and stack for each exception and closing each block with
                            // "==========".
                            Exception aEx = ex;
                            while (aEx != null) {
                                streamWriter.Write("err-type:");
                                streamWriter.WriteLine(aEx.GetType().FullName);
                                streamWriter.Write("err-msg:");
                                streamWriter.WriteLine(aEx.Message);
                                streamWriter.Write("err-stack:");
                                streamWriter.WriteLine(aEx.StackTrace);
                                streamWriter.WriteLine("==========");//异常分析 空行

                                aEx = aEx.InnerException;
                            }
                        }
                    }
                }
                catch (Exception ex2) {
                    System.Diagnostics.Debug.WriteLine("[log]write log-file err:" + ex2.Message);
                }
            }

            static string GetThreadIdHeader() { return @"[" + Thread.CurrentThread.ManagedThreadId + @"]"; }

            /// <summary>
            /// Sorts newest first: when x was written later, CompareTo gives a positive number that
            /// the minus turns negative, putting x ahead. Null entries sort before all others.
            /// </summary>
            static int ComparisonFileInfoByLastWriteTime(FileInfo x, FileInfo y) {
                if (x == null && y == null) {
                    return 0;
                }
                if (x == null) {
                    return -1;
                }
                if (y == null) {
                    return 1;
                }

                return -x.LastWriteTime.CompareTo(y.LastWriteTime);
            }
        }

        /*
         * [4]字段
         */

        public static string DebugMode = "true";
        /// <summary>
        /// Created lazily by Log and kept for the life of the process.
        /// </summary>
        private static FileLoger loger =null;

        /*
         * [5]输出日志
         */
        public static void Log(string msg) {
            // Logging is on only when DebugMode is exactly "true", case-sensitive; any other value
            // drops every message, exceptions included.
            if (DebugMode.Equals("true"))
                Log(msg, null);
        }
        public static void Log(string msg, Exception ex) {//构造函数不保证执行时机点，所以在这里保证执行时机点 防止未初始化内部情况出现
            if (DebugMode.Equals("true")) {
                if (loger == null) {
                    loger = new FileLoger();
                    loger.Init();
                }
                loger.Log(msg, ex);
            }
        }
    }
}
