/*
 * Static logger. Print formats a line with its type and the current time, writes it to the console
 * and passes it to an optional callback. When file writing is on, it also queues the line on the
 * thread pool, where LogProcess appends it to the current file under a lock. The overloads that
 * take a level print only when that level passes the filter. StartLogProcess must run before lines
 * are written to file, since it opens the file, and files rotate at 2 MiB.
 */
using System;
using System.IO;
using System.Threading;

namespace NetworkLibrary
{
    public static class Log
    {
        /// <summary>
        /// A message passes when its level is at or below this value.
        /// </summary>
        private static eLogLevel            m_level         = eLogLevel.LEVEL_5;
        private static Action< string >     m_invoke        = null;

        private static FileStream           m_file;
        private static StreamWriter         m_writer;
        private static bool                 m_bWriteLog     = false;
        /// <summary>
        /// Guards m_writer and m_file across thread-pool work items.
        /// </summary>
        private static object               m_lockObject    = new object();

        public static void StartLogProcess()
        {
            MakeLogFile();
            SetWriteLog( true );
        }

        public static void EndLogProcess()
        {
            SaveLogFile();
        }

        /// <summary>
        /// Runs on the thread pool, so lines queued close together may reach the file in a
        /// different order than they were printed.
        /// </summary>
        private static void LogProcess( object stateInfo )
        {
            string logUIInfo;

            lock( m_lockObject )
            {
                logUIInfo = (string)stateInfo;

                m_writer.WriteLine( logUIInfo );

                // Set upper limit to the file size
                if( m_file.Length >= 2097152 ) // 2048 * 1024
                {
                    // SaveLogFile closes the file only under the same size condition, so here the
                    // file is always closed before the new one is opened.
                    SaveLogFile();
                    MakeLogFile();
                }
            }
        }

        public static void SetWriteLog( bool bWriteLog )
        {
            m_bWriteLog = bWriteLog;
        }

        private static void MakeLogFile()
        {
            // The file name is the current local time in the culture's default format. Colons and
            // slashes are replaced because they cannot appear in file names.
            string strPath = System.DateTime.Now.ToString() + ".log";

            strPath = strPath.Replace( ':', '_' ).Replace( '/', '_' );

            // WriteThrough together with AutoFlush pushes each line to disk as soon as it is
            // written.
            m_file = new FileStream( strPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough );
            m_writer = new StreamWriter( m_file );
            m_writer.AutoFlush = true;
        }

        /// <summary>
        /// Closes the file only once it has reached the size limit; below that, the call does
        /// nothing.
        /// </summary>
        private static void SaveLogFile()
        {
            if( m_file != null && m_writer != null && m_file.Length >= 2097152 )
            {
                m_writer.Flush();
                m_file.Flush();

                m_writer.Close();
                m_file.Close();
            }
        }


        /// <summary>
        /// The callback receives the fully formatted line. A NullReferenceException it throws is
        /// swallowed, but other exceptions reach the caller of Print.
        /// </summary>
        public static void SetInvoke( Action< string > invokeFunc )
        {
            m_invoke = invokeFunc;
        }

        public static void SetLogLevel( eLogLevel level )
        {
            m_level = level;
        }

        /// <summary>
        /// Example: with m_level at LEVEL_5, a message at LEVEL_5 prints, while one at a higher
        /// level is dropped.
        /// </summary>
        public static void PrintLog( string str, eLogLevel level )
        {
            if( level <= m_level )
            {
                Print( str, (int)eLogType.TYPE_LOG );
            }
        }

        public static void PrintWarn( string str, eLogLevel level )
        {
            if( level <= m_level )
            {
                Print( str, (int)eLogType.TYPE_WARN );
            }
        }

        public static void PrintError( string str, eLogLevel level )
        {
            if( level <= m_level )
            {
                Print( str, (int)eLogType.TYPE_ERROR );
            }
        }

        public static void PrintLog( string str )
        {
            Print( str, (int)eLogType.TYPE_LOG );
        }

        public static void PrintWarn( string str )
        {
            Print( str, (int)eLogType.TYPE_WARN );
        }

        public static void PrintError( string str )
        {
            Print( str, (int)eLogType.TYPE_ERROR );
        }

        /// <summary>
        /// Type values other than warn or error print as "Log". The result looks like "Warn", a
        /// tab, the time, " : " and the message.
        /// </summary>
        public static void Print( string str, int type )
        {
            string typeStr = "Log";
            if( type == (int)eLogType.TYPE_WARN )
            {
                typeStr = "Warn";
            }
            else if( type == (int)eLogType.TYPE_ERROR )
            {
                typeStr = "Error";
            }

            typeStr = typeStr + "\t" + System.DateTime.Now + " : " + str;

            Console.WriteLine( typeStr );

            if( m_invoke != null )
            {
                try
                {
                    m_invoke.Invoke( typeStr );
                }
                catch( NullReferenceException )
                {
                    // null if closing
                }
            }

            if( m_bWriteLog )
            {
                // Handing file writes to the thread pool keeps the caller from waiting on disk
                // I/O.
                ThreadPool.QueueUserWorkItem( LogProcess, typeStr );
            }
        }
    }
}
