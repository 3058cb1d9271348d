/*
 * Deploys .NET application bundles as child modules of a platform process, then keeps that process
 * alive with a heartbeat. For each configured module marked "(read-by-app)", the constructor
 * unpacks its .ear bundle under deploy/ and reads the DDS- attributes of the bundle's manifest. It
 * then starts runModuleTask on a new thread, which runs the module's entry assembly in its own
 * AppDomain. Modules are started one at a time: the constructor waits on m_areSyncMod until the
 * status handler sees STARTING or FAILED. A FAILED status aborts construction with an exception.
 * start() then loops until the task is stopped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Data;
using System.IO;
using System.Text;
using System.Xml.Serialization;

using Ionic.Zip;

using vs.com.dalbero.gdsbg.telrerel.dci.ped.helper;
using vs.com.dalbero.gdsbg.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform
{
    public class EntryPoint : vs.com.dalbero.evdalor.telrerel.dci.ped.impl.DCIApplicationBase
    {
        /// <summary>
        /// Both folders are relative to the current working directory; bundles are read from the
        /// first and unpacked into a subfolder of the second.
        /// </summary>
        public static readonly string DIR_BUNDLES_FROM = "bundles/";
        public static readonly string DIR_BUNDLES_DEPLOY = "deploy/";

        private string m_sBundleName;
        /// <summary>
        /// Set by prepareEnvironmentForEAR and read when the worker's code base path is built, so
        /// it names the folder of the bundle being started.
        /// </summary>
        private string m_sBundleExtractedDir;

        /// <summary>
        /// Holds the exception the worker caught while running a module; the constructor rethrows
        /// it when that module's status is FAILED.
        /// </summary>
        private Exception m_ddsasEXP = null;
        /// <summary>
        /// The last status reported by a child; it starts as FAILED and the constructor reads it
        /// after each wait.
        /// </summary>
        private DDSAppStatus m_ddsasLast = DDSAppStatus.FAILED;

        /// <summary>
        /// Only the status handler sets it, and only for STARTING or FAILED; if a child reports
        /// neither, the constructor's wait never returns.
        /// </summary>
        private System.Threading.AutoResetEvent m_areSyncMod = new System.Threading.AutoResetEvent( false );

        public EntryPoint( IDCIConfiguration idcic ,  IDCILog idcil ) : base( idcic, idcil )
        {
            // *) monitor children
            List<DDSConfiguration.DCIModule> listModules = idcic.DCIModuleList.FindAll( dcimEach => { return dcimEach.AssemblyName == "(read-by-app)"; } );
            // With no such modules no handler is attached and the loop below does nothing, so
            // construction ends at once.
            if ( 0 < listModules.Count )
            {
                // *) get the status change event
                OnChildrenAppStatusChanged += delegate( IDCITask idcitChild, DDSAppStatus ddsasChild )
                {
                    m_ddsasLast = ddsasChild;

                    // Other statuses update m_ddsasLast but do not release the wait.
                    switch ( ddsasChild )
                    {
                        case DDSAppStatus.STARTING:
                        case DDSAppStatus.FAILED:
                            m_areSyncMod.Set();
                            break;
                    }
                    
                    Console.WriteLine( "DOTNET-PLATFORM> received status change: status = {0}", ddsasChild );
                };
            }
            
            // *) get current platform directory
            string sCurShellDir = Directory.GetCurrentDirectory(); 
            // *) for each child
            foreach ( DDSConfiguration.DCIModule dcimModule in listModules )
            {
                // The arguments are split on single spaces and the last token names the bundle
                // file, so "run app.ear" gives "app.ear". A trailing space leaves an empty name,
                // which falls through to the unknown-type exception.
                string[] asPartOfModule = dcimModule.Arguments.Split( ' ' );

                m_sBundleName = asPartOfModule[ asPartOfModule.Length - 1 ];
                Console.WriteLine( "DOTNET-PLATFORM> package-module name = {0}", m_sBundleName );

                string sMainClassName;
                string sConfigFile;
                string[] sLibPaths;

                // *) read configuration from target module if it is the doeployment unit
                if ( m_sBundleName.EndsWith( ".ear" ) )
                {
                    // *) fastly checkout all files from the target bundle file into temp directory
                    prepareEnvironmentForEAR( m_sBundleName );

                    // *) get the necessary information from MANIFEST.MF
                    using ( ZipFile jarfileBundle = ZipFile.Read( DIR_BUNDLES_FROM + m_sBundleName ) )
                    {
                        // The manifest entry must exist and must carry DDS-Library-Path,
                        // DDS-Assembly-Name and DDS-Assembly-ConfigFile; a missing entry or key
                        // throws here.
                        ZipEntry zeMANIFEST = jarfileBundle[ "META-INF/MANIFEST.MF" ];
                        MemoryStream msEntry = new MemoryStream();

                        zeMANIFEST.Extract( msEntry );
                        Dictionary<string, object> dicAttribs = readManifestFile( msEntry );
                        // Library paths are separated by spaces, and repeated spaces are ignored,
                        // so "lib/a.dll  lib/b.dll" yields two entries.
                        sLibPaths = ( ( string )dicAttribs[ "DDS-Library-Path" ] ).Split( new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );
                        sMainClassName = ( string )dicAttribs[ "DDS-Assembly-Name" ];
                        sConfigFile = ( string )dicAttribs[ "DDS-Assembly-ConfigFile" ];
                    }
                }
                else if ( m_sBundleName.EndsWith( ".war" ) )
                {
                    throw new Exception( "not implemented!" );
                }
                else if ( m_sBundleName.EndsWith( ".dar" ) )
                {
                    throw new Exception( "not implemented!" );
                }
                else
                {
                    throw new Exception( "unknown type, not implemented!" );
                }

                // The worker shares m_sBundleExtractedDir and m_sBundleName, so the next loop
                // iteration must not start before the wait below returns; a status that an earlier
                // module reported since its own wait is dropped.
                m_areSyncMod.Reset();
                Thread thWorker = new Thread( new ParameterizedThreadStart( runModuleTask ) );
                // The worker gets all its inputs in this array, in the order it unpacks them: code
                // base folder, entry assembly, config file, raw arguments, bundle path and library
                // paths.
                thWorker.Start( new object[] { DIR_BUNDLES_DEPLOY + "/" + m_sBundleExtractedDir + "/", 
                                               sMainClassName, 
                                               sConfigFile, 
                                               dcimModule.Arguments,
                                               DIR_BUNDLES_FROM + m_sBundleName,
                                               sLibPaths } );

                // *) synchronization, or not
                m_areSyncMod.WaitOne();
                // m_ddsasEXP is set when the worker caught the failure; a module that reported
                // FAILED itself leaves it null.
                if ( m_ddsasLast == DDSAppStatus.FAILED )
                    throw m_ddsasEXP ?? new Exception( "DOTNET-PLATFORM> module " + m_sBundleName + " reported FAILED" );
            }

            // *) restore the working directory back
            Directory.SetCurrentDirectory( sCurShellDir );
        }

        /// <summary>
        /// Runs on its own thread and blocks for as long as the module's entry assembly runs. The
        /// module gets a fresh AppDomain rooted at the unpacked folder and using the bundle's
        /// config file. The domain also carries a reference back to this platform and an assembly
        /// resolver registered with the bundle path and library paths. When the entry assembly
        /// returns or throws, the domain is unloaded.
        /// </summary>
        private void runModuleTask( object oParam )
        {
            // *) unpack incoming args
            object[] aoArgs = oParam as object[];
            string sCodeBase = ( string )aoArgs[ 0 ];
            string sMainClassName = ( string )aoArgs[ 1 ];
            string sMainConfigFile = ( string )aoArgs[ 2 ];
            string sArguments = ( string )aoArgs[ 3 ];
            string sBundleFullname = ( string )aoArgs[ 4 ];
            string[] asLibPath = ( string[] )aoArgs[ 5 ];
            string[] asParts = sArguments.Split( ' ' );

            // *) prepare an additional AppDomain for child module
            AppDomainSetup adsChildModule = new AppDomainSetup();
            adsChildModule.ApplicationBase = sCodeBase;
            adsChildModule.ConfigurationFile = sMainConfigFile.Trim();
            // The millisecond timestamp suffix makes the domain name differ from one started
            // earlier for the same bundle, unless both fall in the same millisecond.
            string sAppDomainName = this.m_sBundleName + "_" + DateTime.Now.ToString( "yyyyMMddHHmmssfff" );
            AppDomain adChildModule = AppDomain.CreateDomain( sAppDomainName, 
                                                               // null to use the caller's identity
                                                               null, 
                                                               adsChildModule );

            adChildModule.SetData( "SpringParentContext", null );
            // Code in the child can read this platform object and the parent's program title
            // through AppDomain.GetData under these names.
            adChildModule.SetData( "DDSParentApp", this );
            adChildModule.SetData( "ProgramTitle", AppDomain.CurrentDomain.GetData( "ProgramTitle" ) );



            // *) register assembly resolver
            IAssemblyResolveHelper iarh = ( IAssemblyResolveHelper )adChildModule
                                                                            .CreateInstanceAndUnwrap( "Lib_DDSCommon", 
                                                                                                       "vs.com.dalbero.gdsbg.telrerel.dci.ped.helper.AssemblyResolveHelper" );
            // The resolver is created in the child domain from Lib_DDSCommon and registered with
            // the bundle file and its library paths. It is kept in the domain's data under
            // ownedPlatformAssemblyResolver.
            iarh.register( sBundleFullname, asLibPath );
            adChildModule.SetData( "ownedPlatformAssemblyResolver", iarh );



            // *) execute EXE in the context
            try
            {
                // The entry assembly receives the whole split argument string, with the bundle
                // name as the last element.
                adChildModule.ExecuteAssemblyByName( sMainClassName, sArguments.Split( ' ' ) );
            }
            catch ( Exception expn )
            {
                // The exception is stored before the FAILED notice is sent, so it is in place when
                // the constructor's wait ends on that status and it rethrows.
                m_ddsasEXP = expn;
                // Any exception of the child (a bad image, an assembly not found, a failed run)
                // is reported as FAILED, and the domain is unloaded below.
                notifyChildenStatusChanged( this, DDSAppStatus.FAILED );
            }
            // *) unload Plugin via domain so that to release memory
            try
            {
                // The first argument token prefixes these log lines so that output from different
                // modules can be told apart.
                Console.WriteLine( asParts[ 0 ] + ")------------> 2.1, start to unload children APD (waiting...)" );
                if ( null != adChildModule )
                    AppDomain.Unload( adChildModule );
                Console.WriteLine( asParts[ 0 ] + ")------------> 2.2, [OK] children APD is unloaded." );
            }
            catch ( CannotUnloadAppDomainException cuade )
            {
                // A domain that cannot be unloaded is left as it is; a collection and a log line
                // are all that happen here.
                System.GC.Collect();
                Console.WriteLine( asParts[ 0 ] + ")DOTNET-PLATFORM\\EntryPoint.runModuleTask(): un-intended exception is thrown:\n" + cuade );
            }
        }

        /// <summary>
        /// Chooses the unpack folder and extracts the bundle into it. A first deployment uses
        /// deploy/&lt;bundle&gt;. If that folder already exists, a new one with a timestamp suffix
        /// is created, so an earlier unpack is kept as it was. Entries under bin/, lib/ and
        /// META-INF/ are not extracted.
        /// </summary>
        private void prepareEnvironmentForEAR( string sBundleName )
        {
            // *) ensure necessary dir is available
            m_sBundleExtractedDir = sBundleName;
            if ( !Directory.Exists( DIR_BUNDLES_DEPLOY ) )
                Directory.CreateDirectory( DIR_BUNDLES_DEPLOY );
            if ( !Directory.Exists( DIR_BUNDLES_DEPLOY + sBundleName ) )
            {
                Directory.CreateDirectory( DIR_BUNDLES_DEPLOY + sBundleName );
            }
            else
            {
                m_sBundleExtractedDir = m_sBundleExtractedDir + "_" + DateTime.Now.ToString( "yyyyMMddHHmmssfff" );
                Directory.CreateDirectory( DIR_BUNDLES_DEPLOY + m_sBundleExtractedDir );
            }

            // *) extract binary files 
            using ( ZipFile jarfileBundle = ZipFile.Read( DIR_BUNDLES_FROM + sBundleName ) )
            {
                jarfileBundle.ExtractSelectedEntries( "name!=bin/* AND name!=lib/* AND name!=META-INF/*", null,
                                                      DIR_BUNDLES_DEPLOY + m_sBundleExtractedDir,
                                                      ExtractExistingFileAction.OverwriteSilently );
            }
        }

        /// <summary>
        /// Parses a manifest into a dictionary of its DDS- attributes. The stream is read from its
        /// start, continuation lines are joined, and each remaining line is split at its first
        /// colon. So "DDS-Assembly-Name: App.Main" gives key "DDS-Assembly-Name" and value
        /// "App.Main", and a value may itself contain colons. Lines without a colon are logged and
        /// skipped, and other keys are logged and dropped. A repeated DDS- key makes Dictionary.Add
        /// throw.
        /// </summary>
        private Dictionary<string, Object> readManifestFile( Stream stmMF )
        {
            Dictionary<string, Object> dicReturned = new Dictionary<string, Object>();

            stmMF.Seek( 0, SeekOrigin.Begin );
            // ASCII decoding turns any non-ASCII manifest byte into '?'; a line that starts with a
            // space continues the line before it (long values are wrapped).
            StringReader stmrMainfest = new StringReader( new StreamReader( stmMF, Encoding.ASCII ).ReadToEnd().Replace( "\r\n ", "" ).Replace( "\n ", "" ) );
            while ( stmrMainfest.Peek() != -1 )
            {
                string sLine = stmrMainfest.ReadLine().Trim();
                // *) check out if it is a empty line
                if ( String.IsNullOrEmpty( sLine ) )
                    continue;

                // *) check out if key:value format is correct
                int nDelimiter = sLine.IndexOf( ":" );
                if ( -1 == nDelimiter )
                {
                    Console.WriteLine( "DOTNET-PLATFORM> readManifestFile(): line format is incorrect: value = {0}", sLine );
                    continue;
                }

                // *) check out if it is a manifest-file line
                string sSectionName = sLine.Substring( 0, nDelimiter ).Trim();
                string sSectionContent = sLine.Substring( nDelimiter + 1 ).Trim();

                Console.Out.WriteLine( "DOTNET-PLATFORM> readManifestFile(): {0} => {1}", sSectionName, sSectionContent );

                // *) restore for return
                if ( sSectionName.StartsWith( "DDS-" ) )
                {
                    dicReturned.Add( sSectionName, sSectionContent );
                }
            }

            return dicReturned;
        }

        /// <summary>
        /// The result of base.init() is ignored; this always reports success.
        /// </summary>
        public override bool init()
        {
            // *) call super-class's method first
            base.init();

            Console.Out.WriteLine( Assembly.GetExecutingAssembly().FullName + "_Platform: init() is called." );

            return true;
        }

        /// <summary>
        /// Blocks the calling thread until IsStopped turns true, sending a heartbeat about every
        /// three seconds. A failed heartbeat is logged and the loop goes on. Child keys are only
        /// printed, and only when IsConsoleMessageShown is set.
        /// </summary>
        public override bool start()
        {
            // *) call super-class's method first
            base.start();

            Console.Out.WriteLine( Assembly.GetExecutingAssembly().FullName + "_Platform: start() is called." );

            // *) main-loop for child management
            while ( !this.IsStopped )
            {
                // *) notify that self is alive in the check-point
                try
                {
                    DCIProcessLife.onHeartBeating();

                    foreach ( string sTaskKey in m_dicsaChildren.Keys )
                    {
                        if ( this.IsConsoleMessageShown )
                            Console.WriteLine( "DOTNET-PLATFORM> sTaskKey = {0}", sTaskKey );
                    }


                }
                catch ( Exception expn )
                {
                    log( ( int )DCILoggingLevel.DCILL_Mandatory, "DOTNET-PLATFORM> start(): DCIProcessLife.onHeartBeating(): is failed.\n" + expn );
                }

                // A stop is noticed only between sleeps, so start() can return up to three seconds
                // after IsStopped changes.
                System.Threading.Thread.Sleep( 3000 );
            }

            Console.Out.WriteLine( "DOTNET-PLATFORM> EntryPoint.start(): down." );

            return true;
        }

        /// <summary>
        /// Once IsTaskDisposing is set, later calls return without reaching base.stop().
        /// </summary>
        public override void stop()
        {
            if ( this.IsTaskDisposing )
                return;
            this.IsTaskDisposing = true;

            // *) call super-class's method
            base.stop();
        }
    }
}
