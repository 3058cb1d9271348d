/*
 * Hosts IronPython scripts shipped in .ear bundles as child modules of a platform process, and
 * keeps the process alive with a heartbeat. For each configured "(read-by-app)" module, the
 * constructor unpacks the bundle into the folders named by the .NET platform's EntryPoint
 * constants. It reads the manifest's DDS- attributes and starts runModuleTask on a new thread
 * without waiting for it. The worker runs the script named by DDS-Assembly-Name from the bundle's
 * conf/<application name>/ folder, and reruns it whenever a .py file there changes. Every run goes
 * through runPythonSourceFile, which is synchronized on this instance, so runs of different
 * modules and reruns never overlap.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Xml.Serialization;

using Ionic.Zip;

using vs.com.dalbero.gdsbg.telrerel.dci.ped.helper;
using vs.com.dalbero.gdsbg.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;
using IronPython.Runtime;
using IronPython.Runtime.Exceptions;
using Newtonsoft.Json;
using Microsoft.Scripting;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.python
{
    public class EntryPoint : vs.com.dalbero.evdalor.telrerel.dci.ped.impl.DCIApplicationBase
    {
        /// <summary>
        /// Set for each module in the constructor; the worker gets the values it needs in an
        /// argument array built before its thread starts, so later iterations do not change them.
        /// </summary>
        private string m_sBundleName;
        private string m_sBundleExtractedDir;

        private System.Threading.AutoResetEvent m_areSyncMod = new System.Threading.AutoResetEvent( false );

        public EntryPoint( IDCIConfiguration idcic ,  IDCILog idcil ) : base( idcic, idcil )
        {
            // *) monitor children
            List<DDSConfiguration.DCIModule> listModules = idcic.DCIModuleList.FindAll( dcimEach => { return dcimEach.AssemblyName == "(read-by-app)"; } );
            // The handler only logs statuses; unlike the .NET platform, nothing here waits for a
            // module to report.
            if ( 0 < listModules.Count )
            {
                // *) get the status change event
                OnStatusCompleted += delegate( IDCITask ipamtSender, DDSAppStatus ddsasSender )
                {
                    Console.WriteLine( "PYTHON-PLATFORM> received status change: status = {0}", ddsasSender );
                };
            }
            
            // *) get current platform directory
            string sCurShellDir = Directory.GetCurrentDirectory(); 
            // *) for each child
            foreach ( DDSConfiguration.DCIModule dcimModule in listModules )
            {
                string[] asPartOfModule = dcimModule.Arguments.Split( ' ' );

                // As in the .NET platform, the last space-separated token of the arguments names
                // the bundle, and only .ear bundles get past the checks below.
                m_sBundleName = asPartOfModule[ asPartOfModule.Length - 1 ];
                Console.WriteLine( "PYTHON-PLATFORM> package-module name = {0}", m_sBundleName );

                string sMainClassName = null;
                string sConfigFile = null;
                string[] sLibPaths = null;
                Dictionary<string, Object> dicAttribs = null;

                // *) read configuration from target module if it is the doeployment unit
                if ( m_sBundleName.EndsWith( ".ear" ) )
                {
                    // *) fastly checkout all files from the target bundle file into temp directory
                    prepareEnvironmentForEAR( m_sBundleName );

                    // *) get the necessary information from MANIFEST.MF
                    using ( ZipFile jarfileBundle = ZipFile.Read( vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.EntryPoint.DIR_BUNDLES_FROM + m_sBundleName ) )
                    {
                        // The manifest must hold DDS-Library-Path, DDS-Assembly-Name and
                        // DDS-Main-Class; a missing entry or key throws and stops construction.
                        ZipEntry zeMANIFEST = jarfileBundle[ "META-INF/MANIFEST.MF" ];
                        MemoryStream msEntry = new MemoryStream();

                        zeMANIFEST.Extract( msEntry );
                        dicAttribs = readManifestFile( msEntry );
                        // Here the library path value is a JSON array of strings, such as
                        // ["${EAR_DIR}lib/", "scripts/"]; text that is not valid JSON makes
                        // JsonConvert throw.
                        sLibPaths = JsonConvert.DeserializeObject<string[]>( ( string )dicAttribs[ "DDS-Library-Path" ] );
                        sMainClassName = ( string )dicAttribs[ "DDS-Assembly-Name" ];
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

                Thread thWorker = new Thread( new ParameterizedThreadStart( runModuleTask ) );
                // The worker's slots are: code base folder such as "deploy/app.ear/", script name,
                // config file (null here), raw arguments, bundle path, library paths, and the
                // DDS-Main-Class value in slot 6.
                thWorker.Start( new object[] { vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.EntryPoint.DIR_BUNDLES_DEPLOY + m_sBundleExtractedDir + "/", 
                                               sMainClassName, 
                                               sConfigFile, 
                                               dcimModule.Arguments,
                                               vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.EntryPoint.DIR_BUNDLES_FROM + m_sBundleName,
                                               sLibPaths, 
                                               ( string )dicAttribs[ "DDS-Main-Class" ] } );
            }

            // *) restore the working directory back
            Directory.SetCurrentDirectory( sCurShellDir );
        }

        
        /// <summary>
        /// Runs one module on its own thread. It sets the console output code page and builds the
        /// script folder and path. It then installs a watcher that reruns the script on changes,
        /// and runs the script once. Errors from that first run reach the catch clauses below, are
        /// only logged, and end the thread's method. Errors from reruns are logged inside the
        /// watcher handler.
        /// </summary>
        private void runModuleTask( object oParam )
        {
            // *) unpack incoming args
            object[] aoArgs = oParam as object[];
            string sCodeBase = ( string )aoArgs[ 0 ];
            string sMainClassName = ( string )aoArgs[ 1 ];
            string sArguments = ( string )aoArgs[ 3 ];
            string[] asLibPath = ( string[] )aoArgs[ 5 ];
            string sMainClass = ( string )aoArgs[ 6 ];

            string[] asParts = sArguments.Split( ' ' );

            // ensure stdout encoding as Traditional Chinese
            int nStdoutCP = vs.com.dalbero.pdss.helper.Win32_EncodingHelper.GetConsoleOutputCP();
            Console.WriteLine( "PYTHON-PLATFORM> GetConsoleOutputCP = {0}", nStdoutCP );
            // The code page is set for the process console, and the earlier value is only logged.
            vs.com.dalbero.pdss.helper.Win32_EncodingHelper.SetConsoleOutputCP( 950 );

            try
            {
                // *) run python
                string sExeDir = String.Format( "{1}conf/{2}/", 
                                                  Directory.GetCurrentDirectory(), sCodeBase, ConfigInfo.ApplicationName );
                string sSourcePath = string.Format( "{0}{1}.py", sExeDir, sMainClassName );


                // *) watcher for source code changed
                string sPyHome = Directory.GetCurrentDirectory();
                char dirSep = System.IO.Path.DirectorySeparatorChar;
                // The watcher path joins the working directory with the script folder in the
                // platform's separators.
                FileSystemWatcher fsw = new FileSystemWatcher( sPyHome + dirSep.ToString() + sExeDir.Replace( '/', dirSep ), "*.py" );
                // Only .py files directly in that folder are watched, and a change to any of them
                // reruns the main script at sSourcePath.
                fsw.Changed += delegate( object sender, FileSystemEventArgs e )
                {
                    // Events are switched off during the rerun, so edits made while the script
                    // runs trigger no further rerun; they are switched back on once it finishes or
                    // fails.
                    fsw.EnableRaisingEvents = false;
                    try
                    {
                        runPythonSourceFile( sCodeBase, 
                                             asLibPath, 
                                             sExeDir, 
                                             sSourcePath, 
                                             sMainClass );
                    }
                    catch ( Exception expn )
                    {
                        Console.WriteLine( "PYTHON-PLATFORM> script EXP: {0}\n{1}", expn.Message, expn.StackTrace );
                    }
                    fsw.EnableRaisingEvents = true;
                };
                // The watcher starts before the first run, so a change made while that run is
                // still going starts a rerun that waits on the synchronized lock.
                fsw.EnableRaisingEvents = true;

                runPythonSourceFile( sCodeBase, 
                                     asLibPath, 
                                     sExeDir, 
                                     sSourcePath, 
                                     sMainClass );
            }
            catch ( UnboundNameException une )
            {
                Console.WriteLine( "PYTHON-PLATFORM> script EXP: {0}\n{1}", une.Message, une.StackTrace );
            }
            catch ( System.Text.EncoderFallbackException efe )
            {
                Console.WriteLine( "PYTHON-PLATFORM> script EXP: {0}\n{1}", efe.Message, efe.StackTrace );
            }
            catch ( IronPython.Runtime.Exceptions.ImportException iee )
            {
                Console.WriteLine( "PYTHON-PLATFORM> script EXP: {0}\n{1}", iee.Message, iee.StackTrace );
            }
            catch ( MissingMemberException mme )
            {
                Console.WriteLine( "PYTHON-PLATFORM> script EXP: {0}\n{1}", mme.Message, mme.StackTrace );
            }
            catch ( SerializationException se )
            {
                Console.WriteLine( "PYTHON-PLATFORM> script EXP: {0}\n{1}", se.Message, se.StackTrace );
            }
            catch ( Microsoft.Scripting.SyntaxErrorException see )
            {
                Console.WriteLine( "PYTHON-PLATFORM> script EXP: {0}\n{1}", see.Message, see.StackTrace );
            }
            catch ( Exception e )
            {
                Console.WriteLine( "PYTHON-PLATFORM> unexpected script EXP: {0} ({2})\n{1}", e.Message, e.StackTrace, e.GetType().Name );
            }
        }

        /// <summary>
        /// Runs one script in a fresh IronPython engine and scope. Library paths from the manifest
        /// come first on the module search path, with ${EAR_DIR} replaced by the code base, and the
        /// script folder is added last. The scope exposes this platform as idcitMain, together with
        /// the application name and the main class. The script is then executed, and its global
        /// Main is called with no arguments as a function returning a string. Synchronized locks
        /// this instance, so watcher reruns and the runs of other modules wait for each other.
        /// </summary>
        [MethodImpl( MethodImplOptions.Synchronized )]
        private void runPythonSourceFile( string sCodeBase, 
                                          string[] asLibPath, 
                                          string sExeDir, 
                                          string sSourcePath, 
                                          string sMainClass )
        {
            try
            {
                var engine = Python.CreateEngine();

                // 添加模組搜尋位置，如果運行某些Library包，就必須把其位置添加模組搜尋
                ICollection<string> paths = engine.GetSearchPaths();
                foreach ( string sLibPath in asLibPath )
                {
                    // For example "${EAR_DIR}lib/" with code base "deploy/app.ear/" becomes
                    // "deploy/app.ear/lib/".
                    paths.Add( sLibPath.Replace( "${EAR_DIR}", sCodeBase ) );
                }
                paths.Add( sExeDir );
                engine.SetSearchPaths( paths );


                // 查詢模組搜尋
                ICollection<String> searchPaths = engine.GetSearchPaths();
                foreach ( string sSearchDir in searchPaths )
                    Console.WriteLine( "PYTHON-PLATFORM> sSearchDir = {0}", sSearchDir );

                // 创建一個 ScriptScope
                ScriptScope scope = engine.CreateScope();
                scope.SetVariable( "idcitMain", this );
                scope.SetVariable( "ConfigInfo_ApplicationName", ConfigInfo.ApplicationName );
                scope.SetVariable( "MainClass", sMainClass );

                // 執行指定的Python
                Console.WriteLine( "PYTHON-PLATFORM> sSourcePath = {0}", sSourcePath );
                ScriptSource script = engine.CreateScriptSourceFromFile( sSourcePath );
                System.Threading.Thread.Sleep( 200 );
                // Execute runs the script's top-level code in the scope, so Main must be defined
                // there; without a global Main the lookup below throws.
                script.Execute( scope );


                Func<string> pfnMain = scope.GetVariable<Func<string>>( "Main" );
                string sRet = pfnMain();
                // A null return prints nothing; any other text passes through
                // Win32_EncodingHelper.ToTraditional before it is written.
                if ( null != sRet )
                    Console.WriteLine( "PYTHON-PLATFORM> sRet = {0}", vs.com.dalbero.pdss.helper.Win32_EncodingHelper.ToTraditional( sRet ) );
                
            }
            finally
            {

            }
        }

        /// <summary>
        /// Makes the same folder choice and extraction as the .NET platform. It uses
        /// deploy/&lt;bundle&gt;, or a timestamp-suffixed folder when that one already exists.
        /// Entries under bin/, lib/ and META-INF/ are not extracted.
        /// </summary>
        private void prepareEnvironmentForEAR( string sBundleName )
        {
            // *) ensure necessary dir is available
            m_sBundleExtractedDir = sBundleName;
            if ( !Directory.Exists( vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.EntryPoint.DIR_BUNDLES_DEPLOY ) )
                Directory.CreateDirectory( vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.EntryPoint.DIR_BUNDLES_DEPLOY );
            if ( !Directory.Exists( vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.EntryPoint.DIR_BUNDLES_DEPLOY + sBundleName ) )
            {
                Directory.CreateDirectory( vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.EntryPoint.DIR_BUNDLES_DEPLOY + sBundleName );
            }
            else
            {
                m_sBundleExtractedDir = m_sBundleExtractedDir + "_" + DateTime.Now.ToString( "yyyyMMddHHmmssfff" );
                Directory.CreateDirectory( vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.EntryPoint.DIR_BUNDLES_DEPLOY + m_sBundleExtractedDir );
            }

            // *) extract binary files 
            using ( ZipFile jarfileBundle = ZipFile.Read( vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.EntryPoint.DIR_BUNDLES_FROM + sBundleName ) )
            {
                jarfileBundle.ExtractSelectedEntries( "name!=bin/* AND name!=lib/* AND name!=META-INF/*", null,
                                                      vs.com.dalbero.evdalor.telrerel.dci.ped.dds.platform.EntryPoint.DIR_BUNDLES_DEPLOY + m_sBundleExtractedDir,
                                                      ExtractExistingFileAction.OverwriteSilently );
            }
        }

        /// <summary>
        /// Parses the manifest the same way as the .NET platform: continuation lines are joined,
        /// each line is split at its first colon, and only DDS- keys are kept. A repeated DDS- key
        /// makes Add throw, and lines without a colon are logged and skipped. Decoding is ASCII, so
        /// a non-ASCII byte, including one in the JSON library path, becomes '?'.
        /// </summary>
        private Dictionary<string, Object> readManifestFile( Stream stmMF )
        {
            Dictionary<string, Object> dicReturned = new Dictionary<string, Object>();

            stmMF.Seek( 0, SeekOrigin.Begin );
            // a line that starts with a space continues the line before it (long values are wrapped)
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
                    Console.WriteLine( "PYTHON-PLATFORM> readManifestFile(): line format is incorrect: value = {0}", sLine );
                    continue;
                }

                // *) check out if it is a manifest-file line
                string sSectionName = sLine.Substring( 0, nDelimiter ).Trim();
                string sSectionContent = sLine.Substring( nDelimiter + 1 ).Trim();
                Console.Out.WriteLine( "PYTHON-PLATFORM> readManifestFile(): {0} => {1}", sSectionName, sSectionContent );


                // *) restore for return
                if ( sSectionName.StartsWith( "DDS-" ) )
                {
                    dicReturned.Add( sSectionName, sSectionContent );
                }
            }

            return dicReturned;
        }

        /// <summary>
        /// Reports success whatever base.init() returned.
        /// </summary>
        public override bool init()
        {
            // *) call super-class's method first
            base.init();

            Console.Out.WriteLine( Assembly.GetExecutingAssembly().FullName + "_Platform: init() is called." );

            return true;
        }

        /// <summary>
        /// Blocks until IsStopped turns true, sending the process heartbeat about every three
        /// seconds. Heartbeat errors are logged at mandatory level and do not end the loop.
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

                    // Child keys are only listed on the console, and only when
                    // IsConsoleMessageShown is set.
                    foreach ( string sTaskKey in m_dicsaChildren.Keys )
                    {
                        if ( this.IsConsoleMessageShown )
                            Console.WriteLine( "PYTHON-PLATFORM> sTaskKey = {0}", sTaskKey );
                    }


                }
                catch ( Exception expn )
                {
                    log( ( int )DCILoggingLevel.DCILL_Mandatory, "PYTHON-PLATFORM> start(): DCIProcessLife.onHeartBeating(): is failed.\n" + expn );
                }

                System.Threading.Thread.Sleep( 3000 );
            }

            Console.Out.WriteLine( "PYTHON-PLATFORM> start(): down." );

            return true;
        }

        /// <summary>
        /// Once IsTaskDisposing is set, further calls return before reaching base.stop().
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
