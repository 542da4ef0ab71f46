/*
 * Checks the static Log in two ways. A line at or below the set level must reach both the invoke
 * callback and the console. StartLogProcess must write lines to a .log file in the current
 * directory. Each test puts back the state it changes in a finally block, so later tests see the
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NetworkLibrary;
using Xunit;

namespace NetworkLibrary.Tests
{
    // Log is static: these run alone, after the tests that print
    [CollectionDefinition( "Log", DisableParallelization = true )]
    public class LogCollection
    {
    }

    [Collection( "Log" )]
    public class LogTests
    {
        [Fact]
        public void LeveledLinesAtOrBelowTheLevelGoThrough()
        {
            List< string > lines = new List< string >();
            StringWriter console = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut( console );
            Log.SetInvoke( lines.Add );
            // At LEVEL_2, the LEVEL_2 warning must pass and the LEVEL_3 error must be held back.
            Log.SetLogLevel( eLogLevel.LEVEL_2 );
            try
            {
                Log.PrintWarn( "through", eLogLevel.LEVEL_2 );
                Log.PrintError( "held back", eLogLevel.LEVEL_3 );
            }
            finally
            {
                // LEVEL_5 and a null invoke are restored even when a print throws, since Log is
                // shared by every test.
                Log.SetLogLevel( eLogLevel.LEVEL_5 );
                Log.SetInvoke( null );
                Console.SetOut( stdout );
            }

            // The one line that passed starts with "Warn" and a tab and ends with " : through". It
            // is also exactly what the console received.
            Assert.StartsWith( "Warn\t", Assert.Single( lines ) );
            Assert.EndsWith( " : through", lines[0] );
            Assert.Equal( lines[0] + Environment.NewLine, console.ToString() );
        }

        [Fact]
        public void StartLogProcessWritesLinesToAFile()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string current = Directory.GetCurrentDirectory();
            // The log file lands in the current directory, so that directory is switched to a
            // fresh temporary folder.
            Directory.SetCurrentDirectory( folder );
            try
            {
                Log.StartLogProcess();
                Log.PrintLog( "to the file" );
            }
            finally
            {
                Log.SetWriteLog( false );
                Directory.SetCurrentDirectory( current );
            }

            string[] files = Directory.GetFiles( folder, "*.log" );
            Assert.Single( files );
            // The write may land after PrintLog returns, so the file is polled for up to five
            // seconds.
            Assert.True( SpinWait.SpinUntil( () => File.ReadAllText( files[0] ).Contains( "to the file" ), 5000 ) );
            Log.EndLogProcess();
        }
    }
}
