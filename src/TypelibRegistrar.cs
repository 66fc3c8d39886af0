/*
 * Registers or unregisters a COM type library held in a file, driven by command-line switches.
 * ParseCommandLine sets the shared state (target file, resource number, register or unregister,
 * quiet, help), and Run then reads it to pick Register or Unregister. Both load the library
 * through LoadTypeLibEx on LibraryPath. They turn COM and invocation failures into an ExitCodes
 * value plus a message from FormatError or FormatSuccess, and release the loaded library in a
 * finally block. ParseCommandLine must run before Run, since LibraryInfo is only set there.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;

#pragma warning disable 1591

namespace Tornetec.Common.Tools
{
    /// <summary>
    /// Values 0, 1 and 2 follow the native REGKIND order, since LoadTypeLibEx receives them as a
    /// four-byte integer.
    /// </summary>
    public enum RegKind
    {
        REGKIND_DEFAULT,
        REGKIND_REGISTER,
        REGKIND_NONE
    }

    /// <summary>
    /// Returned from Main as the process exit code.
    /// </summary>
    [Flags]
    public enum ExitCodes
    {
        Success = 0,
        PathNotFound = 1,
        ErrorLoadTypeLib = 2,
        InvalidCommandLineArgument = 3
    }

    public class TypelibRegistrar
    {
        public TypelibRegistrar()
        {
            DoRegister = true;
            Quiet = false;
            ShowHelp = false;
        }

        public bool ShowHelp { get; private set; }

        public bool DoRegister { get; private set; }

        public bool Quiet { get; private set; }

        public FileInfo LibraryInfo { get; private set; }

        /// <summary>
        /// Zero means the module's default type library; any other value picks a numbered type
        /// library resource inside the module.
        /// </summary>
        public int LibraryNumber { get; private set; }

        public string LibraryPath
        {
            get
            {
                // For example, with LibraryNumber 3 the result is the module's full path followed
                // by a backslash and 3, which LoadTypeLibEx reads as type library resource 3; with
                // 0 the bare path is used.
                return ( LibraryNumber ==
                    0 ) ? ModulePath :
                        ModulePath + @"\" + LibraryNumber.ToString( CultureInfo.InvariantCulture );
            }
        }

        private string ModulePath
        {
            // Throws if read before ParseCommandLine has found a file, since LibraryInfo is still
            // null.
            get { return LibraryInfo.FullName; }
        }

        // Run
        public ExitCodes Run()
        {
            string msg = null;
            ExitCodes exitCode = DoRegister ? Register( out msg ) : Unregister( out msg );
            // Failures go to stderr even when Quiet is set; Quiet only suppresses the success
            // message.
            if( exitCode != ExitCodes.Success )
            {
                Console.Error.WriteLine( msg );
            }
            else
            {
                if( !Quiet )
                {
                    Console.WriteLine( msg );
                } // if
            } // if

            return exitCode;
        } // Run

        // ParseCommandLine
        public void ParseCommandLine( string[] args )
        {
            // Accepts switches introduced by -, -- or /; the rest of the argument becomes the
            // param group, so --q and /q both yield q.
            var argReg = new Regex( @"(^-{1,2}|^/)(?<param>.*)", RegexOptions.Compiled | RegexOptions.IgnoreCase );

            for( int i = 0; i < args.Length; i++ )
            {
                string sArg = args[i];
                Match argMatch = argReg.Match( sArg );
                if( !argMatch.Success )
                {
                    // Any argument without a switch prefix must name an existing file; if several
                    // do, the last one wins.
                    if( File.Exists( sArg ) )
                    {
                        LibraryInfo = new FileInfo( sArg );
                    }
                    else
                    {
                        throw new CommandLineException( string.Format( "Invalid filename '{0}'", sArg ) );
                    } // if
                }
                else
                {
                    // Matching is case-sensitive, so -N or -U fall through to the default case and
                    // throw.
                    switch( argMatch.Groups["param"].Captures[0].Value )
                    {
                    case "n":
                        // A trailing -n with no value is ignored and LibraryNumber stays 0.
                        if( i + 1 < args.Length )
                        {
                            string sNext = args[i + 1];
                            // If the next argument looks like a switch, -n takes no value and that
                            // argument is parsed on the next pass; for example -n -5 leaves the
                            // number at 0 and then rejects -5 as the invalid argument 5.
                            if( argReg.Match( sNext ).Success )
                            {
                                break;
                            } // if

                            int nVal;
                            if( int.TryParse( sNext, out nVal ) )
                            {
                                LibraryNumber = nVal;
                                // Skips the consumed value so it is not parsed again as a file
                                // name.
                                i++;
                            }
                            else
                            {
                                throw
                                    new CommandLineException( "Expected an integer value as parameter for -n" );
                            } // if
                        } // if
                        break;
                    case "u":
                        DoRegister = false;
                        break;
                    case "q":
                        Quiet = true;
                        break;
                    case "?":
                    case "h":
                        ShowHelp = true;
                        break;
                    default:
                        throw
                            new CommandLineException( string.Format( "Invalid argument {0}",
                                argMatch.Groups["param"].Captures[0].Value ) );
                    } // switch
                } // if
            } // for

            // No library file specified
            if( LibraryInfo == null )
            {
                // Forcing help here keeps Main from calling Run without a file.
                ShowHelp = true;
            } // if
        } // ParseCommandLine

        // Register
        private ExitCodes Register( out string result )
        {
            ExitCodes exitCode = ExitCodes.Success;
            if( LibraryInfo.Exists )
            {
                ITypeLib typeLib = null;
                try
                {
                    // REGKIND_REGISTER makes the load itself write the registry entries; with
                    // PreserveSig off, a failing HRESULT arrives as an exception caught below.
                    Win32Api.LoadTypeLibEx( LibraryPath, RegKind.REGKIND_REGISTER, out typeLib );

                    result = FormatSuccess( "registering" );
                }
                catch( COMException comExc )
                {
                    // COM failures report their HRESULT; other failures use FormatError's default
                    // code of -1.
                    result = FormatError( comExc, "register", comExc.ErrorCode );
                    exitCode = ExitCodes.ErrorLoadTypeLib;
                }
                catch( TargetInvocationException tiExc )
                {
                    result = FormatError( tiExc, "register" );
                    exitCode = ExitCodes.ErrorLoadTypeLib;
                }
                finally
                {
                    // typeLib stays null when the load throws, so the release only runs for a
                    // library that was actually obtained.
                    if( typeLib != null )
                    {
                        Marshal.ReleaseComObject( typeLib );
                    }
                }
            }
            else
            {
                result = FormatError( new FileNotFoundException( "Could not find file", ModulePath ), "register" );
                exitCode = ExitCodes.PathNotFound;
            } // if

            return exitCode;
        } // Register

        // Unregister
        private ExitCodes Unregister( out string result )
        {
            ExitCodes exitCode = ExitCodes.Success;

            if( LibraryInfo.Exists )
            {
                ITypeLib typeLib = null;
                try
                {
                    // The library is loaded only to read its identity attributes, which
                    // UnRegisterTypeLib needs in place of a path.
                    Win32Api.LoadTypeLibEx( LibraryPath, RegKind.REGKIND_REGISTER, out typeLib );
                    IntPtr attr;
                    typeLib.GetLibAttr( out attr );
                    // PtrToStructure copies the attribute block into a managed struct, so the
                    // native block can be released right after while libAttr stays usable.
                    var libAttr =
                        ( System.Runtime.InteropServices.ComTypes.TYPELIBATTR )Marshal.PtrToStructure( attr, typeof ( System.Runtime.InteropServices.ComTypes.TYPELIBATTR ) );
                    typeLib.ReleaseTLibAttr( attr );

                    // Removes the registration identified by the library's GUID, major and minor
                    // version, locale and target system kind.
                    Win32Api.UnRegisterTypeLib( ref libAttr.guid, libAttr.wMajorVerNum,
                        libAttr.wMinorVerNum, libAttr.lcid, libAttr.syskind );
                    result = FormatSuccess( "unregistering" );
                }
                catch( COMException comExc )
                {
                    result = FormatError( comExc, "unregister", comExc.ErrorCode );
                    exitCode = ExitCodes.ErrorLoadTypeLib;
                }
                catch( TargetInvocationException tiExc )
                {
                    result = FormatError( tiExc, "unregister" );
                    exitCode = ExitCodes.ErrorLoadTypeLib;
                }
                finally
                {
                    if( typeLib != null )
                    {
                        Marshal.ReleaseComObject( typeLib );
                    }
                }
            }
            else
            {
                result = FormatError( new FileNotFoundException( "Could not find file", ModulePath ), "unregister" );
                exitCode = ExitCodes.PathNotFound;
            }

            return exitCode;
        } // Unregister


        /// <summary>
        /// The message names the action, the resource number and the module path, then the code and
        /// exception text.
        /// </summary>
        private string FormatError( Exception ex, string regType, int errorCode = -1 )
        {
            return
                string.Format(
                    "Failed to {0} typelib number {1} of\n {2}\n    Reason {3} {4}",
                    regType,
                    LibraryNumber,
                    ModulePath,
                    errorCode,
                    ex.Message );
        } // FormatError

        private string FormatSuccess( string regType )
        {
            return
                string.Format( "Success {0} typelib number {1} of\n {2}\n",
                    regType,
                    LibraryNumber,
                    ModulePath );
        } // FormatSuccess
    } // TypelibRegistrar
} // Tornetec.Common.Tools
