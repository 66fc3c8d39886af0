/*
 * Runs the type-library registration tool from the command line. It parses the arguments into a
 * TypelibRegistrar, then either prints usage or runs the job and returns its ExitCodes value as
 * the process exit code. Bad arguments print the message and usage and yield
 * InvalidCommandLineArgument. Any other exception escapes Main and reaches the handler hooked at
 * start, which logs it to a file in the temp folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Tornetec.Common.Tools.Properties;

namespace Tornetec.Common.Tools
{
    internal class Program
    {
        public static int Main( string[] args )
        {
            ExitCodes exitCode = ExitCodes.Success;
            // Hooked before any work so that exceptions other than CommandLineException, which
            // Main does not catch, still get logged before the process ends.
            AppDomain.CurrentDomain.UnhandledException += HandleUnknownException;

            try
            {
                var job = new TypelibRegistrar();
                job.ParseCommandLine( args );

                if( job.ShowHelp )
                {
                    ShowApplicationHelp();
                }
                else
                {
                    // Only reached with a library file set, because ParseCommandLine turns on
                    // ShowHelp when no file was given.
                    exitCode = job.Run();
                } // if
            }
            catch( CommandLineException ex )
            {
                Console.WriteLine( ex.Message );
                ShowApplicationHelp();
                exitCode = ExitCodes.InvalidCommandLineArgument;
            } // try

            return ( int )exitCode;
        } // Main

        /// <summary>
        /// Appends every exception in the InnerException chain to oblatro.log in the temp folder,
        /// then points the user at that file on stderr.
        /// </summary>
        private static void HandleUnknownException( object sender, UnhandledExceptionEventArgs args )
        {
            // If ExceptionObject is not an Exception, the cast yields null and the log gets only
            // the header line and a blank line.
            var exObj = args.ExceptionObject as Exception;
            string tempFile = Path.Combine( Path.GetTempPath(), "oblatro.log" );
            string sMsg = string.Format( "{0} Execution ended with error",
                DateTime.Now.ToString( CultureInfo.InvariantCulture ) );

            using( TextWriter tw = new StreamWriter( tempFile, true, Encoding.UTF8 ) )
            {
                tw.WriteLine( sMsg );
                while( exObj != null )
                {
                    tw.Write( "Error message : " );
                    tw.WriteLine( exObj.Message );
                    tw.Write( "Error source  : " );
                    tw.WriteLine( exObj.Source );
                    tw.Write( "Stack trace   : " );
                    tw.WriteLine( exObj.StackTrace );
                    exObj = exObj.InnerException;
                } // while
                tw.WriteLine();
                tw.Close();
            }

            Console.Error.WriteLine( sMsg );
            Console.Error.WriteLine( "See log file \"{0}\" for details", tempFile );
        }

        private static void ShowApplicationHelp()
        {
            Console.WriteLine( Resources.Usage );
        } // ShowApplicationHelp
    } // Program
} // Tornetec.Common.Tools
